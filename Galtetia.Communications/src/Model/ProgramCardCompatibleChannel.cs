namespace Galtetia.Communications.Model
{
    /// <summary>
    /// Whether the owning program card channel may show green together with ChannelNumber.
    /// </summary>
    public class ProgramCardCompatibleChannel
    {
        public int ChannelNumber { get; set; }

        public bool IsCompatible { get; set; }
    }
}
