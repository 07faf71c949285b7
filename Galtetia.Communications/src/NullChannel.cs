/*
 * A channel that never opens: Open returns false, Close returns true, IsOpen stays false, and both
 * streams stay null.
 */
using System.IO;

namespace Galtetia.Communications
{
    public class NullChannel : IStreamBasedChannel
    {

        public Stream Input { get; }

        public Stream Output { get; }

        public bool Open()
        {
            return false;
        }

        public bool Close()
        {
            return true;
        }
        public bool IsOpen => false;

        public string Description { get; set; }
    }
}
