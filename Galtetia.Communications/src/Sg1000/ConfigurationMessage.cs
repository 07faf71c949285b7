/*
 * Reads the monitor's configuration and builds a per-channel view of it for the user interface.
 * ReadMessage first makes sure MMU info is known, because it fixes the channel count and the
 * monitor type that decides which fields apply. It then fetches the configuration object and
 * decodes flags, per-channel bit masks, flashing-yellow-arrow turn settings and pedestrian monitor
 * bits. After that it copies further channel details from a status message and an AC voltages
 * message. Those sub-messages are created on first use with this message's connection settings,
 * and later reads reuse them without reading them again.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using log4net;
using Galtetia.Communications.Model;
using Peek.Common.Gui.ViewModel;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    public class ConfigurationMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ConfigurationMessage));


        /// <summary>
        /// The message starts with 16 channels so that bindings have rows before any read, and
        /// ReadMessage rebuilds them from the monitor's reported count.
        /// </summary>
        public ConfigurationMessage()
        {
            InitializeChannels(16);
        }

        /// <summary>
        /// Both collections are replaced with new objects, so any earlier per-channel values are
        /// dropped. Channels are numbered from 1 to numberOfChannels, and zero or less gives an
        /// empty list. Four FYA turns numbered 1 to 4 are created whatever the argument.
        /// </summary>
        public void InitializeChannels(int numberOfChannels)
        {
            Channels = new ObservableCollection<ChannelConfiguration>();
            for (int channelNumber = 1; channelNumber <= numberOfChannels; channelNumber++)
            {
                Channels.Add(new ChannelConfiguration() { ChannelNumber = channelNumber});
            }
            FyaTurns = new ObservableCollection<FyaTurn>();
            for (int i = 1; i <= 4; i++)
            {
                FyaTurns.Add(new FyaTurn() { Number = i});
            }
        }


        public override bool ReadMessage()
        {
           try
           {
                base.ReadMessage();
                var configTimer = new Stopwatch();
                configTimer.Start();
                // The visibility flags are reset first, so a failed read leaves them off rather
                // than showing stale sections.
                ShowLeftTurn = false;
                ShowRedFailGyr = false;
                RedFailGyrOnly = false;
                // MMU info must be read first, because the channel count and MmuType used below
                // come from it.
                if (!ReadMmuInfoConfiguration())
                {
                    _logger.Error("Failed to read MMU Info in Configuration message - Cannot initialize number of channels");
                    return false;
                }

                var data = new AdrByteArray();
                var getConfig = new AdrGetObjectTask(Listener, Sender)
                {
                    Setting =
                        new AdrObjectId<BaseNodes>(BaseNodes.Mmu,
                            new AdrObjectId<MmuNodes>(MmuNodes.Configuration, data))
                };
                getConfig.MessageRetries = 0;
                // The inherited helper does the retrying with a count of 3, which is why the
                // task's own retry count is set to zero.
                if (ExecuteTaskWithRetries(getConfig, 3))
                {
                    try
                    {
                        // The channels are rebuilt before decoding, so the bit loops below write
                        // into objects sized to the monitor.
                        InitializeChannels(MmuInfo.NumberOfChannels); //Initialize number of channels from MmuInfo Message
                        // Byte 0 packs four flags in bits 0 to 3 and the minimum flash time minus
                        // one in bits 4 to 7. For example, 0x35 turns on the 24V latch and Port 1,
                        // leaves the CVM latch and Canadian fast flash off, and gives MinFlashTime
                        // 3 + 1 = 4.
                        Latch24VoltEnabled = (data.Data[0] & 0x01) > 0;
                        LatchCvmEnabled = (data.Data[0] & 0x02) > 0;
                        Port1Enabled = (data.Data[0] & 0x04) > 0;
                        CanadianFastFlashEnabled = (data.Data[0] & 0x08) > 0;
                        MinFlashTime = ((data.Data[0] & 0xF0) >> 4) + 1;
                        ShowFieldChecks = Port1Enabled;
                        LeftTurnArrow = (LeftTurnArrowConfig)data.Data[1];
                        ShowLeftTurn = ((int)LeftTurnArrow > 0);
                            
                        // Each mask is a little-endian 16-bit word built from a pair of bytes; for
                        // example, bytes 0x01, 0x80 give 0x8001. These reads are not
                        // length-checked, so a reply shorter than 68 bytes throws and ends in the
                        // parse-failure catch.
                        var greenToGreenEnables = data.Data[18] + (data.Data[19] << 8);
                        var minYellowDisables = data.Data[26] + (data.Data[27] << 8);
                        var redDisables = data.Data[34] + (data.Data[35] << 8);
                        var yellowFlashRateDisables = data.Data[42] + (data.Data[43] << 8);
                        var greenAsWalks = data.Data[50] + (data.Data[51] << 8);
                        var sequenceDisables = data.Data[66] + (data.Data[67] << 8);
                        // Replies of 107 bytes or fewer carry only the base fields; the per-channel
                        // bits and later sections are then left at their defaults.
                        if (data.Data.Length > 107)
                        {
                            var redFieldCheckEnables = data.Data[74] + (data.Data[75] << 8);
                            var yellowFieldCheckEnables = data.Data[82] + (data.Data[83] << 8);
                            var greenFieldCheckEnables = data.Data[90] + (data.Data[91] << 8);
                            var turnArrowFlashEnables = data.Data[98] + (data.Data[99] << 8);
                            var redAscFlashEnables = data.Data[106] + (data.Data[107] << 8);
                            // The bits run in reverse: channel 1 reads bit 15, channel 2 reads bit
                            // 14, and so on down to channel 16 at bit 0. With greenToGreenEnables
                            // at 0x8001, channels 1 and 16 get GreenToGreenInhibit and the others
                            // do not.
                            for (int channelNumber = 1, i=15; channelNumber <= Channels.Count; channelNumber++)
                            {
                                // InitializeChannels creates each channel number exactly once, so
                                // each lookup here finds exactly one match.
                                var channel = Channels.Single(c => c.ChannelNumber == channelNumber);
                                channel.GreenToGreenInhibit = (greenToGreenEnables & (1 << i)) > 0;
                                channel.MinYellowDisable = (minYellowDisables & (1 << i)) > 0;
                                channel.RedDisable = (redDisables & (1 << i)) > 0;
                                channel.YellowFlashRateDisable = (yellowFlashRateDisables & (1 << i)) > 0;
                                channel.GreenAsWalk = (greenAsWalks & (1 << i)) > 0;
                                channel.SequenceDisable = (sequenceDisables & (1 << i)) > 0;
                                // The field check and turn arrow flash bits are applied only for
                                // monitor types ordered at or above TS2Type8 in the enum, and for
                                // other types those values keep their defaults.
                                if (MmuInfo.MmuType >= ControllerType.TS2Type8)
                                {
                                    channel.RedFieldCheckEnable = (redFieldCheckEnables & (1 << i)) > 0;
                                    channel.YellowFieldCheckEnable = (yellowFieldCheckEnables & (1 << i)) > 0;
                                    channel.GreenFieldCheckEnable = (greenFieldCheckEnables & (1 << i)) > 0;
                                    channel.TurnArrowFlash = (turnArrowFlashEnables & (1 << i)) > 0;
                                }
                                channel.RedFailedGyr = (redAscFlashEnables & (1 << i)) > 0;
                                i--;
                                
                            }

                            // Replies of more than 118 bytes go on to the input settings and, for
                            // TS2Type16 monitors, the four FYA turn definitions.
                            if (data.Data.Length > 118)
                            {
                                if (MmuInfo.MmuType == ControllerType.TS2Type16)
                                {
                                    // Byte 114 holds one enable bit per turn, starting at bit 0
                                    // for the first turn. Bytes 115 to 118 hold each turn's
                                    // permissive channel and bytes 119 to 122 its opposing
                                    // channel. For example, 0x05 enables turns 1 and 3.
                                    byte fyaTurnEnables = data.Data[114];
                                    for (int i = 0; i < 4; i++)
                                    {
                                        FyaTurns[i].Enabled = (fyaTurnEnables & (1 << i)) > 0;
                                        FyaTurns[i].YellowTrapEnablePermissiveTurnChannel = data.Data[115 + i];
                                        FyaTurns[i].YellowTrapEnableOpposingChannel = data.Data[119 + i];
                                    }
                                }

                                // In byte 123, bit 0 selects the input source, bit 1 is
                                // RedFailGyrOnly and bit 2 is GlobalRedEnable; for example, 0x06
                                // gives input type 0 with both flags on.
                                InputType = (InputSourceType)(data.Data[123] & 1);
                                RedFailGyrOnly = (data.Data[123] & 2) > 0;
                                GlobalRedEnable = (data.Data[123] & 4) > 0;

                                if (data.Data.Length > 124)
                                {
                                    // The turns are filled in reverse: FyaTurns[3] uses bits 0 and
                                    // 4, and FyaTurns[0] uses bits 3 and 7. A set low bit enables
                                    // the red monitor, while a set high bit disables the green
                                    // monitor. For example, 0x11 gives FyaTurns[3] red enabled and
                                    // green disabled, and gives the other turns red disabled and
                                    // green enabled.
                                    var pedRedGreenMonitors = data.Data[124];
                                    int i = 0;
                                    for (int channel = 3; channel >= 0; channel--)
                                    {
                                        var pedRedMonitorEnable = (pedRedGreenMonitors & (1 << i)) > 0;
                                        var pedGreenMonitorEnable = (pedRedGreenMonitors & (1 << (i + 4))) == 0;
                                        FyaTurns[channel].SetPedRedGreenMonitorValues(pedRedMonitorEnable, pedGreenMonitorEnable);
                                        i++;
                                    }
                                    // This call must come after the FYA values are set, because it
                                    // copies them onto the channels.
                                    SetPedRedGreenMonitorChannels();
                                }
                            }
                        }

                        // Status is read before AC voltages, and && stops at the first failure. A
                        // failed status read therefore skips the AC read and returns false, with
                        // the decoded configuration already applied.
                        if (ReadStatusForConfiguration() && ReadAcVoltagesForConfiguration())
                        {
                            // This is raised after the sub-reads so that views refresh with the
                            // per-channel values those reads added.
                            OnPropertyChanged("Channels");
                            return true;
                        }

                        return false;
                    }
                    catch (Exception e)
                    {
                        _logger.Error("ConfigurationMessage.ReadMessage. Exception while parsing values.", e);
                        return false;
                    }
                }

                _logger.Warn($"ConfigurationMessage.ReadMessage: Request did not return success. Task State: {getConfig.Info.Status}");
                return false;
           }
           catch (Exception e)
           {
                _logger.Error("ConfigurationMessage.ReadMessage exception", e);
                return false;
           }
          
        }

        /// <summary>
        /// This ensures MmuInfo is available and sets ShowRedFailGyr, which is true only for TS1
        /// and TS2Type12 monitors. An MmuInfo that is already set is reused without a new read. A
        /// failed first read returns false before ShowRedFailGyr is set.
        /// </summary>
        private bool ReadMmuInfoConfiguration()
        {
            if (MmuInfo == null)
            {
                MmuInfo = new MmuInfoMessage()
                {
                    InputStream = InputStream,
                    OutputStream = OutputStream,
                    Listener = Listener,
                    Sender = Sender,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics
                    
                };
                if (!MmuInfo.ReadMessage())
                {
                    return false;
                }

                ShowRedFailGyr = MmuInfo.MmuType == ControllerType.TS1 || MmuInfo.MmuType == ControllerType.TS2Type12;
            }
            else
            {
                ShowRedFailGyr = MmuInfo.MmuType == ControllerType.TS1 || MmuInfo.MmuType == ControllerType.TS2Type12;
            }
            return true;
        }

        /// <summary>
        /// AcInfo is read only on first use, and later calls reuse its stored readings. Each
        /// channel gets GlobalRedEnable when the red enable voltage is above 1 V; for example, 0.4
        /// gives false and 118.5 gives true.
        /// </summary>
        private bool ReadAcVoltagesForConfiguration()
        {
            if (AcInfo == null)
            {
                AcInfo = new AcVoltagesMessage()
                {
                    InputStream = InputStream,
                    OutputStream = OutputStream,
                    Listener = Listener,
                    Sender = Sender,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics
                };
                if (!AcInfo.ReadMessage())
                {
                    return false;
                }
            }
            foreach (ChannelConfiguration channel in Channels)
            {
                channel.GlobalRedEnable = AcInfo.RedEnableAc > 1;
            }
            return true;
        }

        /// <summary>
        /// Status is read only on first use, after its signal heads are prepared from MmuInfo and
        /// this configuration. Each signal head's field check, yellow trap and multi-indicator
        /// settings are then copied to the channel with the same number.
        /// </summary>
        private bool ReadStatusForConfiguration()
        {
            if (StatusInfo == null)
            {
                StatusInfo = new MmuStatusMessage()
                {
                    InputStream = InputStream,
                    OutputStream = OutputStream,
                    Listener = Listener,
                    Sender = Sender,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    MmuInfo = MmuInfo,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics
                };
                StatusInfo.InitializeSignalHeads(MmuInfo, this);
                if (!StatusInfo.ReadMessage())
                {
                    return false;
                }
            }

            foreach (var stat in StatusInfo.SignalHeads)
            {
                // Single throws when no channel, or more than one, matches a head's channel
                // number. ReadMessage catches that exception and reports it as a parse failure.
                var channel = Channels.Single(c => c.ChannelNumber == stat.Channel);
                channel.FieldCheckEnableConfiguration = stat.FieldCheckEnable;
                // Yellow trap applies only to a head that shows a yellow arrow with a solid yellow
                // channel, where the state is cast from 1 or 0. Every other head gets
                // NotApplicable.
                if ((stat.GreenIsYellowArrow || stat.YellowIsYellowArrow) && stat.SolidYellowChannel)
                {
                    channel.YellowTrapEnable = (YellowTrapEnableState) (stat.YellowTrapEnable ? 1 : 0);
                }
                else
                {
                    channel.YellowTrapEnable = YellowTrapEnableState.NotApplicable;
                }

                channel.MultiIndicatorConfiguration = stat.MultiIndicatorConfiguration;
            }
            return true;
        }

        /// <summary>
        /// This copies each FYA turn's pedestrian monitor setting onto the four channels that the
        /// left-turn arrow configuration assigns, with the turns in order. NEMA_E and NEMA_H use
        /// channels 13 to 16, and NEMA_F and NEMA_G use channels 9 to 12; for example, under NEMA_F
        /// channel 11 gets FyaTurns[2]. All other channels, and every channel under any other
        /// configuration, get NotApplicable.
        /// </summary>
        private void SetPedRedGreenMonitorChannels()
        {
            foreach (var channel in Channels)
            {
                switch (LeftTurnArrow)
                {
                    case LeftTurnArrowConfig.NEMA_E:
                    case LeftTurnArrowConfig.NEMA_H:
                        if (channel.ChannelNumber >= 13 && channel.ChannelNumber <= 16)
                        {
                            channel.PedRedGreenMonitor = FyaTurns[channel.ChannelNumber - 13].PedRedGreenMonitor;
                        }
                        else
                        {
                            channel.PedRedGreenMonitor = PedMonitor.NotApplicable;
                            
                        }
                        break;
                    case LeftTurnArrowConfig.NEMA_F:
                    case LeftTurnArrowConfig.NEMA_G:
                        if (channel.ChannelNumber >= 9 && channel.ChannelNumber <= 12)
                        {
                            channel.PedRedGreenMonitor = FyaTurns[channel.ChannelNumber - 9].PedRedGreenMonitor;
                        }
                        else
                        {
                            channel.PedRedGreenMonitor = PedMonitor.NotApplicable;

                        }
                        break;
                    default:
                        channel.PedRedGreenMonitor = PedMonitor.NotApplicable;
                        break;
                }
            }
        }

        private bool _latch24VoltEnabled;
        private bool _latchCvmEnabled;
        private bool _port1Enable;
        private bool _canadianFastFlashEnabled;
        private LeftTurnArrowConfig _leftTurnArrow;
        private string _leftTurnDisplay;
        private int _minFlashTime;
        private MmuInfoMessage _info;
        private InputSourceType _inputSource;
        private bool _redFailGyrOnlyEnable;
        private bool _globalRedEnable;
        private bool _showFieldChecks;
        private bool _showLeftTurn;
        private bool _showRedFailGyr;
        private ObservableCollection<ChannelConfiguration> _channels;

        public bool Latch24VoltEnabled
        {
            get => _latch24VoltEnabled;
            set => SetField(ref _latch24VoltEnabled, value);
        }

        public bool LatchCvmEnabled
        {
            get => _latchCvmEnabled;
            set => SetField(ref _latchCvmEnabled, value);
        }

        public bool Port1Enabled
        {
            get => _port1Enable;
            set => SetField(ref _port1Enable, value);
        }

        public bool CanadianFastFlashEnabled
        {
            get => _canadianFastFlashEnabled;
            set => SetField(ref _canadianFastFlashEnabled, value);
        
        }

        /// <summary>
        /// The display text is looked up in the resources by enum name on every set, even when the
        /// value is unchanged. A missing resource key gives null.
        /// </summary>
        public LeftTurnArrowConfig LeftTurnArrow
        {
            get => _leftTurnArrow;
            set
            {
                SetField(ref _leftTurnArrow, value);
                LeftTurnArrowDisplay = Resources.ResourceManager.GetString($"LeftTurnArrowConfig_{LeftTurnArrow}");
            }
        }

        public string LeftTurnArrowDisplay
        {
            get => _leftTurnDisplay;
            set => SetField(ref _leftTurnDisplay, value);

        }

        public int MinFlashTime
        {
            get => _minFlashTime;
            set => SetField(ref _minFlashTime, value);
        }



        public MmuInfoMessage MmuInfo
        {
            get => _info;
            set => SetField(ref _info, value);
        }

        /// <summary>
        /// StatusInfo and AcInfo hold the cached sub-messages, and setting either to null makes the
        /// next configuration read create and read it again. Neither property raises a change
        /// notification.
        /// </summary>
        public MmuStatusMessage StatusInfo { get; set; }

        public AcVoltagesMessage AcInfo { get; set; }

        public ObservableCollection<FyaTurn> FyaTurns { get; set; }

        public InputSourceType InputType
        {
            get => _inputSource;
            set => SetField(ref _inputSource, value);
        }

        public bool RedFailGyrOnly
        {
            get => _redFailGyrOnlyEnable;
            set => SetField(ref _redFailGyrOnlyEnable, value);
        }

        public bool GlobalRedEnable
        {
            get => _globalRedEnable;
            set => SetField(ref _globalRedEnable, value);
        }

        public bool ShowFieldChecks
        {
            get => _showFieldChecks;
            set => SetField(ref _showFieldChecks, value);
            
        }

        public bool ShowLeftTurn
        {
            get => _showLeftTurn;
            set => SetField(ref _showLeftTurn, value);
        }

        public bool ShowRedFailGyr
        {
            get => _showRedFailGyr;
            set => SetField(ref _showRedFailGyr, value);
        }

       
        public ObservableCollection<ChannelConfiguration> Channels
        {
            get => _channels;
            set => SetField(ref _channels, value);
        }

        
    }
}
