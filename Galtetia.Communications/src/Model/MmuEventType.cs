namespace Galtetia.Communications.Model
{
    /// <summary>
    /// Event type byte of summary log records, event logs and replay log headers. The display
    /// text of each value is the resource MmuEventType_&lt;name&gt;.
    /// </summary>
    public enum MmuEventType
    {
        None = 0,
        PowerUp,
        PowerFail,
        Reset,
        Brownout,
        ACFail,
        Conflict,
        RedFail,
        MultiIndication,
        ShortYellow,
        SequenceFault,
        PortFail,
        FieldCheck,
        CVMFail,
        Volt24Fail1,
        Volt24Fail2,
        Volt24Fail3,
        ProgramCardRemoved,
        ProgramCardChanged,
        ProgramCardHw,
        RedCab,
        LocalFlash,
        FYAFlash,
        FYAConfig,
        FYAError1,
        FYAError2,
        ClearanceFault,
        SignalLoad,
        DiagUI,
        DiagRMS,
        DiagIso1,
        DiagIso2,
        DiagSDLC,
        SystemFail,
        WatchdogFail,
        TypeChange,
        Config,
        DateTimeChanged,
        FaultClear,
        LogsCleared,
        LogsCollected,
        Port1Enabled,
        Port1Disabled,
        LogError43 = 43,
        LogError44 = 44,
        LogError45 = 45
    }
}
