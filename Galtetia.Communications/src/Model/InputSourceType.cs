namespace Galtetia.Communications.Model
{
    /// <summary>
    /// Where the unit takes its channel inputs from: bit 0 of configuration byte 123, clear for
    /// the parallel field inputs, set for the SDLC port.
    /// </summary>
    public enum InputSourceType
    {
        Parallel = 0,
        Sdlc = 1
    }
}
