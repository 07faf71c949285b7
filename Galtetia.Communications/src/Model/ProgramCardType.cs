namespace Galtetia.Communications.Model
{
    /// <summary>
    /// Program card type, byte 6 of the program card reply.
    /// </summary>
    public enum ProgramCardType
    {
        NoInterface = 0,
        CardRemoved = 1,
        TS1 = 2,
        TS2 = 3
    }
}
