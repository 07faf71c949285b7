/*
 * Requests the MMU status object over ADR and decodes the reply into the fault properties and a
 * list of per-channel SignalChannelStatus objects. InitializeSignalHeads builds that list from
 * MmuInfo's channel count, MMU type and the left-turn, FYA and channel configuration, using the
 * Channel... helpers to set each channel's display flags. ReadMessage builds the list itself when
 * it is null or empty, then overwrites lamp, fault and per-channel configuration values on each
 * poll. ReadRygVoltages and ClearRygVoltageValues update the voltage values on the same list, so
 * the list must exist before either is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using log4net;
using Galtetia.Communications.Model;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    public class MmuStatusMessage : Sg1000MessageBase
    {
        /// <summary>
        /// Byte offsets into the status reply. Bytes 0..7 hold the fault summary, which is why the
        /// faulted-channel word starts at 8. Each colour word is two bytes. The three per-channel
        /// blocks at 50, 114 and 178 are one byte per channel.
        /// </summary>
        private const int RedsOffset = 16;
        private const int YellowsOffset = 24;
        private const int GreensOffset = 32;
        private const int WalksOffset = 40;
        private const int FaultsOffset = 8;
        private const int MultiOffset = 50;
        private const int FieldCheckOffset = 114;
        private const int YellowTrapOffset = 178;
        private readonly ILog _logger = LogManager.GetLogger(typeof(MmuStatusMessage));
        /// <summary>
        /// Set only by the two-argument InitializeSignalHeads overload; ReadMessage reuses it when
        /// it has to build the channel list itself.
        /// </summary>
        private ConfigurationMessage _config;
        private ObservableCollection<SignalChannelStatus> _signalHeads;
        private string _faultStatusText;
        private MmuFaultCode _faultCode;
        private DateTime _faultTimestamp;
        private int _faultEventIndex;
        private bool _inFault;

        public ObservableCollection<SignalChannelStatus> SignalHeads
        {
            get { return _signalHeads; }
            set { SetField(ref _signalHeads, value, nameof(SignalHeads)); }
        }

        public string FaultStatusText
        {
            get
            {
                return _faultStatusText;
            }
            set { SetField(ref _faultStatusText, value, nameof(FaultStatusText)); }
        }

        public MmuFaultCode FaultCode
        {
            get
            {
                return _faultCode;
            }
            set { SetField(ref _faultCode, value, nameof(FaultCode)); }
        }

        /// <summary>
        /// Holds DateTime.MinValue when the unit is not in fault or when the reply's month byte is
        /// zero.
        /// </summary>
        public DateTime FaultTimestamp
        {
            get { return _faultTimestamp; }
            set { SetField(ref _faultTimestamp, value, nameof(FaultTimestamp)); }
        }

        public int FaultEventIndex
        {
            get
            {
                return _faultEventIndex;
            }
            set { SetField(ref _faultEventIndex, value, nameof(FaultEventIndex)); }
        }

        public bool InFault
        {
            get { return _inFault; }
            set { SetField(ref _inFault, value, nameof(InFault)); }
        }

        /// <summary>
        /// Supplies NumberOfChannels and MmuType. InitializeSignalHeads assigns it, and
        /// ReadMessage's decode loop reads the channel count from it.
        /// </summary>
        public MmuInfoMessage MmuInfo { get; set; }

        /// <summary>
        /// Returns true only when the status task reports Success; any other task status records a
        /// timeout, logs a warning and leaves every property and channel as it was.
        /// </summary>
        public override bool ReadMessage()
        {
            base.ReadMessage();
            Console.WriteLine("Status request start...");
            //If the heads have not been initialized yet, initialize them with whatever data is available otherwise the check will fail
            if (SignalHeads == null || SignalHeads.Count == 0)
            {
                InitializeSignalHeads(MmuInfo, _config);
            }

            // statusBytes is nested inside the object id, so a successful Execute leaves the raw
            // reply in statusBytes.Data.
            var statusBytes = new AdrByteArray();
            var statusRequest = new AdrGetObjectTask(Listener, Sender)
            {
                Setting =
                                    new AdrObjectId<BaseNodes>(BaseNodes.Mmu,
                                        new AdrObjectId<MmuNodes>(MmuNodes.Status,
                                            statusBytes))
            };
            // With zero retries, one failed attempt goes straight to the false return.
            statusRequest.MessageRetries = 0;
            statusRequest.CancellationTokenSource = CancelToken;

            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            _logger.Debug("Requesting object 17.5 MMU Status ===============================");
            statusRequest.Execute(1);
            if (statusRequest.Info.Status == Peek.Common.TaskStatus.Success)
            {
                timer.Stop();
                CommunicationStatistics?.MessageDone(timer.ElapsedMilliseconds);
                // The timer is stopped only on success, so the elapsed time passed to MessageDone
                // covers the single request round trip.
                var bytes = statusBytes.Data;
                var faultBytes = bytes.Take(8).ToArray();
                // Bytes 0, 1 and 2 are cast directly to the three flag enums. Their combined
                // meaning is resolved by SetMmuFaultCode, which gives byte 1 priority over byte 2
                // and byte 2 priority over byte 0.
                var resultsByte1 = (FaultStatusByte1)faultBytes.FirstOrDefault();
                var resultsByte2 = (FaultStatusByte2)faultBytes[1];
                var resultsByte3 = (FaultStatusByte3)faultBytes[2];
                SetMmuFaultCode(resultsByte1, resultsByte2, resultsByte3);
                // InFault depends only on the resolved code, so a byte pattern that matches no
                // case keeps both the previous code and the previous InFault state.
                InFault = FaultCode != MmuFaultCode.NoFault;
                if (InFault)
                {
                    // A zero month byte means no time was recorded. Month 0 would also make the
                    // DateTime constructor throw.
                    if (faultBytes[3] == 0)
                    {
                        FaultTimestamp = DateTime.MinValue;
                        FaultEventIndex = 0;
                    }
                    else
                    {
                        // Bytes 3 to 6 are month, day, hour and minute, with the current year and
                        // zero seconds. For example, 6, 15, 14, 30 gives 15 June of this year at
                        // 14:30:00. Values outside the calendar's ranges make the constructor
                        // throw.
                        FaultTimestamp = new DateTime(DateTime.Today.Year, faultBytes[3], faultBytes[4], faultBytes[5],
                            faultBytes[6], 0);
                    }

                    // Runs in both branches above, so the event index always comes from byte 7
                    // while in fault.
                    FaultEventIndex = faultBytes[7];
                    // The resource key is built from the enum name, so FaultCode Conflict looks up
                    // "MmuFaultCode_Conflict". If no such key exists, GetString returns null and
                    // the text starts directly with " @ ".
                    string faultStatus = Resources.ResourceManager.GetString($"MmuFaultCode_{FaultCode}");
                    FaultStatusText = $"{faultStatus} @ {FaultTimestamp}";
                }

                else
                {
                    FaultTimestamp = DateTime.MinValue;
                    FaultEventIndex = 0;
                    FaultStatusText = "Not in Fault";
                }

                // The fault word and the colour words are little-endian (the offset byte is low,
                // the next one high). For example, bytes 8..9 = 0x00,0x01 gives 0x0100, which is
                // bit 8, so channel 8.
                var faulted = bytes[FaultsOffset] + (bytes[FaultsOffset + 1] << 8);
                // Same byte order as the fault word. For example, bytes 16..17 = 0x00,0x80 gives
                // 0x8000, which is bit 15, so only channel 1 is red.
                var reds = bytes[RedsOffset] + (bytes[RedsOffset + 1] << 8);
                var yellows = bytes[YellowsOffset] + (bytes[YellowsOffset + 1] << 8);
                var greens = bytes[GreensOffset] + (bytes[GreensOffset + 1] << 8);
                var walks = bytes[WalksOffset] + (bytes[WalksOffset + 1] << 8);

                // Bit 15 maps to list index 0 (channel 1), and each lower bit maps to the next
                // channel: index = 15 - bit. A word therefore covers at most 16 channels.
                for (int bit = 15, channel = 0; bit >= 0; bit--, channel++)
                {
                    // Stops at the configured channel count, so higher bits are ignored on units
                    // with fewer channels. The list must have at least NumberOfChannels entries,
                    // which holds when it was built from the same MmuInfo.
                    if (channel >= MmuInfo.NumberOfChannels)
                    {
                        break;
                    }

                    // Each flag is tested with its own mask, so a channel can show several
                    // colours, or none, in the same poll.
                    SignalHeads[channel].Red = (reds & (1 << bit)) > 0;
                    SignalHeads[channel].Yellow = (yellows & (1 << bit)) > 0;
                    SignalHeads[channel].Green = (greens & (1 << bit)) > 0;
                    SignalHeads[channel].Walk = (walks & (1 << bit)) > 0;
                    SignalHeads[channel].Faulted = (faulted & (1 << bit)) > 0;
                    SignalHeads[channel].MmuInFault = InFault;
                    // 194 bytes covers the last yellow-trap byte, 178 + 15 = 193. Shorter replies
                    // leave these three values as they were, which after initialization is '-' for
                    // the two char fields.
                    if (bytes.Length >= 194)
                    {
                        // The raw byte value becomes the char code; it is not converted to a
                        // digit.
                        SignalHeads[channel].MultiIndicatorConfiguration = (char)bytes[MultiOffset + channel];
                        SignalHeads[channel].FieldCheckEnable = (char)bytes[FieldCheckOffset + channel];
                        // True only when the byte equals 89; any other value, including zero,
                        // gives false.
                        SignalHeads[channel].YellowTrapEnable = bytes[YellowTrapOffset + channel] == 89;
                    }
                }

                Console.WriteLine("Status request finish...");
                return true;
            }

            // Reached for every non-success task status, including cancellation through
            // CancelToken.
            CommunicationStatistics?.MessageTimeout();
            _logger.Warn($"MmuStatusMessage.ReadMessage: Request did not return success. Task State: {statusRequest.Info.Status}");
            return false;
        }

        /// <summary>
        /// Runs a separate RygVoltagesMessage over this message's streams, listener, sender,
        /// timeout and cancel token, and times it into the same statistics. On failure it records a
        /// timeout and leaves the existing voltage values untouched.
        /// </summary>
        public bool ReadRygVoltages()
        {
            var voltagesMessage = new RygVoltagesMessage()
            {
                InputStream = InputStream,
                OutputStream = OutputStream,
                Listener = Listener,
                Sender = Sender,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                CancelToken = CancelToken
            };

            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            if (voltagesMessage.ReadMessage())
            {
                timer.Stop();
                CommunicationStatistics?.MessageDone(timer.ElapsedMilliseconds);

                // Channels are 1-based, so channel 3 reads element 2 of each voltage array. Each
                // array needs at least as many elements as the highest channel number, and
                // SignalHeads must already be built.
                foreach (var signalHead in SignalHeads)
                {
                    signalHead.GreenVolts = voltagesMessage.GreenVoltages[signalHead.Channel - 1];
                    signalHead.YellowVolts = voltagesMessage.YellowVoltages[signalHead.Channel - 1];
                    signalHead.RedVolts = voltagesMessage.RedVoltages[signalHead.Channel - 1];
                    signalHead.WalkVolts = voltagesMessage.WalkVoltages[signalHead.Channel - 1];
                }
                return true;
            }

            CommunicationStatistics?.MessageTimeout();
            return false;
        }

        /// <summary>
        /// Sets all four voltage values on every channel to null, for example to blank the readings
        /// between polls. SignalHeads must already be built.
        /// </summary>
        public void ClearRygVoltageValues()
        {
            foreach (var signalHead in SignalHeads)
            {
                signalHead.GreenVolts = signalHead.WalkVolts = signalHead.YellowVolts = signalHead.RedVolts = null;
            }
        }

        /// <summary>
        /// Resolves a single FaultCode by priority. Byte 2 wins unless it is PcOptional; otherwise
        /// byte 3 wins unless it is None; otherwise byte 1 decides. If the chosen byte holds a
        /// value that no case lists, such as combined flags, FaultCode keeps its previous value.
        /// </summary>
        private void SetMmuFaultCode(FaultStatusByte1 faultStatusByte1, FaultStatusByte2 faultStatusByte2,
            FaultStatusByte3 faultStatusByte3)
        {
            if (faultStatusByte2 != FaultStatusByte2.PcOptional)
            {
                // The check above means PcOptional itself never reaches this switch; every other
                // byte-2 value is treated as the active fault even when it matches no case.
                switch (faultStatusByte2)
                {
                    case FaultStatusByte2.AcFail:
                        FaultCode = MmuFaultCode.ACFail;
                        break;

                    case FaultStatusByte2.ProgramCardChanged:
                        FaultCode = MmuFaultCode.ProgramCardChanged;
                        break;

                    case FaultStatusByte2.ProgramCardRemoved:
                        FaultCode = MmuFaultCode.ProgramCardRemoved;
                        break;

                    case FaultStatusByte2.V241:
                        FaultCode = MmuFaultCode.CVM24V1;
                        break;

                    case FaultStatusByte2.V242:
                        FaultCode = MmuFaultCode.CVM24V2;
                        break;

                    case FaultStatusByte2.V241And2:
                        FaultCode = MmuFaultCode.CVM24V1And2;
                        break;

                    case FaultStatusByte2.Cvm:
                        FaultCode = MmuFaultCode.CVM;
                        break;

                    case FaultStatusByte2.CabinetAc:
                        FaultCode = MmuFaultCode.CabinetAC;
                        break;

                    case FaultStatusByte2.LeftTurnArrowFlashRate:
                        FaultCode = MmuFaultCode.LeftTurnArrowFlashRate;
                        break;
                }
            }
            else if (faultStatusByte3 != FaultStatusByte3.None)
            {
                // Reached only when byte 2 equals PcOptional, so a byte-3 fault is hidden whenever
                // byte 2 reports something else.
                switch (faultStatusByte3)
                {
                    case FaultStatusByte3.ISO1voltagefail:
                        FaultCode = MmuFaultCode.Iso1VoltageFail;
                        break;

                    case FaultStatusByte3.ISO2voltagefail:
                        FaultCode = MmuFaultCode.Iso2VoltageFail;
                        break;

                    case FaultStatusByte3.RMSmicrofail:
                        FaultCode = MmuFaultCode.RMSMicroFail;
                        break;

                    case FaultStatusByte3.UImicrofail:
                        FaultCode = MmuFaultCode.UIMicroFail;
                        break;

                    case FaultStatusByte3.SignalLoadFault:
                        FaultCode = MmuFaultCode.SignalLoadFault;
                        break;

                    case FaultStatusByte3.FyaConfigFault:
                        FaultCode = MmuFaultCode.FYAConfigFault;
                        break;

                    case FaultStatusByte3.ClearanceFault:
                        FaultCode = MmuFaultCode.ClearanceFault;
                        break;

                    case FaultStatusByte3.LocalFlash:
                        FaultCode = MmuFaultCode.LocalFlash;
                        break;
                }
            }
            else
            {
                // Byte 1 None is the only path to NoFault. It requires byte 2 to equal PcOptional
                // and byte 3 to equal None as well.
                switch (faultStatusByte1)
                {
                    case FaultStatusByte1.Conflict:
                        FaultCode = MmuFaultCode.Conflict;
                        break;

                    case FaultStatusByte1.FieldCheckEnabled:
                        FaultCode = MmuFaultCode.FieldCheck;
                        break;

                    case FaultStatusByte1.MultiIndicator:
                        FaultCode = MmuFaultCode.MultiIndicator;
                        break;

                    case FaultStatusByte1.RedFail:
                        FaultCode = MmuFaultCode.RedFail;
                        break;

                    case FaultStatusByte1.SdlcPort1:
                        FaultCode = MmuFaultCode.Port1Fail;
                        break;

                    case FaultStatusByte1.Sequence:
                        FaultCode = MmuFaultCode.SequenceFail;
                        break;

                    case FaultStatusByte1.ShortYellow:
                        FaultCode = MmuFaultCode.ShortYellow;
                        break;

                    case FaultStatusByte1.None:
                        FaultCode = MmuFaultCode.NoFault;
                        break;
                }
            }
        }

        /// <summary>
        /// Stores the configuration for ReadMessage's own initialization, then forwards its
        /// left-turn type, FYA turns and channel list. config must not be null because its
        /// properties are read here.
        /// </summary>
        public void InitializeSignalHeads(MmuInfoMessage info, ConfigurationMessage config)
        {
            _config = config;
            InitializeSignalHeads(info, config.LeftTurnArrow, config.FyaTurns, config.Channels);
        }


        /// <summary>
        /// Replaces SignalHeads with a new collection, discarding any lamp, fault or voltage values
        /// from earlier polls. It sets MmuInfo, which ReadMessage's loop depends on, but does not
        /// store a configuration.
        /// </summary>
        public void InitializeSignalHeads(MmuInfoMessage info, LeftTurnArrowConfig leftTurnType,
            IEnumerable<FyaTurn> fyaConfigs, IEnumerable<ChannelConfiguration> configChannels)
        {
            MmuInfo = info;
            // The enumerables are materialized once, so the per-channel helper calls below do not
            // re-run a deferred query for each channel.
            var channels = configChannels.ToList();
            var turns = fyaConfigs.ToList();

            SignalHeads = new ObservableCollection<SignalChannelStatus>();
            // Channel numbers run from 1 to NumberOfChannels, and list index equals channel minus
            // one, which ReadMessage and ReadRygVoltages rely on. A count of zero gives an empty
            // list.
            for (var channel = 1; channel <= MmuInfo.NumberOfChannels; channel++)
            {
                // ShowWalk is true only for TS1 and TS2Type12 units. FieldCheckEnable and
                // MultiIndicatorConfiguration start as '-' until a status reply of at least 194
                // bytes fills them.
                SignalHeads.Add(new SignalChannelStatus()
                {
                    Channel = channel,
                    ShowWalk = (MmuInfo.MmuType == ControllerType.TS1 || MmuInfo.MmuType == ControllerType.TS2Type12),
                    GreenIsYellowArrow = ChannelGreenIsYellowArrow(leftTurnType, channel, turns),
                    YellowIsYellowArrow = ChannelYellowIsYellowArrow(leftTurnType, channel, turns),
                    SolidYellowChannel = ChannelYellowIsSolid(leftTurnType, channel, turns),
                    GreenIsWalk = ChannelGreenIsWalk(channel, channels),
                    FieldCheckEnable = '-',
                    MultiIndicatorConfiguration = '-'
                });
            }
        }

        /// <summary>
        /// Returns false for any arrow type not listed, including NEMA_G.
        /// </summary>
        public bool ChannelGreenIsYellowArrow(LeftTurnArrowConfig turnConfig, int channel, IEnumerable<FyaTurn> turnConfigs)
        {
            var turn = false;
            var turnArray = turnConfigs as FyaTurn[] ?? turnConfigs.ToArray();
            switch (turnConfig)
            {   
                // Channels 9 to 12 map to FYA turn numbers 1 to 4 by subtracting 8, so channel 10
                // reads the turn whose Number is 2. Single throws if no turn, or more than one,
                // has that number.
                case LeftTurnArrowConfig.NEMA_A:
                    {
                        if (channel == 9 || channel == 10 || channel == 11 || channel == 12)
                        {
                            turn = turnArray.Single(c => c.Number == channel - 8).Enabled;
                        }

                        break;
                    }

                // Same lookup shifted by 12, so channels 13 to 16 read turns 1 to 4.
                case LeftTurnArrowConfig.NEMA_B:
                    {
                        if (channel == 13 || channel == 14 || channel == 15 || channel == 16)
                        {
                            turn = turnArray.Single(c => c.Number == channel - 12).Enabled;
                        }

                        break;
                    }

                // These types select turns by position in the list rather than by Number. The odd
                // channels 1, 3, 5 and 7 use entries 0 to 3. An entry is indexed only when its
                // channel matches, so channel 7 needs at least four entries.
                case LeftTurnArrowConfig.NEMA_C:
                case LeftTurnArrowConfig.NEMA_D:
                case LeftTurnArrowConfig.NEMA_E:
                case LeftTurnArrowConfig.NEMA_F:
                    {
                        if (channel == 1 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 3 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 5 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 7 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }

                        break;
                    }

                case LeftTurnArrowConfig.NEMA_H:
                    {
                        turn = false;
                        break;
                    }
            }

            return turn;
        }

        /// <summary>
        /// Returns false when no configuration has this channel number. SingleOrDefault throws if
        /// two configurations share the number.
        /// </summary>
        public bool ChannelGreenIsWalk(int channel, IEnumerable<ChannelConfiguration> configs)
        {
            var channelConfig = configs.SingleOrDefault(c => c.ChannelNumber == channel);
            return channelConfig != null && channelConfig.GreenAsWalk;
        }

        /// <summary>
        /// Types A to F always give false; any type not listed also stays false.
        /// </summary>
        public bool ChannelYellowIsYellowArrow(LeftTurnArrowConfig turnConfig, int channel, IEnumerable<FyaTurn> turnConfigs)
        {
            var turn = false;
            var turnArray = turnConfigs as FyaTurn[] ?? turnConfigs.ToArray();
            switch (turnConfig)
            {
                case LeftTurnArrowConfig.NEMA_A:
                case LeftTurnArrowConfig.NEMA_B:
                case LeftTurnArrowConfig.NEMA_C:
                case LeftTurnArrowConfig.NEMA_D:
                case LeftTurnArrowConfig.NEMA_E:
                case LeftTurnArrowConfig.NEMA_F:
                    {
                        turn = false;
                        break;
                    }

                // Two separate chains map turns 0 to 3 onto both channels 1, 3, 5, 7 and channels
                // 9 to 12. A channel matches at most one chain, so the second never overrides the
                // first. For example, channel 11 is true when entry 2 is enabled.
                case LeftTurnArrowConfig.NEMA_G:
                    {
                        if (channel == 1 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 3 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 5 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 7 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }

                        if (channel == 9 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 10 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 11 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 12 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }

                        break;
                    }

                // As NEMA_G, but the second group is channels 13 to 16.
                case LeftTurnArrowConfig.NEMA_H:
                    {
                        if (channel == 1 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 3 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 5 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 7 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }
                        if (channel == 13 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 14 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 15 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 16 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }

                        break;
                    }
            }

            return turn;
        }

        /// <summary>
        /// Any arrow type not listed returns false.
        /// </summary>
        public bool ChannelYellowIsSolid(LeftTurnArrowConfig turnConfig, int channel, IEnumerable<FyaTurn> turnConfigs)
        {
            var turn = false;
            var turnArray = turnConfigs as FyaTurn[] ?? turnConfigs.ToArray();
            switch (turnConfig)
            {
                // Mirrors ChannelGreenIsYellowArrow for A and B: channels 9 to 12, or 13 to 16,
                // look up turns by Number, so both flags are set on the same channels.
                case LeftTurnArrowConfig.NEMA_A:
                    {
                        if (channel == 9 || channel == 10 || channel == 11 || channel == 12)
                        {
                            turn = turnArray.Single(c => c.Number == channel - 8).Enabled;
                        }

                        break;
                    }

                case LeftTurnArrowConfig.NEMA_B:
                    {
                        if (channel == 13 || channel == 14 || channel == 15 || channel == 16)
                        {
                            turn = turnArray.Single(c => c.Number == channel - 12).Enabled;
                        }

                        break;
                    }

                // For C through H, the odd channels 1, 3, 5 and 7 read list positions 0 to 3.
                // Under G and H these channels are also flagged by ChannelYellowIsYellowArrow when
                // their entry is enabled.
                case LeftTurnArrowConfig.NEMA_C:
                case LeftTurnArrowConfig.NEMA_D:
                case LeftTurnArrowConfig.NEMA_E:
                case LeftTurnArrowConfig.NEMA_F:
                    {
                        if (channel == 1 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 3 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 5 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 7 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }

                        break;
                    }

                case LeftTurnArrowConfig.NEMA_G:
                    {
                        if (channel == 1 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 3 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 5 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 7 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }

                        break;
                    }

                case LeftTurnArrowConfig.NEMA_H:
                    {
                        if (channel == 1 && turnArray[0].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 3 && turnArray[1].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 5 && turnArray[2].Enabled)
                        {
                            turn = true;
                        }
                        else if (channel == 7 && turnArray[3].Enabled)
                        {
                            turn = true;
                        }

                        break;
                    }
            }

            return turn;
        }
    }
}
