/*
 * Reads a signal monitor's program card settings over the ADR protocol and turns the raw reply
 * bytes into per-channel compatibility lists, min-yellow-disable flags, min flash time, latch
 * enables and jumper states. ReadMessage subscribes to the listener's setup-object event, raises
 * ChannelsRequested, sends a get-object request for channels 1–12, and then blocks on a reset
 * event until Listener_OnSetupObjectData stores the reply bytes and signals it. The card type byte
 * decides whether a second request for channels 13–16 follows. Both pages go through
 * ParseProgramCardChannels, which reads CardType, so the type must be set before parsing. The
 * decoded values are published through properties, and ToString lays them out as a text grid.
 */
using Galtetia.Communications.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using log4net;
using Peek.Devices.DataCollection.ADR;
using Peek.Common;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    public class ProgramCardMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ProgramCardMessage));
        /// <summary>
        /// Latest reply bytes, replaced by each setup-object event. ReadMessage reads this field
        /// only after the wait event has been signalled.
        /// </summary>
        private byte[] _responseData;
        private ProgramCardType _cardType;
        /// <summary>
        /// Ranges from 1 to 16, because it is decoded as the low four bits of reply byte 111 plus
        /// one.
        /// </summary>
        private int _minFlashTime;
        private bool _minFlashJumper1Installed;
        private bool _minFlashJumper2Installed;
        private bool _minFlashJumper3Installed;
        private bool _minFlashJumper4Installed;
        private bool _latchCvmEnable;
        private bool _latch24VoltEnable;
        private int _testCardType;

        /// <summary>
        /// Set by the listener handler when a reply arrives. ReadMessage resets it before each
        /// request so that an earlier signal cannot satisfy the next wait.
        /// </summary>
        private ManualResetEvent _messageReceivedEvent = new ManualResetEvent(false);
        private ObservableCollection<ProgramCardChannel> _channels = new ObservableCollection<ProgramCardChannel>();

        public delegate void ProgramCardPageRequestEventHandler(object sender, ProgramCardPageRequestEventArgs e);
        /// <summary>
        /// Raised before each page request with the range being asked for: once for channels 1–12,
        /// and a second time for 13–16 on TS2 cards.
        /// </summary>
        public event ProgramCardPageRequestEventHandler ChannelsRequested;

        protected virtual void OnChannelsRequested(ProgramCardPageRequestEventArgs e)
        {
            ChannelsRequested?.Invoke(this, e);
        }

        public ObservableCollection<ProgramCardChannel> Channels
        {
            get { return this._channels; }
            set { this.SetField(ref this._channels, value, nameof(Channels)); }
        }

        public ProgramCardType CardType
        {
            get { return this._cardType; }
            set { this.SetField(ref this._cardType, value, nameof(CardType)); }
        }

        public int MinFlashTime
        {
            get { return this._minFlashTime; }
            set { this.SetField(ref this._minFlashTime, value, nameof(MinFlashTime)); }
        }

        public bool MinFlashJumper1Installed
        {
            get { return this._minFlashJumper1Installed; }
            set { this.SetField(ref this._minFlashJumper1Installed, value, nameof(MinFlashJumper1Installed)); }
        }

        public bool MinFlashJumper2Installed
        {
            get { return this._minFlashJumper2Installed; }
            set { this.SetField(ref this._minFlashJumper2Installed, value, nameof(MinFlashJumper2Installed)); }
        }

        public bool MinFlashJumper3Installed
        {
            get { return this._minFlashJumper3Installed; }
            set { this.SetField(ref this._minFlashJumper3Installed, value, nameof(MinFlashJumper3Installed)); }
        }

        public bool MinFlashJumper4Installed
        {
            get { return this._minFlashJumper4Installed; }
            set { this.SetField(ref this._minFlashJumper4Installed, value, nameof(MinFlashJumper4Installed)); }
        }

        public bool LatchCvmEnable
        {
            get { return this._latchCvmEnable; }
            set { this.SetField(ref this._latchCvmEnable, value, nameof(LatchCvmEnable)); }
        }

        public bool Latch24VoltEnable
        {
            get { return this._latch24VoltEnable; }
            set { this.SetField(ref this._latch24VoltEnable, value, nameof(Latch24VoltEnable)); }
        }

        public int TestCardType
        {
            get { return this._testCardType; }
            set { this.SetField(ref this._testCardType, value, nameof(TestCardType)); }
        }

        /// <summary>
        /// Returns true only when every needed page arrived and was parsed. A missing stream, a
        /// timed-out wait or any exception returns false and leaves Channels unchanged, although
        /// CardType and the flash and latch properties may already hold first-page values.
        /// </summary>
        public override bool ReadMessage()
        {
            base.ReadMessage();

            // Falls back to the input stream, so a single connection serves both directions.
            if (this.OutputStream == null)
            {
                this.OutputStream = this.InputStream;
            }

            // A zero timeout would make the waits below return at once, so 3 seconds is used.
            if (MessageTimeoutSeconds == 0)
            {
                MessageTimeoutSeconds = 3;   // Need something to reset to if not set
            }

            var allChannelsReceived = new ObservableCollection<ProgramCardChannel>();

            try
            {
                if (this.OutputStream == null || this.InputStream == null)
                {
                    // We don't actually have a connection to the Command Port to write the message to
                    // although we should have.
                    _logger.Warn("Connection not initialized in method ProgramCardMessage.ReadMessage");

                    return false;
                }

                // Requesting # of Bytes from Device
                int startChannel = 1;
                // In TS2 the second page is 13 - 16
                int numberOfChannels = 12;  // Including any added Reserved Channels

                Stopwatch stpWatch = new Stopwatch();
                stpWatch.Start();

                AdrByteArray adrOutput = new AdrByteArray();
                // The object path is Mmu / ProgramCard / 0 / first channel / channel count, so
                // this request asks for channels 1 through 12.
                var requestDetailedInformation = new AdrGetObjectTask(this.Listener, this.Sender)
                {
                    Setting =
                        new AdrObjectId<BaseNodes>(BaseNodes.Mmu,
                            new AdrObjectId<MmuNodes>(MmuNodes.ProgramCard,
                                new AdrObjectId<int>(0,
                                    new AdrObjectId<int>(startChannel,
                                        new AdrObjectId<int>(numberOfChannels,
                                            adrOutput)))))
                };
                // With zero retries, a single lost reply ends the read through the timeout check
                // below.
                requestDetailedInformation.MessageRetries = 0;
                requestDetailedInformation.MessageTimeout = MessageTimeoutSeconds;
                requestDetailedInformation.CancellationTokenSource = this.CancelToken;

                // Subscribed before Execute so that a fast reply is not missed. The finally block
                // removes it again.
                Listener.OnSetupObjectData += this.Listener_OnSetupObjectData;

                Stopwatch stWatch = new Stopwatch();
                this.OnChannelsRequested(new ProgramCardPageRequestEventArgs
                {
                    StartChannel = startChannel,
                    NumberOfChannels = numberOfChannels
                });
                stWatch.Start();

                _messageReceivedEvent.Reset();

                requestDetailedInformation.Execute(1);

                // WaitOne takes milliseconds, so the seconds value is scaled; for example, the
                // default 3 becomes 3000 ms.
                bool receiveOk = _messageReceivedEvent.WaitOne(MessageTimeoutSeconds * 1000);
                if (!receiveOk)
                {
                    _logger.Warn("No response to request for ProgramCard (1 - 12) object.");
                    return false;
                }

                bool ts2Card = false;
                // Byte 6 holds the card type. Any value above 3 is treated as NoInterface.
                if (this._responseData[6] <= 3)
                {
                    this.CardType = (ProgramCardType)this._responseData[6];
                }
                else
                {
                    this.CardType = ProgramCardType.NoInterface;
                }

                // NoInterface and CardRemoved drop the count to 0, so the parse below returns an
                // empty list and the min-yellow loop sets nothing. The settings bytes are still
                // decoded.
                switch (this.CardType)
                {
                    case ProgramCardType.NoInterface:
                        numberOfChannels = 0;
                        break;
                    
                    case ProgramCardType.CardRemoved:
                        // Card was installed, but was removed.
                        numberOfChannels = 0;
                        break;

                    case ProgramCardType.TS1:
                        // 1 Half CMU - 12 channels
                        ts2Card = false;
                        break;

                    case ProgramCardType.TS2:
                        // 2 Half CMU's - 16 channels
                        ts2Card = true;
                        break;

                    default:
                        break;
                }

                // Channel records start at byte 7 and are 8 bytes apart: channel 1 uses bytes 7–8,
                // channel 2 uses bytes 15–16, and so on.
                allChannelsReceived = this.ParseProgramCardChannels(startChannel, numberOfChannels, this._responseData, 7, 8);

                // HY CMU 1 - 12
                int hyBytes = (_responseData[103] + (_responseData[104] << 8));

                // The reply must reach at least byte 112, or the indexing throws and the catch
                // returns false. For example, 0xC5 gives a MinFlashTime of 6, both latches off,
                // and TestCardType 3; the shift keeps only bits 6 and 7, so TestCardType ranges
                // from 0 to 3.
                byte hy1Word = this._responseData[111];
                // Min Timer bits 1-4
                MinFlashTime = (hy1Word & 15) + 1;
                // Cvm Latch Enable
                LatchCvmEnable = (hy1Word & 16) > 0;
                // 24 Latch Enable
                Latch24VoltEnable = (hy1Word & 32) > 0;
                // Test Card Type bits 6 - 8 with the top bit advisory only.
                TestCardType = (hy1Word & 224) >> 6;

                // Each of the low four bits marks one jumper; for example, 0x05 means jumpers 1
                // and 3 are installed.
                byte hy2Word = this._responseData[112];
                MinFlashJumper1Installed = (hy2Word & 1) > 0;
                MinFlashJumper2Installed = (hy2Word & 2) > 0;
                MinFlashJumper3Installed = (hy2Word & 4) > 0;
                MinFlashJumper4Installed = (hy2Word & 8) > 0;

                // Only TS2 needs the second page. Its reply replaces _responseData and is parsed
                // from the same offset 7, producing channels 13–16, which are appended after 1–12.
                if (ts2Card)
                {
                    // We need second page
                    startChannel = 13;
                    numberOfChannels = 4;
                    var requestDetailedInformation2 = new AdrGetObjectTask(this.Listener, this.Sender)
                    {
                        Setting =
                            new AdrObjectId<BaseNodes>(BaseNodes.Mmu,
                                new AdrObjectId<MmuNodes>(MmuNodes.ProgramCard,
                                    new AdrObjectId<int>(0,
                                        new AdrObjectId<int>(startChannel,
                                            new AdrObjectId<int>(numberOfChannels,
                                                adrOutput)))))
                    };
                    requestDetailedInformation2.MessageRetries = 0;
                    requestDetailedInformation2.MessageTimeout = MessageTimeoutSeconds;
                    requestDetailedInformation2.CancellationTokenSource = this.CancelToken;

                    this.OnChannelsRequested(new ProgramCardPageRequestEventArgs
                    {
                        StartChannel = startChannel,
                        NumberOfChannels = numberOfChannels
                    });
                    stWatch.Start();

                    _messageReceivedEvent.Reset();

                    requestDetailedInformation2.Execute(1);

                    receiveOk = _messageReceivedEvent.WaitOne(MessageTimeoutSeconds * 1000);
                    if (!receiveOk)
                    {
                        _logger.Warn("No response to request for ProgramCard (13 - 16) object.");
                        return false;
                    }

                    var ts2Channels = this.ParseProgramCardChannels(startChannel, numberOfChannels, this._responseData, 7, 8);
                    foreach (var ts2Channel in ts2Channels)
                    {
                        allChannelsReceived.Add(ts2Channel);
                    }
                }

                // hyBytes takes its low byte from 103 and its high byte from 104, and holds one
                // min-yellow-disable bit per channel from the top down: channel 1 is bit 15 and
                // channel 16 is bit 0. For example, 0x8001 flags channels 1 and 16. With an empty
                // list, the loop body never runs.
                int channelNumber = 1;
                for (int bit = 15; channelNumber <= allChannelsReceived.Count; bit--)
                {
                    allChannelsReceived[channelNumber - 1].MinYellowDisable = (hyBytes & (1 << bit)) > 0;

                    channelNumber++;
                }

                Channels = allChannelsReceived;

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in ProgramCardMessage.ReadMessage()", ex);
                Listener.OnSetupObjectData -= this.Listener_OnSetupObjectData;
                return false;
            }
            finally
            {
                // Runs on every exit, including the early return for a missing stream, so this
                // instance stops receiving listener replies once the read ends.
                Listener.OnSetupObjectData -= this.Listener_OnSetupObjectData;
            }
        }

        /// <summary>
        /// For each channel, it writes a row of x/. marks and then a row of compatible channel
        /// numbers. Both rows start with 14 characters and use 3-character columns, so each mark
        /// sits above its number. A min-yellow row with one column per channel follows. The jumpers
        /// print in the order 4, 3, 2, 1 so they line up under the 8 4 2 1 header.
        /// </summary>
        public override string ToString()
        {
            // Show Program Card Communications in a 'VOM'.
            string returnString = $"Program Card Type: {this.CardType}" + Environment.NewLine;
            string minYellowString = "Min Yel Dis:  ";

            foreach (ProgramCardChannel progChannel in this.Channels)
            {
                string compatString = "              ";
                string numberString = $"Channel {progChannel.ChannelNumber,2}:   ";

                foreach (ProgramCardCompatibleChannel channel in progChannel.CompatibleChannels)
                {
                    string showCompatible = channel.IsCompatible ? "x" : ".";
                    compatString += $"{showCompatible,3}";
                    numberString += $"{channel.ChannelNumber,3}";
                }

                returnString += compatString + Environment.NewLine;
                returnString += numberString + Environment.NewLine + Environment.NewLine;

                string showMinYellow = progChannel.MinYellowDisable ? "x" : ".";
                minYellowString += $"{showMinYellow,3}";
            }

            returnString += minYellowString + Environment.NewLine;
            returnString += $"Cvm Latch: {this.LatchCvmEnable}" + Environment.NewLine;
            returnString += $"24V Latch: {this.Latch24VoltEnable}" + Environment.NewLine;
            returnString += $"Min Flash: {this.MinFlashTime}" + Environment.NewLine;

            returnString += $"Min Flash Jumpers: ";
            returnString += this.MinFlashJumper4Installed ? "x  " : "-  ";
            returnString += this.MinFlashJumper3Installed ? "x  " : "-  ";
            returnString += this.MinFlashJumper2Installed ? "x  " : "-  ";
            returnString += this.MinFlashJumper1Installed ? "x  " : "-  ";
            returnString += Environment.NewLine;

            returnString += $"                   8  4  2  1" + Environment.NewLine;
            returnString += $"Card Type: {this.TestCardType}";

            return returnString;
        }

        /// <summary>
        /// Builds one ProgramCardChannel for each channel from startChannel to startChannel +
        /// numberOfChannels − 1. The first channel's 16-bit compatibility word is read at
        /// startIndex, high byte first, and each following channel's word is channelJump bytes
        /// further on. A count of 0 returns an empty collection.
        /// </summary>
        internal ObservableCollection<ProgramCardChannel> ParseProgramCardChannels(int startChannel, int numberOfChannels, byte[] responseData, int startIndex, int channelJump = 8)
        {
            var returnList = new ObservableCollection<ProgramCardChannel>();

            // Determine the number of compatible channels... A TS2 presently has 16, but a TS1 12 in this list.
            int numberOfCompatibleChannels = 16;
            // TS1 lists compatibility only up to channel 12. Every other card type uses 16.
            switch (CardType)
            {
                case ProgramCardType.TS2:
                    // Two card commands with 16 (15) bits of compatibility.
                    numberOfCompatibleChannels = 16;
                    break;
                case ProgramCardType.TS1:
                    numberOfCompatibleChannels = 12;
                    break;
            }

            int currentChannel = startChannel;
            int responseDataIndex = 0;
            // For example, a start of 13 and a count of 4 covers channels 13 through 16.
            while (currentChannel <= numberOfChannels + (startChannel - 1))
            {
                var channel = new ProgramCardChannel
                {
                    ChannelNumber = currentChannel
                };
                channel.CompatibleChannels = new List<ProgramCardCompatibleChannel>(15);

                // Flags for what channels the current channel is compatible with.
                int compatibleChannelFlags = (responseData[startIndex + responseDataIndex + 1] + (responseData[startIndex + responseDataIndex] << 8));
                // Start with the next channel, but does it have to be the next, no.
                int compatChannel = currentChannel + 1;
                // Potentially this is start 16 going down, or start 12 going down.  If TS1, then we never get these high bits.
                int compatChannelBit = 15;
                // Each channel lists only higher-numbered channels. Compatible channel k is always
                // tested against bit 16 − k: for channel 3, channel 4 is bit 12 and channel 16 is
                // bit 0. On TS1, channel 12 gets an empty list.
                while (compatChannel <= numberOfCompatibleChannels)
                {
                    var compatible = new ProgramCardCompatibleChannel
                    {
                        ChannelNumber = compatChannel,
                        // Special case if the Card was removed, the channels are technically compatible or they remain enabled
                        // but the hardware doesn't provide the signals.
                        IsCompatible = ((CardType != ProgramCardType.CardRemoved) && (compatibleChannelFlags & (1 << (compatChannelBit - currentChannel))) > 0)
                    };

                    channel.CompatibleChannels.Add(compatible);

                    compatChannel++;
                    compatChannelBit--;
                }

                returnList.Add(channel);

                currentChannel++;
                // Go to next amount of bytes
                responseDataIndex += channelJump;
            }

            return returnList;
        }

        /// <summary>
        /// Keeps the reply byte array and wakes the waiting ReadMessage. It runs on whatever thread
        /// raises the listener event, and the reset event orders the hand-off of _responseData.
        /// </summary>
        private void Listener_OnSetupObjectData(object sender, EventArgs<byte[]> e)
        {
            this._responseData = e.Value;
            this._messageReceivedEvent.Set();
        }

    }
}
