/*
 * A Freezable that carries any object in its Data dependency property, so XAML can place it in
 * resources and bind to that value from elements that cannot reach the original data context.
 */
using System.Windows;

namespace Sg1000Reporter
{
    public class BindingProxy : Freezable
    {
        #region Overrides of Freezable

        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        #endregion

        #region Data

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        #endregion
    }

}
