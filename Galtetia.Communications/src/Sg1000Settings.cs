/*
 * Holds the address, port, timeout, debug, transport and data-folder settings for an Sg1000 link.
 * They are built either from the application's appSettings or from fixed values.
 * FromApplicationConfiguration reads each key and uses a fallback whenever a value is missing or
 * does not parse. Default fills every field without reading configuration.
 */
using System;
using System.Configuration;

namespace Galtetia.Communications
{
    public class Sg1000Settings
    {
        public string DefaultIpAddress { get; set; }

        public int DefaultIpPort { get; set; }

        public int MessageTimeoutSeconds { get; set; }

        public bool CommsDebugModeOn { get; set; }

        public string DataFolder { get; set; }

        public Sg1000.TransportType DefaultTransportType { get; set; }

        public static Sg1000Settings FromApplicationConfiguration()
        {
            // A missing key gives null and TryParse fails, as it does for text like "abc", so the
            // port falls back to 10001.
            if (!int.TryParse(ConfigurationManager.AppSettings["DefaultIpPort"], out int portNumber))
                portNumber = 10001;

            if (!int.TryParse(ConfigurationManager.AppSettings["MessageTimeoutSeconds"], out int seconds))
                seconds = 2;

            if (!bool.TryParse(ConfigurationManager.AppSettings["CommsDebugMode"], out bool commsDebugMode))
                commsDebugMode = false;

            // Names match without regard to case, so "tcp" and "TCP" both give Tcp, and an unknown
            // name also falls back to Tcp.
            if (!Enum.TryParse(ConfigurationManager.AppSettings["DefaultTransport"], true, out
                Sg1000.TransportType transportType))
                transportType = Sg1000.TransportType.Tcp;

            string dataFolder = ConfigurationManager.AppSettings["DataFolder"];
            if (string.IsNullOrEmpty(dataFolder))
                dataFolder = @"C:\ProgramData\MMUReporter\Data\";

            // Ensures a trailing backslash, e.g. "D:\Data" becomes "D:\Data\", while "D:\Data\" is
            // left as it is.
            if (!dataFolder.EndsWith(@"\"))
                dataFolder += @"\";

            // DefaultIpAddress has no fallback, so it is null when the key is absent.
            return new Sg1000Settings
            {
                DefaultIpAddress = ConfigurationManager.AppSettings["DefaultIpAddress"],
                DefaultIpPort = portNumber,
                MessageTimeoutSeconds = seconds,
                CommsDebugModeOn = commsDebugMode,
                DefaultTransportType = transportType,
                DataFolder = dataFolder
            };
        }

        /// <summary>
        /// The timeout here is one second, whereas a missing or bad configured value falls back to
        /// two.
        /// </summary>
        public static Sg1000Settings Default()
        {
            return new Sg1000Settings
            {
                DefaultIpPort = 10001,
                DefaultIpAddress = "192.168.1.1",
                CommsDebugModeOn = false,
                MessageTimeoutSeconds = 1,
                DefaultTransportType = Sg1000.TransportType.Tcp,
                DataFolder = @"C:\ProgramData\MMUReporter\Data\"
            };
        }
    }
}
