namespace Galtetia.Communications.Sg1000
{
    /// <summary>
    /// One request to the unit; ReadMessage performs the exchange and answers whether it
    /// succeeded.
    /// </summary>
    public interface ISg1000Message
    {
        bool ReadMessage();
    }
}
