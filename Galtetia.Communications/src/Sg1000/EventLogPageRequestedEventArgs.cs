/*
 * Carries an event log index and page number as event data.
 */
using System;

namespace Galtetia.Communications.Sg1000
{
    public class EventLogPageRequestedEventArgs : EventArgs
    {
        public int EventLogIndex { get; set; }
        public int PageNumber { get; set; }
    }
}
