namespace Galtetia.Communications.Model
{
    /// <summary>
    /// Pedestrian red/green monitoring of an FYA turn: Enabled monitors red and green,
    /// CheckForLoad monitors red only; NotApplicable marks channels that carry no FYA turn.
    /// </summary>
    public enum PedMonitor
    {
        Disabled,
        CheckForLoad,
        Enabled,
        NotApplicable
    }
}
