/*
 * Holds one channel's flags as notifying properties and derives a one-character display symbol
 * from most of them. Several of those symbols switch between upper and lowercase depending on
 * GlobalRedEnable and RedDisable. Each setter stores its value through SetField from the base
 * class. When SetField reports a change, the setter also raises change notices for the symbols
 * computed from that flag, so bound views refresh their text. The GlobalRedEnable and RedDisable
 * setters raise notices for every symbol whose case depends on them. ToString gives a
 * comma-separated text of the raw values.
 */
using System;
using Peek.Common;

namespace Galtetia.Communications.Model
{
    /// <summary>
    /// One channel's monitor settings, plus single-character symbols for display.
    /// </summary>
    public class ChannelConfiguration : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Backing fields for the properties below; each is written only through SetField in its
        /// setter, and the symbols are computed on every read, so no derived value is cached.
        /// </summary>
        private int _channelNumber;
        private bool _globalRedEnable;
        private bool _greenToGreenInhibit;
        private bool _minYellowDisable;
        private bool _redDisable;
        private bool _yellowFlashRateDisable;
        private bool _greenAsWalk;
        private bool _sequenceDisable;
        private bool _redFieldCheckEnable;
        private bool _yellowFieldCheckEnable;
        private bool _greenFieldCheckEnable;
        private bool _turnArrowFlash;
        private bool _redFailGyr;
        /// <summary>
        /// Kept as raw characters and passed through unchanged; unlike the flags, they have no
        /// derived symbol and raise no extra change notices.
        /// </summary>
        private char _multiIndicatorConfiguration;
        private char _fieldCheckEnableConfiguration;
        /// <summary>
        /// Enum-typed settings whose symbols map enum values to letters; their setters raise only
        /// their own change.
        /// </summary>
        private YellowTrapEnableState _yellowTrapEnable;
        private PedMonitor _pedRedGreenMonitor;

        public Int32 ChannelNumber
        {
            get
            {
                return _channelNumber;
            }
            set
            {
                // No symbol reads the channel number, so only its own change is raised; no range
                // check is applied, so any Int32 value is stored.
                SetField(ref _channelNumber, value);
            }
        }
        public Boolean GlobalRedEnable
        {
            get
            {
                return _globalRedEnable;
            }
            set
            {
                // The dependent symbols are raised only when the value really changes, because
                // several symbols read GlobalRedEnable.
                if (SetField(ref _globalRedEnable, value))
                {
                    // RedDisableSymbol and the plain Y/N symbols are left out because they do not
                    // read GlobalRedEnable; a new symbol that reads it needs its own line here.
                    OnPropertyChanged("MinYellowDisableSymbol");
                    OnPropertyChanged("GreenToGreenInhibitSymbol");
                    OnPropertyChanged("SequenceDisableSymbol");
                    OnPropertyChanged("TurnArrowFlashSymbol");
                    OnPropertyChanged("RedFailedGyrSymbol");
                }
            }
        }
        public Boolean GreenToGreenInhibit
        {
            get
            {
                return _greenToGreenInhibit;
            }
            set
            {
                // Only this flag's own symbol is raised here; the GlobalRedEnable and RedDisable
                // setters raise the same symbol from their side.
                if (SetField(ref _greenToGreenInhibit, value))
                {
                    OnPropertyChanged("GreenToGreenInhibitSymbol");
                }
            }
        }
        /// <summary>
        /// Uppercase Y means inhibit set with red monitoring active or not overridden; lowercase y
        /// means set while red is disabled under global red enable. N or n means not set, with N
        /// only when global red is enabled and red is not disabled.
        /// </summary>
        public char GreenToGreenInhibitSymbol
        {
            get
            {
                // For example, inhibit set with GlobalRedEnable false gives Y whatever RedDisable
                // is, while inhibit set with both GlobalRedEnable and RedDisable true gives y.
                if (GreenToGreenInhibit)
                {
                    if (GlobalRedEnable && RedDisable)
                    {
                        return 'y';
                    }
                    return 'Y';
                }
                else
                {
                    // For example, not set with GlobalRedEnable true and RedDisable false gives N;
                    // turning RedDisable on changes it to n.
                    if (GlobalRedEnable && !RedDisable)
                    {
                        return 'N';
                    }
                    return 'n';
                }
            }
        }
        public Boolean MinYellowDisable
        {
            get
            {
                return _minYellowDisable;
            }
            set
            {
                if (SetField(ref _minYellowDisable, value))
                {
                    OnPropertyChanged("MinYellowDisableSymbol");
                }
            }
        }
        /// <summary>
        /// Y is always uppercase when set; the case only varies for the not-set value, by the same
        /// red rule as the other symbols.
        /// </summary>
        public char MinYellowDisableSymbol
        {
            get
            {
                // The set case reads neither GlobalRedEnable nor RedDisable, so changes to those
                // two only alter this symbol while MinYellowDisable is false.
                if (MinYellowDisable)
                {
                    return 'Y';
                }
                else
                {
                    if (GlobalRedEnable && !RedDisable)
                    {
                        return 'N';
                    }
                    return 'n';
                }
            }
        }

        /// <summary>
        /// Changing this flag changes the case of every symbol that depends on red monitoring
        /// state, so all of them are raised.
        /// </summary>
        public Boolean RedDisable
        {
            get
            {
                return _redDisable;
            }
            set
            {
                // The red-dependent symbols are raised here because none of them has its own
                // change notice for RedDisable.
                if (SetField(ref _redDisable, value))
                {
                    // This flag also has its own symbol, so RedDisableSymbol is raised along with
                    // the case-dependent ones.
                    OnPropertyChanged("RedDisableSymbol");
                    OnPropertyChanged("MinYellowDisableSymbol");
                    OnPropertyChanged("GreenToGreenInhibitSymbol");
                    OnPropertyChanged("SequenceDisableSymbol");
                    OnPropertyChanged("TurnArrowFlashSymbol");
                    OnPropertyChanged("RedFailedGyrSymbol");
                }
            }
        }
        public char RedDisableSymbol
        {
            get
            {
                // Plain Y/N with no case rule, so GlobalRedEnable has no effect on it.
                if (!RedDisable)
                {
                    return 'N';
                }
                return 'Y';
            }
        }
        public Boolean YellowFlashRateDisable
        {
            get
            {
                return _yellowFlashRateDisable;
            }
            set
            {
                if (SetField(ref _yellowFlashRateDisable, value))
                {
                    OnPropertyChanged("YellowFlashRateDisableSymbol");
                }
            }
        }
        public char YellowFlashRateDisableSymbol
        {
            get
            {
                // Plain Y/N symbol that reads no other flag, so only its own setter raises it.
                if (!YellowFlashRateDisable)
                {
                    return 'N';
                }
                return 'Y';
            }
        }
        public Boolean GreenAsWalk
        {
            get
            {
                return _greenAsWalk;
            }
            set
            {
                if (SetField(ref _greenAsWalk, value))
                {
                    OnPropertyChanged("GreenAsWalkSymbol");
                }
            }
        }

        /// <summary>
        /// Shows G for normal green and W when green is shown as walk, not Y or N.
        /// </summary>
        public char GreenAsWalkSymbol
        {
            get
            {
                if (!GreenAsWalk)
                {
                    return 'G';
                }
                return 'W';
            }
        }

        public Boolean SequenceDisable
        {
            get
            {
                return _sequenceDisable;
            }
            set
            {
                if (SetField(ref _sequenceDisable, value))
                {
                    OnPropertyChanged("SequenceDisableSymbol");
                }
            }
        }
        /// <summary>
        /// Same case rules as GreenToGreenInhibitSymbol.
        /// </summary>
        public char SequenceDisableSymbol
        {
            get
            {
                if (SequenceDisable)
                {
                    // For example, sequence disable set with GlobalRedEnable true and RedDisable
                    // false gives Y; with RedDisable true it gives y.
                    if (GlobalRedEnable && RedDisable)
                    {
                        return 'y';
                    }
                    return 'Y';
                }
                else
                {
                    if (GlobalRedEnable && !RedDisable)
                    {
                        return 'N';
                    }
                    return 'n';
                }
            }
        }
        public Boolean RedFieldCheckEnable
        {
            get
            {
                return _redFieldCheckEnable;
            }
            set
            {
                if (SetField(ref _redFieldCheckEnable, value))
                {
                    OnPropertyChanged("RedFieldCheckEnableSymbol");
                }
            }
        }
        public char RedFieldCheckEnableSymbol
        {
            get
            {
                // Independent of FieldCheckEnableConfiguration, because it reads only the red
                // field check flag; the yellow and green field check symbols below follow the same
                // pattern.
                if (!RedFieldCheckEnable)
                {
                    return 'N';
                }
                return 'Y';
            }
        }
        public Boolean YellowFieldCheckEnable
        {
            get
            {
                return _yellowFieldCheckEnable;
            }
            set
            {
                if (SetField(ref _yellowFieldCheckEnable, value))
                {
                    OnPropertyChanged("YellowFieldCheckEnableSymbol");
                }
            }
        }
        public char YellowFieldCheckEnableSymbol
        {
            get
            {
                if (!YellowFieldCheckEnable)
                {
                    return 'N';
                }
                return 'Y';
            }
        }
        public Boolean GreenFieldCheckEnable
        {
            get
            {
                return _greenFieldCheckEnable;
            }
            set
            {
                if (SetField(ref _greenFieldCheckEnable, value))
                {
                    OnPropertyChanged("GreenFieldCheckEnableSymbol");
                }
            }
        }
        public char GreenFieldCheckEnableSymbol
        {
            get
            {
                if (!GreenFieldCheckEnable)
                {
                    return 'N';
                }
                return 'Y';
            }
        }
        public Boolean TurnArrowFlash
        {
            get
            {
                return _turnArrowFlash;
            }
            set
            {
                if (SetField(ref _turnArrowFlash, value))
                {
                    OnPropertyChanged("TurnArrowFlashSymbol");
                }
            }
        }
        /// <summary>
        /// Same case rules as GreenToGreenInhibitSymbol.
        /// </summary>
        public char TurnArrowFlashSymbol
        {
            get
            {
                if (TurnArrowFlash)
                {
                    // For example, set with GlobalRedEnable false gives Y, the same letter as set
                    // with red monitoring active.
                    if (GlobalRedEnable && RedDisable)
                    {
                        return 'y';
                    }
                    return 'Y';
                }
                else
                {
                    if (GlobalRedEnable && !RedDisable)
                    {
                        return 'N';
                    }
                    return 'n';
                }
            }
        }
        public Boolean RedFailedGyr
        {
            get
            {
                return _redFailGyr;
            }
            set
            {
                if (SetField(ref _redFailGyr, value))
                {
                    OnPropertyChanged("RedFailedGyrSymbol");
                }
            }
        }

        /// <summary>
        /// Case differs from the other red-dependent symbols: uppercase, set or not, means global
        /// red is enabled and red is not disabled.
        /// </summary>
        public char RedFailedGyrSymbol
        {
            get
            {
                // For example, set with GlobalRedEnable false gives y here, while
                // SequenceDisableSymbol gives Y for the same inputs; both give y when
                // GlobalRedEnable and RedDisable are true.
                if (RedFailedGyr)
                {
                    if (GlobalRedEnable && !RedDisable)
                    {
                        return 'Y';
                    }
                    return 'y';
                }
                else
                {
                    if (GlobalRedEnable && !RedDisable)
                    {
                        return 'N';
                    }
                    return 'n';
                }
            }
        }

        public char MultiIndicatorConfiguration
        {
            get
            {
                return _multiIndicatorConfiguration;
            }
            set
            {
                // Raises only its own change, and the FieldCheckEnableConfiguration setter below
                // behaves the same way.
                SetField(ref _multiIndicatorConfiguration, value);
            }
        }
        public char FieldCheckEnableConfiguration
        {
            get
            {
                return _fieldCheckEnableConfiguration;
            }
            set
            {
                SetField(ref _fieldCheckEnableConfiguration, value);
            }
        }
        /// <summary>
        /// The setter raises no YellowTrapEnableSymbol change, so a bound symbol only updates when
        /// some other notice refreshes it.
        /// </summary>
        public YellowTrapEnableState YellowTrapEnable
        {
            get
            {
                return _yellowTrapEnable;
            }
            set
            {
                SetField(ref _yellowTrapEnable, value);
            }
        }
        /// <summary>
        /// Any state other than Disabled or Enabled is shown as a dash.
        /// </summary>
        public char YellowTrapEnableSymbol
        {
            get
            {
                switch (YellowTrapEnable)
                {
                    // Only these two states map to letters, so any other value of
                    // YellowTrapEnableState falls through to the dash below.
                    case YellowTrapEnableState.Disabled: return 'N';
                    case YellowTrapEnableState.Enabled: return 'Y';
                }
                return '-';
            }
        }
        public PedMonitor PedRedGreenMonitor
        {
            get
            {
                return _pedRedGreenMonitor;
            }
            set
            {
                SetField(ref _pedRedGreenMonitor, value);
            }
        }
        /// <summary>
        /// An unmatched value shows Y, the same as Enabled; the setter raises no change for this
        /// symbol.
        /// </summary>
        public char PedRedGreenMonitorSymbol
        {
            get
            {
                // Reads the backing field directly, which gives the same value as the
                // PedRedGreenMonitor getter.
                switch (_pedRedGreenMonitor)
                {
                    case PedMonitor.Disabled: return 'N';
                    case PedMonitor.CheckForLoad: return 'L';
                    case PedMonitor.Enabled: return 'Y';
                    case PedMonitor.NotApplicable: return '-';
                }
                return 'Y';
            }
        }

        /// <summary>
        /// Lists only the raw values; the display symbols and the yellow trap and ped monitor
        /// settings are left out.
        /// </summary>
        public override string ToString()
        {
            // Each part ends in a comma and space except the last. For example, channel 3 with
            // every flag false starts with "Ch: 3, " and shows "G2GInh: False, " because bools are
            // formatted as True or False.
            return String.Format("Ch: {0}, ", ChannelNumber) +
                   String.Format("MultInd: {0}, ", MultiIndicatorConfiguration) +
                   String.Format("G2GInh: {0}, ", GreenToGreenInhibit) +
                   String.Format("RedDis: {0}, ", RedDisable) +
                   String.Format("SeqDis: {0}, ", SequenceDisable) +
                   String.Format("MinYelDis: {0}, ", MinYellowDisable) +
                   String.Format("DispGAsW: {0}, ", GreenAsWalk) +
                   String.Format("FChkEn: {0}, ", FieldCheckEnableConfiguration) +
                   String.Format("RedFChkEn: {0}, ", RedFieldCheckEnable) +
                   String.Format("YelFChkEn: {0}, ", YellowFieldCheckEnable) +
                   String.Format("GrnFChkEn: {0}", GreenFieldCheckEnable);
        }
    }
}
