/*
 * Abstract base for stream channels: subclasses supply Input and Output and must override Open and
 * Close, because the base versions throw NotImplementedException. Unless overridden, IsOpen is
 * always false.
 */
using System;
using System.IO;

namespace Galtetia.Communications
{
    public abstract class StreamChannelBase : IStreamBasedChannel
    {
        public abstract Stream Input { get; }

        public abstract Stream Output { get; }

        public virtual bool Open()
        {
            throw new NotImplementedException("Open() must be called on a specific implementation, not the base class.");
        }

        public virtual bool Close()
        {
            throw new NotImplementedException("Close() must be called on a specific implementation, not the base class.");
        }

        public virtual bool IsOpen { get; }
        
        public virtual string Description { get; set; }
    }
}
