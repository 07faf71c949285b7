/*
 * Sends one get request for the MMU voltage object, waits for the listener's reply, and unpacks it
 * into four 16-entry arrays. The listener handler stores the reply bytes and signals a
 * ManualResetEvent; ReadMessage attaches the handler before sending, waits up to
 * MessageTimeoutSeconds, and detaches it on both the timeout and the reply path. The arrays are
 * allocated once in the constructor and overwritten on each successful read. After a timeout they
 * keep earlier values, or zeros on a new instance.
 */
namespace Galtetia.Communications.Sg1000
{
    using System;
    using System.Linq;
    using System.Threading;
    using Peek.Common;
    using Peek.Devices.DataCollection.ADR;
    using SG1000ReporterDesktopApplication.Enums;

    /// <summary>
    /// Reads red, yellow, green and walk voltages for 16 channels in a single request.
    /// </summary>
    public class RygVoltagesMessage : Sg1000MessageBase
    {
        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(RygVoltagesMessage));

        private byte[] _responseData;
        /// <summary>
        /// Starts unsignalled and is set only by the reply handler, so a wait succeeds only after a
        /// reply has been stored.
        /// </summary>
        private ManualResetEvent _messageReceivedEvent = new ManualResetEvent(false);

        public RygVoltagesMessage()
        {
            // Each array has 16 slots, one per channel; the parse loop writes by index 0 to 15, so
            // the arrays must keep this length.
            this.RedVoltages = new int[16];
            this.YellowVoltages = new int[16];
            this.GreenVoltages = new int[16];
            this.WalkVoltages = new int[16];
        }

        public int[] RedVoltages { get; private set; }
        public int[] YellowVoltages { get; private set; }
        public int[] GreenVoltages { get; private set; }
        public int[] WalkVoltages { get; private set; }

        public override bool ReadMessage()
        {
            base.ReadMessage();

            var data = new AdrByteArray();
            var getRygVoltages = new AdrGetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(
                    BaseNodes.Mmu, new AdrObjectId<MmuNodes>(
                        MmuNodes.RYGVoltages, new AdrObjectId<int>(
                            0, new AdrObjectId<int>(
                                1, new AdrObjectId<int>(
                                    16, data)))))
            };
            // With no retries, one lost reply makes the whole read fail.
            getRygVoltages.MessageRetries = 0;
            getRygVoltages.MessageTimeout = MessageTimeoutSeconds;
            getRygVoltages.CancellationTokenSource = CancelToken;
            // Attached before Execute so a reply that arrives before WaitOne starts still sets the
            // event.
            Listener.OnSetupObjectData += Listener_OnSetupObjectData;

            var getRygVoltagesTime = new System.Diagnostics.Stopwatch();
            getRygVoltagesTime.Start();
            _logger.Debug("Requesting object 17.2 RYG Voltages");
            // Reset before sending so a reply to an earlier call on this instance cannot pass
            // this wait.
            _messageReceivedEvent.Reset();
            getRygVoltages.Execute(1);
            // WaitOne takes milliseconds, so a 3 second timeout waits 3000 ms; with a timeout of 0
            // it returns at once unless a reply is already in.
            if (!_messageReceivedEvent.WaitOne(MessageTimeoutSeconds * 1000))
            {
                _logger.Warn("No response to request for RygVoltages object.");
                Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
                return false;
            }

            // Detached here so later replies on the shared listener cannot overwrite
            // _responseData.
            Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
            try
            {
                // Each channel takes four bytes, red, yellow, green, walk, from offset 6. Channel
                // 16 ends at byte 69, so a shorter reply throws and returns false.
                var voltageIndex = 0;
                var redPosition = 6;
                var yellowPosition = 7;
                var greenPosition = 8;
                var walkPosition = 9;
                while (voltageIndex < 16)
                {
                    // For example, voltageIndex 2 reads bytes 14, 15, 16 and 17, each byte stored
                    // as a value from 0 to 255.
                    this.RedVoltages[voltageIndex] = _responseData[redPosition];
                    this.YellowVoltages[voltageIndex] = _responseData[yellowPosition];
                    this.GreenVoltages[voltageIndex] = _responseData[greenPosition];
                    this.WalkVoltages[voltageIndex] = _responseData[walkPosition];
                    voltageIndex++;
                    redPosition += 4;
                    yellowPosition += 4;
                    greenPosition += 4;
                    walkPosition += 4;
                }

                return true;
            }
            catch (Exception e)
            {
                // If the reply is short, the channels read before the throw keep their new values
                // and the rest keep their old ones.
                _logger.Error("RygVoltagesMessage.ReadMessage. Exception while parsing values.", e);
                return false;
            }
        }

        private void Listener_OnSetupObjectData(object sender, EventArgs<byte[]> e)
        {

            // The data is stored before the event is set, so the waiting thread sees it once it
            // wakes.
            _responseData = e.Value;
            _messageReceivedEvent.Set();
        }

        public override string ToString()
        {
            // Values are joined with two spaces, one line per colour, and the walk line has no
            // trailing newline.
            return $"V-Red: {string.Join("  ", RedVoltages)}{Environment.NewLine}" +
                   $"V-Yel: {string.Join("  ", YellowVoltages)}{Environment.NewLine}" +
                   $"V-Grn: {string.Join("  ", GreenVoltages)}{Environment.NewLine}" +
                   $"V-Wk: {string.Join("  ", WalkVoltages)}";
        }
    }
}
