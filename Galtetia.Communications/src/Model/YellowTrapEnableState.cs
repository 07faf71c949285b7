namespace Galtetia.Communications.Model
{
    /// <summary>
    /// Yellow trap setting of a channel; NotApplicable for channels that are not a solid yellow
    /// channel of a yellow arrow turn.
    /// </summary>
    public enum YellowTrapEnableState
    {
        Disabled = 0,
        Enabled = 1,
        NotApplicable
    }
}
