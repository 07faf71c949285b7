/*
 * Base for SG1000 request messages: holds the streams, listener, sender, timeout, token and
 * statistics a message needs, and offers retry helpers for get and set tasks. Base ReadMessage
 * prepares these and reports true: output falls back to input, a zero timeout becomes 1 s, and an
 * existing listener or sender is pointed at the current streams.
 */
using System.Threading;
using System.Threading.Tasks;
using Peek.Common;
using Peek.Devices.DataCollection.ADR;
using System.IO;
using Galtetia.Communications.Model;

namespace Galtetia.Communications.Sg1000
{
    public class Sg1000MessageBase : NotifyPropertyChangedBase, ISg1000Message
    {
        public int MessageTimeoutSeconds { get; set; } = 1;

        public Stream InputStream { get; set; }

        public Stream OutputStream { get; set; }

        /// <summary>
        /// Each message gets its own token source by default; the device replaces it with the
        /// connection's shared one.
        /// </summary>
        public CancellationTokenSource CancelToken { get; set; } = new CancellationTokenSource();

        public AdrSend Sender { get; set; }

        public AdrListener Listener { get; set; }

        CommStats _communicationStatistics;
        public CommStats CommunicationStatistics
        {
            get => _communicationStatistics;
            set => SetField(ref _communicationStatistics, value);
        }

        #region ISg1000Message implementation

        public virtual bool ReadMessage()
        {
            if (OutputStream == null) { OutputStream = InputStream; }
            if (MessageTimeoutSeconds == 0) { MessageTimeoutSeconds = 1; }

            if ( Listener == null )
            {
                Listener = new AdrListener(InputStream);
            }
            else
            {
                Listener.InputData = InputStream;
            }

            if ( Sender == null)
            {
                Sender = new AdrSend()
                {
                    OutputStream = OutputStream,
                };
            }
            else
            {
                Sender.OutputStream = OutputStream;
            }
            return true;
        }

        /// <summary>
        /// Calls Execute(1) up to maxAttempts times and stops at the first Completed status. With 3
        /// attempts that fail, fail, then complete, it executes three times and returns true. The
        /// result comes from the task's final status, so maxAttempts of 0 executes nothing and
        /// reports the task's existing status.
        /// </summary>
        protected bool ExecuteTaskWithRetries(AdrGetObjectTask task, int maxAttempts)
        {
            bool success = false;

            for (int attempts = 1; !success && (attempts <= maxAttempts); attempts++)
            {
                task.Execute(1);
                if (task.Info.Status == Peek.Common.TaskStatus.Completed)
                {
                    success = true;
                }
            }

            return (task.Info.Status == Peek.Common.TaskStatus.Completed);
        }

        /// <summary>
        /// The same retry rule as the get-task overload, for set tasks.
        /// </summary>
        protected bool ExecuteTaskWithRetries(AdrSetObjectTask task, int maxAttempts)
        {
            bool success = false;

            for (int attempts = 1; !success && (attempts <= maxAttempts); attempts++)
            {
                task.Execute(1);
                if (task.Info.Status == Peek.Common.TaskStatus.Completed)
                {
                    success = true;
                }
            }

            return (task.Info.Status == Peek.Common.TaskStatus.Completed);
        }
        #endregion ISg1000Message implementation
    }
}
