// Stand-in for the Peek.Common.Commands library: a relay command and the requery trigger.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;

namespace Peek.Common.Commands
{
    /// <summary>
    /// Command that forwards to delegates; a parameter that is not a T reaches them as default(T).
    /// </summary>
    public class WpfUiRelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public WpfUiRelayCommand(string name, string description, Action<T> execute, Func<T, bool> canExecute)
        {
            Name = name;
            Description = description;
            _execute = execute;
            _canExecute = canExecute;
            WpfHelper.Register(RaiseCanExecuteChanged);
        }

        public string Name { get; }

        public string Description { get; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter is T value ? value : default(T));
        }

        public void Execute(object parameter)
        {
            _execute(parameter is T value ? value : default(T));
        }

        /// <summary>
        /// Raised on the thread the command was created on, where the views listen.
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            if (_context == null || _context == SynchronizationContext.Current)
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            }
        }
    }

    /// <summary>
    /// Makes every relay command ask its can-execute again.
    /// </summary>
    public static class WpfHelper
    {
        private static readonly List<Action> Requeries = new List<Action>();

        internal static void Register(Action requery)
        {
            lock (Requeries)
            {
                Requeries.Add(requery);
            }
        }

        public static void TriggerInvalidateRequerySuggestedOnUiThread()
        {
            Action[] requeries;
            lock (Requeries)
            {
                requeries = Requeries.ToArray();
            }
            foreach (var requery in requeries)
            {
                requery();
            }
        }
    }
}
