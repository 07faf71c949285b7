// Stand-in for the Peek.Common library: property-change base class, task status and event data.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Peek.Common
{
    /// <summary>
    /// Base class for view models: raises PropertyChanged when a field really changes.
    /// </summary>
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged; answers false when the value was already held.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>
    /// Outcome of a request task. Success, Done and Completed are the one reply-received state.
    /// </summary>
    public enum TaskStatus
    {
        NotStarted,
        Success,
        Done = Success,
        Completed = Success,
        Timeout,
        NegativeAcknowledge,
        Cancelled,
        Failed
    }

    /// <summary>
    /// Event data carrying one value.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
