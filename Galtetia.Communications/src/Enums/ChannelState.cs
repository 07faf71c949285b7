namespace Galtetia.Communications.Enums
{
    /// <summary>
    /// The state of one channel in a replay log interval, decoded from its replay log symbol.
    /// </summary>
    public enum ChannelState
    {
        Dark,
        Red,
        Yellow,
        Green,
        Walk,
        RedYellow,
        RedGreen,
        GreenYellow,
        GreenYellowRed,
        YellowLeftArrow,
        ConflictFault,
        MultiIndicatorFault,
        RedFailFault,
        SignalLoadFault,
        ShortYellowFault,
        SequenceFault,
        ClearanceFault,
        LeftTurnFlashRateFault
    }
}
