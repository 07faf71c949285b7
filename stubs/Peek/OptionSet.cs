// Stand-in for the Peek.Common.Gui.ViewModel library: a selectable set of enumeration options.
using System;
using System.Collections.Generic;
using System.Resources;

namespace Peek.Common.Gui.ViewModel
{
    /// <summary>
    /// The values of an enumeration with their display text, and the selected one.
    /// </summary>
    public class OptionSet<T> : NotifyPropertyChangedBase
    {
        private readonly List<KeyValuePair<T, string>> _options = new List<KeyValuePair<T, string>>();
        private T _selectedValue;

        /// <summary>
        /// Each value with its display text (Key value, Value text).
        /// </summary>
        public IReadOnlyList<KeyValuePair<T, string>> Options => _options;

        public T SelectedValue
        {
            get => _selectedValue;
            set => SetField(ref _selectedValue, value);
        }

        /// <summary>
        /// Display text comes from the resource "&lt;Enum&gt;_&lt;Name&gt;", else the name itself; the
        /// first value is selected.
        /// </summary>
        public static OptionSet<TEnum> BuildFromEnumeration<TEnum>(ResourceManager resources)
        {
            var set = new OptionSet<TEnum>();
            foreach (TEnum value in Enum.GetValues(typeof(TEnum)))
            {
                var text = resources?.GetString($"{typeof(TEnum).Name}_{value}") ?? value.ToString();
                set._options.Add(new KeyValuePair<TEnum, string>(value, text));
            }
            if (set._options.Count > 0)
            {
                set.SelectedValue = set._options[0].Key;
            }
            return set;
        }
    }
}
