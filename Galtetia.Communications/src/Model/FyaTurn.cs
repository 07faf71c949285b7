namespace Galtetia.Communications.Model
{
    /// <summary>
    /// One of the four flashing yellow arrow turns of the configuration, numbered 1 to 4.
    /// </summary>
    public class FyaTurn
    {
        public int Number { get; set; }

        public bool Enabled { get; set; }

        public int YellowTrapEnablePermissiveTurnChannel { get; set; }

        public int YellowTrapEnableOpposingChannel { get; set; }

        public PedMonitor PedRedGreenMonitor { get; set; }

        /// <summary>
        /// Red and green monitored gives Enabled, red only CheckForLoad, otherwise Disabled.
        /// </summary>
        public void SetPedRedGreenMonitorValues(bool redMonitorEnabled, bool greenMonitorEnabled)
        {
            if (redMonitorEnabled && greenMonitorEnabled)
            {
                PedRedGreenMonitor = PedMonitor.Enabled;
            }
            else if (redMonitorEnabled)
            {
                PedRedGreenMonitor = PedMonitor.CheckForLoad;
            }
            else
            {
                PedRedGreenMonitor = PedMonitor.Disabled;
            }
        }
    }
}
