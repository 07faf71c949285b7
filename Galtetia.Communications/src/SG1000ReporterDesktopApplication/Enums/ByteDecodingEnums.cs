/*
 * Defines named numbers for picking values out of unit data: bit positions 0 to 7 for per-channel
 * bits, single-bit masks for the fault status bytes, sequential fault codes, and small node
 * identifiers. The enums hold no behavior and only name these numbers. The channel enums count
 * positions from the most significant bit, so the lowest-numbered channel of each group of eight
 * sits at bit 7. Some enums give several names the same value, and a number cast back to such an
 * enum cannot tell those names apart.
 */
namespace SG1000ReporterDesktopApplication.Enums
{
    /// <summary>
    /// The values are identifiers, not bit positions; File is 1, Mmu is 0x11, SerialNumber is 0x0C
    /// and Time is 0x08.
    /// </summary>
    internal enum BaseNodes
    {
        File = 1,
        Mmu = 0x11,
        SerialNumber = 0x0C,
        Time = 0x08,
    }

    /// <summary>
    /// Each value is the bit index of that channel within the first channel byte, counted from bit
    /// 0 as least significant. For example, Channel1 = 7 selects mask 1 &lt;&lt; 7 = 0x80, and
    /// Channel8 = 0 selects mask 0x01.
    /// </summary>
    public enum ChannelsByte1
    {
        Channel1 = 7,
        Channel2 = 6,
        Channel3 = 5,
        Channel4 = 4,
        Channel5 = 3,
        Channel6 = 2,
        Channel7 = 1,
        Channel8 = 0,
        None = 1
    }

    public enum ChannelsByte2
    {
        Channel9 = 7,
        Channel10 = 6,
        Channel11 = 5,
        Channel12 = 4,
        Channel13 = 3,
        Channel14 = 2,
        Channel15 = 1,
        Channel16 = 0,
        None = 1
    }

    public enum ChannelsByte3
    {
        Channel17 = 7,
        Channel18 = 6,
        Channel19 = 5,
        Channel20 = 4,
        Channel21 = 3,
        Channel22 = 2,
        Channel23 = 1,
        Channel24 = 0
    }

    public enum ChannelsByte4
    {
        Channel25 = 7,
        Channel26 = 6,
        Channel27 = 5,
        Channel28 = 4,
        Channel29 = 3,
        Channel30 = 2,
        Channel31 = 1,
        Channel32 = 0,
        None = 1
    }

    public enum ChannelsByte5
    {
        Channel33 = 7,
        Channel34 = 6,
        Channel35 = 5,
        Channel36 = 4,
        Channel37 = 3,
        Channel38 = 2,
        Channel39 = 1,
        Channel40 = 0,
        None = 1
    }

    public enum ChannelsByte6
    {
        Channel41 = 7,
        Channel42 = 6,
        Channel43 = 5,
        Channel44 = 4,
        Channel45 = 3,
        Channel46 = 2,
        Channel47 = 1,
        Channel48 = 0,
        None = 1
    }

    public enum ChannelsByte7
    {
        Channel49 = 7,
        Channel50 = 6,
        Channel51 = 5,
        Channel52 = 4,
        Channel53 = 3,
        Channel54 = 2,
        Channel55 = 1,
        Channel56 = 0,
        None = 1
    }

    /// <summary>
    /// Same bit layout as the other channel bytes, here covering the names Channel58 to Channel65.
    /// </summary>
    public enum ChannelsByte8
    {
        Channel58 = 7,
        Channel59 = 6,
        Channel60 = 5,
        Channel61 = 4,
        Channel62 = 3,
        Channel63 = 2,
        Channel64 = 1,
        Channel65 = 0,
    }

    /// <summary>
    /// Every member holds the value 1, which is the bit index that Channel7, Channel15 and the
    /// other listed channels have in their ChannelsByte enums.
    /// </summary>
    public enum ChannelsonBit1
    {
        Channel7 = 1,
        Channel15 = 1,
        Channel23 = 1,
        Channel31 = 1,
        Channel39 = 1,
        Channel47 = 1,
        Channel55 = 1,
        Channel64 = 1,
    }

    /// <summary>
    /// Apart from None, every member holds 6, so only the name tells the channels apart.
    /// </summary>
    public enum ChannelsonBit6
    {
        None = 0,
        Channel1 = 6,
        Channel9 = 6,
        Channel17 = 6,
        Channel25 = 6,
        Channel33 = 6,
        Channel41 = 6,
        Channel49 = 6,
        Channel58 = 6,
    }

    /// <summary>
    /// The TS2 values equal the number in their names: TS2Type8 is 8, TS2Type12 is 12 and TS2Type16
    /// is 16.
    /// </summary>
    public enum ControllerType
    {
        Unknown = 0,
        TS1 = 1,
        TS2Type8 = 8,
        TS2Type12 = 12,
        TS2Type16 = 16,
    }

    /// <summary>
    /// Faulted is bit 0, and every other member is bit 0 plus one higher bit. For example, Conflict
    /// = 3 = 0b0000_0011 and FieldCheckEnabled = 129 = 0b1000_0001, so each named fault also
    /// carries the Faulted bit.
    /// </summary>
    public enum FaultStatusByte1
    {
        Faulted = 1,
        Conflict = 3,
        RedFail = 5,
        MultiIndicator = 9,
        ShortYellow = 17,
        Sequence = 33,
        SdlcPort1 = 65,
        FieldCheckEnabled = 129,

        None = 0,
    }

    /// <summary>
    /// Single-bit masks that can be combined, since each of bits 0 to 7 has its own name.
    /// </summary>
    public enum FaultStatusByte2
    {
        ProgramCardRemoved = 0b0000_0001,
        ProgramCardChanged = 0b0000_0010,
        V241 = 0b0000_0100,
        V242 = 0b0000_1000,
        /// <summary>
        /// The combined mask 0b0000_1100 = 12 matches a byte with both voltage bits set.
        /// </summary>
        V241And2 = V241 | V242,
        CabinetAc = 0b0001_0000,
        AcFail = 0b0010_0000,
        LeftTurnArrowFlashRate = 0b0100_0000,
        Cvm = 0b1000_0000,

        None = 0,
        /// <summary>
        /// PcOptional is another name for 0, so a byte with no bits set matches both None and
        /// PcOptional.
        /// </summary>
        PcOptional = None,
    }

    /// <summary>
    /// One bit per fault, bits 0 to 7, with None for an empty byte.
    /// </summary>
    public enum FaultStatusByte3
    {
        UImicrofail = 0b0000_0001,
        RMSmicrofail = 0b0000_0010,
        ISO1voltagefail = 0b0000_0100,
        ISO2voltagefail = 0b0000_1000,
        SignalLoadFault = 0b0001_0000,
        FyaConfigFault = 0b0010_0000,
        ClearanceFault = 0b0100_0000,
        LocalFlash = 0b1000_0000,

        None = 0,
    }

    internal enum FileNodes
    {
        UnitFirmware = 2,
    }

    /// <summary>
    /// Each value is a bit index. The enum with suffix 0 covers channels 9 to 16 and the enum with
    /// suffix 1 covers channels 1 to 8, with the lowest channel at bit 7. For example, Channel9 = 7
    /// selects 0x80. The same layout repeats in the red, yellow and green-to-green enums.
    /// </summary>
    public enum GreenColorStatus0
    {
        Channel16 = 0,
        Channel15 = 1,
        Channel14 = 2,
        Channel13 = 3,
        Channel12 = 4,
        Channel11 = 5,
        Channel10 = 6,
        Channel9 = 7
    }

    public enum GreenColorStatus1
    {
        Channel8 = 0,
        Channel7 = 1,
        Channel6 = 2,
        Channel5 = 3,
        Channel4 = 4,
        Channel3 = 5,
        Channel2 = 6,
        Channel1 = 7
    }

    public enum GreenToGreenInhibit0
    {
        Channel16 = 0,
        Channel15 = 1,
        Channel14 = 2,
        Channel13 = 3,
        Channel12 = 4,
        Channel11 = 5,
        Channel10 = 6,
        Channel9 = 7
    }

    public enum GreenToGreenInhibit1
    {
        Channel8 = 0,
        Channel7 = 1,
        Channel6 = 2,
        Channel5 = 3,
        Channel4 = 4,
        Channel3 = 5,
        Channel2 = 6,
        Channel1 = 7
    }

    /// <summary>
    /// Sequential codes from 0 to 24, not bit masks, so a single value names one fault. NoFault = 0
    /// is the empty case.
    /// </summary>
    public enum MmuFaultCode
    {
        NoFault = 0,
        Conflict = 1,
        RedFail = 2,
        MultiIndicator = 3,
        ShortYellow = 4,
        SequenceFail = 5,
        Port1Fail = 6,
        FieldCheck = 7,
        ProgramCardRemoved = 8,
        ProgramCardChanged = 9,
        CabinetAC = 10,
        ACFail = 11,
        LeftTurnArrowFlashRate = 12,
        CVM = 13,
        CVM24V1 = 14,
        CVM24V2 = 15,
        CVM24V1And2 = 16,
        UIMicroFail = 17,
        RMSMicroFail = 18,
        Iso1VoltageFail = 19,
        Iso2VoltageFail = 20,
        SignalLoadFault = 21,
        ClearanceFault = 22,
        FYAConfigFault = 23,
        LocalFlash = 24,
    }

    /// <summary>
    /// Identifiers numbered 1 to 13, one per kind of unit data request.
    /// </summary>
    internal enum MmuNodes
    {
        UnitInformation = 1,
        RYGVoltages = 2,
        ACVoltages = 3,
        DCVoltages = 4,
        Status = 5,
        ProgramCard = 6,
        Configuration = 7,
        Diagnostic = 8,
        GetLogStatus = 9,
        GetSummaryLog = 10,
        GetEventLog = 11,
        GetReplayLogHeader = 12,
        GetReplayLogData = 13,
    }

    public enum RedColorStatus0
    {
        Channel16 = 0,
        Channel15 = 1,
        Channel14 = 2,
        Channel13 = 3,
        Channel12 = 4,
        Channel11 = 5,
        Channel10 = 6,
        Channel9 = 7
    }

    public enum RedColorStatus1
    {
        Channel8 = 0,
        Channel7 = 1,
        Channel6 = 2,
        Channel5 = 3,
        Channel4 = 4,
        Channel3 = 5,
        Channel2 = 6,
        Channel1 = 7
    }

    public enum SerialNumberNodes
    {
        SerialNumber = 2,
    }

    public enum TimeNodes
    {
        Time = 6,
    }

    public enum YellowColorStatus0
    {
        Channel16 = 0,
        Channel15 = 1,
        Channel14 = 2,
        Channel13 = 3,
        Channel12 = 4,
        Channel11 = 5,
        Channel10 = 6,
        Channel9 = 7
    }

    public enum YellowColorStatus1
    {
        Channel8 = 0,
        Channel7 = 1,
        Channel6 = 2,
        Channel5 = 3,
        Channel4 = 4,
        Channel3 = 5,
        Channel2 = 6,
        Channel1 = 7
    }
}
