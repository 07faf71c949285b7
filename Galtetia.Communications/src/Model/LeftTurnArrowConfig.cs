namespace Galtetia.Communications.Model
{
    /// <summary>
    /// Flashing yellow arrow turn configuration, byte 1 of the configuration object. The display
    /// text of each value is the resource LeftTurnArrowConfig_&lt;name&gt;.
    /// </summary>
    public enum LeftTurnArrowConfig
    {
        None = 0,
        NEMA_A,
        NEMA_B,
        NEMA_C,
        NEMA_D,
        NEMA_E,
        NEMA_F,
        NEMA_G,
        NEMA_H
    }
}
