/*
 * Holds one monitor channel as a settable object whose every property setter hands the new value
 * to SetField of NotifyPropertyChangedBase. The fields fall into setup (walk display, arrow and
 * walk mapping, field check, multi-indicator, yellow trap) and state (lamps, fault, symbol,
 * voltages). Clone(bool) always copies the channel number and setup, and copies state only on
 * request. A caller can therefore get a fresh channel with the same configuration and empty
 * readings, while Clone() gives the full copy.
 */
using Peek.Common;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Model
{
    /// <summary>
    /// One channel as the monitor sees it: setup (walk shown, yellow arrow and walk mapping,
    /// field check, multi-indicator and yellow trap settings) and state (lamps lit, fault, replay
    /// log symbol, lamp voltages).
    /// </summary>
    public class SignalChannelStatus : NotifyPropertyChangedBase
    {
        private int _channel;
        private bool _showWalk;
        private bool _red;
        private bool _yellow;
        private bool _green;
        private bool _walk;
        private bool _faulted;
        private bool _mmuInFault;
        private bool _greenIsYellowArrow;
        private bool _yellowIsYellowArrow;
        private bool _solidYellowChannel;
        private bool _greenIsWalk;
        /// <summary>
        /// A char, like _multiIndicatorConfiguration; this class only stores and copies both, and
        /// gives no meaning to their values.
        /// </summary>
        private char _fieldCheckEnable;
        private char _multiIndicatorConfiguration;
        private bool _yellowTrapEnable;
        /// <summary>
        /// The four voltage fields are nullable so that a reading not yet taken differs from 0
        /// volts; all four start null.
        /// </summary>
        private int? _redVolts;
        private int? _yellowVolts;
        private int? _greenVolts;
        private int? _walkVolts;
        /// <summary>
        /// Holds the enum's default value until it is set.
        /// </summary>
        private MmuFaultCode _faultType;
        /// <summary>
        /// Holds '\0' until it is set.
        /// </summary>
        private char _channelStateSymbol;

        /// <summary>
        /// The channel number, from 1.
        /// </summary>
        public int Channel
        {
            get => _channel;
            // SetField receives the field by reference, so the base class is what writes the new
            // value into it.
            set => SetField(ref _channel, value);
        }

        public bool ShowWalk
        {
            get => _showWalk;
            set => SetField(ref _showWalk, value);
        }

        public bool Red
        {
            get => _red;
            set => SetField(ref _red, value);
        }

        public bool Yellow
        {
            get => _yellow;
            set => SetField(ref _yellow, value);
        }

        public bool Green
        {
            get => _green;
            set => SetField(ref _green, value);
        }

        public bool Walk
        {
            get => _walk;
            set => SetField(ref _walk, value);
        }

        public bool Faulted
        {
            get => _faulted;
            set => SetField(ref _faulted, value);
        }

        /// <summary>
        /// The unit-wide fault flag, repeated on every channel.
        /// </summary>
        public bool MmuInFault
        {
            get => _mmuInFault;
            set => SetField(ref _mmuInFault, value);
        }

        public bool GreenIsYellowArrow
        {
            get => _greenIsYellowArrow;
            set => SetField(ref _greenIsYellowArrow, value);
        }

        public bool YellowIsYellowArrow
        {
            get => _yellowIsYellowArrow;
            set => SetField(ref _yellowIsYellowArrow, value);
        }

        public bool SolidYellowChannel
        {
            get => _solidYellowChannel;
            set => SetField(ref _solidYellowChannel, value);
        }

        public bool GreenIsWalk
        {
            get => _greenIsWalk;
            set => SetField(ref _greenIsWalk, value);
        }

        public char FieldCheckEnable
        {
            get => _fieldCheckEnable;
            set => SetField(ref _fieldCheckEnable, value);
        }

        public char MultiIndicatorConfiguration
        {
            get => _multiIndicatorConfiguration;
            set => SetField(ref _multiIndicatorConfiguration, value);
        }

        public bool YellowTrapEnable
        {
            get => _yellowTrapEnable;
            set => SetField(ref _yellowTrapEnable, value);
        }

        /// <summary>
        /// Null while the voltage has not been read.
        /// </summary>
        public int? RedVolts
        {
            get => _redVolts;
            set => SetField(ref _redVolts, value);
        }

        public int? YellowVolts
        {
            get => _yellowVolts;
            set => SetField(ref _yellowVolts, value);
        }

        public int? GreenVolts
        {
            get => _greenVolts;
            set => SetField(ref _greenVolts, value);
        }

        public int? WalkVolts
        {
            get => _walkVolts;
            set => SetField(ref _walkVolts, value);
        }

        public MmuFaultCode FaultType
        {
            get => _faultType;
            set => SetField(ref _faultType, value);
        }

        /// <summary>
        /// The replay log symbol of the channel, e.g. 'R' or 'M'.
        /// </summary>
        public char ChannelStateSymbol
        {
            get => _channelStateSymbol;
            set => SetField(ref _channelStateSymbol, value);
        }

        /// <summary>
        /// A copy with setup and state.
        /// </summary>
        public SignalChannelStatus Clone()
        {
            // The copy shares nothing with this instance: every field is a value type (int, bool,
            // char, int? or enum), so later changes on either side never reach the other.
            return Clone(true);
        }

        /// <summary>
        /// A copy of the channel number and setup; lamps, fault, symbol and voltages are copied
        /// only when includeState is true, else left at their defaults.
        /// </summary>
        public SignalChannelStatus Clone(bool includeState)
        {
            // Channel and all setup go in the initializer whatever includeState is, so even a
            // setup-only copy keeps its channel number.
            var copy = new SignalChannelStatus
            {
                Channel = Channel,
                ShowWalk = ShowWalk,
                GreenIsYellowArrow = GreenIsYellowArrow,
                YellowIsYellowArrow = YellowIsYellowArrow,
                SolidYellowChannel = SolidYellowChannel,
                GreenIsWalk = GreenIsWalk,
                FieldCheckEnable = FieldCheckEnable,
                MultiIndicatorConfiguration = MultiIndicatorConfiguration,
                YellowTrapEnable = YellowTrapEnable
            };
            // When includeState is false, the copy's lamps and fault flags stay false, FaultType
            // keeps its default, the symbol stays '\0' and the voltages stay null, as in a new
            // instance.
            if (includeState)
            {
                copy.Red = Red;
                copy.Yellow = Yellow;
                copy.Green = Green;
                copy.Walk = Walk;
                copy.Faulted = Faulted;
                // MmuInFault is unit-wide, yet it is treated as state here, so a setup-only copy
                // clears it.
                copy.MmuInFault = MmuInFault;
                copy.FaultType = FaultType;
                copy.ChannelStateSymbol = ChannelStateSymbol;
                copy.RedVolts = RedVolts;
                copy.YellowVolts = YellowVolts;
                copy.GreenVolts = GreenVolts;
                copy.WalkVolts = WalkVolts;
            }
            // Each call builds a new object; the state fields are assigned one by one after
            // construction, through the same setters as any other caller.
            return copy;
        }
    }
}
