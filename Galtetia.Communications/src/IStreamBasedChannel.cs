using System.IO;

namespace Galtetia.Communications
{
    /// <summary>
    /// A link to the unit seen as an input and an output stream (often the same stream). Open
    /// answers whether the link could be opened; Description says what the link is, or why it
    /// could not be opened.
    /// </summary>
    public interface IStreamBasedChannel
    {
        Stream Input { get; }

        Stream Output { get; }

        bool Open();

        bool Close();

        bool IsOpen { get; }

        string Description { get; set; }
    }
}
