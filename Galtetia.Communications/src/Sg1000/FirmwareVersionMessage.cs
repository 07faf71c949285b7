using System;
using System.Linq;
using System.Text;
using log4net;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    /// <summary>
    /// Represents the firmware version object of an SG1000 unit.
    /// Obj: 71.1 
    /// Description: getFirmwareVersion
    /// Int. ID: MMU_getFirmwareVersion
    /// Api version: 0.1
    /// Parameters:
    /// None
    /// Return:
    /// Firmware Version a C string  U10-U25 
    /// Exceptions:
    /// None
    /// 
    /// Firmware Version is ASCII in form:
    /// ( Brand.LargeRed.SmallRed.Release ) – (year_month_day) – (hour:min:sec)
    /// e.g. “B2.2.2.30003-2012_09_06-12:26:40”
    /// </summary>
    public class FirmwareVersionMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof (FirmwareVersionMessage));
        private string _firmwareVersion;
        private DateTime _releaseDate;
        private bool _isProduction;
        private bool _isCompatible;
        private string _versionMessage;
        private string _versionDescription;
        private UnitVoltageType _lineVoltageType;

        /// <summary>
        /// The firmware version as a string.
        /// </summary>
        public string FirmwareVersion { get { return _firmwareVersion; } set { SetField(ref _firmwareVersion, value); } }

        /// <summary>
        /// An message based on the results of the version message.
        /// </summary>
        public string VersionMessage {get { return _versionMessage; } set { SetField(ref _versionMessage, value); } }

        /// <summary>
        /// Description of the version based on the results of the version message.
        /// </summary>
        public string VersionDescription { get { return _versionDescription; } set { SetField(ref _versionDescription, value); } }

        /// <summary>
        /// The line voltage type for this unit extracted from the version string.
        /// </summary>
        public UnitVoltageType LineVoltageType { get { return _lineVoltageType; } set { SetField(ref _lineVoltageType, value); } }

        /// <summary>
        /// The first voltage part of the firmware version.
        /// </summary>
        public int VoltageTop { get; set; }

        /// <summary>
        /// The second voltage part of the firmware version.
        /// </summary>
        public int VoltageBottom { get; set; }

        /// <summary>
        /// The version of the firmware brand.
        /// </summary>
        public int BrandNumber { get; set; }

        /// <summary>
        /// The version of the firmware release.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// The pre-release tag of the firwware if this version is not a production release.
        /// </summary>
        public string PrereleaseTag { get; set; }

        /// <summary>
        /// The release date of this firmware.
        /// </summary>
        public DateTime ReleaseDate { get { return _releaseDate;} set { SetField(ref _releaseDate, value); } }

        /// <summary>
        /// Whether this firmware version is a production release.
        /// </summary>
        public bool IsProduction { get { return _isProduction; } set { SetField(ref _isProduction, value); } }

        /// <summary>
        /// True if the version read in the messages meets the minimum requirement. 
        /// </summary>
        public bool IsCompatible { get { return _isCompatible; } set { SetField(ref _isCompatible, value); } }

        /// <summary>
        /// Determines if the firmware installed is greater than a minimum requirement.
        /// </summary>
        /// <param name="minimumVersion"></param>
        /// <returns></returns>
        public bool DoesFirmwareMeetThisMinimum(int minimumVersion)
        {
            if(Version >= minimumVersion)
            {
                IsCompatible = true;
                return true;
            }
            IsCompatible = false;
            return false;
        }

        /// <summary>
        /// Requests the firmware version information from the unit.
        /// </summary>
        /// <returns></returns>
        public override bool ReadMessage()
        {
            //Read the header from the SG1000.
            base.ReadMessage();

            var byteArray = new AdrByteArray();

            // Reads the unit firmware file object as raw bytes into byteArray.
            var task = new AdrGetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(BaseNodes.File ,  new AdrObjectId<FileNodes>(FileNodes.UnitFirmware, byteArray))
            };
            // Retries are left to ExecuteTaskWithRetries (3 attempts) rather than the task itself.
            task.MessageRetries = 0;
            task.MessageTimeout = MessageTimeoutSeconds;
            task.CancellationTokenSource = CancelToken;

            if (ExecuteTaskWithRetries(task, 3))
            {
                var firmwareVersion = byteArray.Data;
                try
                {
                    // ASCII decoding maps any non-ASCII byte to '?', which then fails the numeric
                    // parse. Exceptions from malformed strings are logged and reported as false.
                    FirmwareVersion = Encoding.ASCII.GetString(firmwareVersion);
                    return ParseData(FirmwareVersion);
                }
                catch (Exception ex)
                {
                    _logger.Error("ReadMessage", ex);
                    return false;
                }
                
            }
            _logger.Warn(string.Format("ReadMessage failed with TaskStatus {0}", task.Info.Status));
            return false;
        }

        /// <summary>
        /// Parses the firmware version info after it is read from the unit.
        /// </summary>
        /// <param name="firmwareVersionInfo"></param>
        /// <returns></returns>
        public bool ParseData(string firmwareVersionInfo)
        {
            bool succeeds = false;

            string[] firmwareParts = firmwareVersionInfo.Split('-');
            string[] versionParts = firmwareParts[0].Split('.');



            int topLine;
            int bottomLine;
            int brandNumber;
            int releaseNumber;
            // Expects at least four dot-separated fields, the first a one-character prefix and the
            // last at least three digits; shorter input throws rather than returning false. For
            // "B2.2.2.30003" this gives top 2, bottom 2, brand 2, release 300.
            if (int.TryParse(versionParts[0].Substring(1), out topLine)
                && int.TryParse(versionParts[1], out bottomLine)
                && int.TryParse(versionParts[2], out brandNumber)
                && int.TryParse(versionParts[3].Substring(0, 3), out releaseNumber))
            {
                VoltageTop = topLine;
                VoltageBottom = bottomLine;
                BrandNumber = brandNumber;
                Version = releaseNumber;
                // Only a 2.2 voltage pair maps to 220 volts; every other pair falls back to 110.
                if (VoltageTop == 2 && VoltageBottom == 2)
                {
                    LineVoltageType = UnitVoltageType.Voltage220;
                }
                else
                {
                    LineVoltageType = UnitVoltageType.Voltage110;
                }


                // Trimming happens after the release digits were taken, so leading whitespace in
                // the last field would already have broken the release parse.
                versionParts[3] = versionParts[3].Trim();
                //Check if Prerelease
                if (versionParts[3].Length > 3)
                {
                    PrereleaseTag = versionParts[3].Substring(3, versionParts[3].Length - 3);
                    IsProduction = false;
                    VersionMessage = "This is not a production release of firmware.";
                }
                else
                {
                    PrereleaseTag = String.Empty;
                    IsProduction = true;
                    VersionMessage = String.Empty;
                }


                succeeds = true;
            }


            //Attempt to parse date and time.
            if (succeeds)
            {
                DateTime date;
                // Underscores become dashes so "2012_09_06" parses as a date; the result depends
                // on the current culture. Fewer than three dash-separated parts throws here.
                succeeds = DateTime.TryParse(firmwareParts[1].Replace('_', '-'), out date);
                if (succeeds)
                {
                    TimeSpan time;
                    succeeds = TimeSpan.TryParse(firmwareParts[2], out time);
                    if(succeeds)
                    {
                        // Release date is set only when both date and time parse; otherwise the
                        // previous value is kept.
                        ReleaseDate = date + time;
                    }
                }
            }



            // Runs even when parsing failed, so the description may reflect values left over from
            // an earlier parse.
            if (IsProduction)
            {
                VersionDescription = String.Format("Release {0} for {1} line volts", Version, (int)LineVoltageType);
            }
            else
            {
                VersionDescription = String.Format("Pre-Release {0} build {1} for {2} line volts", Version, PrereleaseTag, (int)LineVoltageType);
            }
            return succeeds;
        }

        /// <summary>
        /// Provides an overideable method for returning the version number and line voltage as a string.
        /// </summary>
        /// <returns>Version number as a string.</returns>
        public override string ToString()
        {
            return String.Format("Release {0} for {1} line volts", Version, (int)LineVoltageType);
        }
    }
}
