using System.Collections.Generic;

namespace Galtetia.Communications.Model
{
    /// <summary>
    /// One channel of the program card: its compatibility with each higher-numbered channel and
    /// its minimum yellow disable jumper.
    /// </summary>
    public class ProgramCardChannel
    {
        public int ChannelNumber { get; set; }

        public List<ProgramCardCompatibleChannel> CompatibleChannels { get; set; }

        public bool MinYellowDisable { get; set; }
    }
}
