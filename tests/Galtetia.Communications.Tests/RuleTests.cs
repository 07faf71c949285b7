/*
 * Checks rules that hold without a unit attached: parsing firmware version strings, channel
 * configuration symbols and their change notifications, communication statistics, summary log
 * records, program card compatibility bits, and settings defaults. Each test builds its object
 * from literal input and asserts only on the results, so no transport or device is involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galtetia.Communications;
using Galtetia.Communications.Model;
using Galtetia.Communications.Sg1000;
using Xunit;

namespace Galtetia.Communications.Tests
{
    /// <summary>
    /// The rules the jobs rest on that need no unit.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void FirmwareProductionVersionParsesReleaseVoltageAndDate()
        {
            var firmware = new FirmwareVersionMessage();

            // The asserts here and in the next test tie the digit after B to line voltage (1 gives
            // 110, 2 gives 220), the zero-padded fourth dotted field to the version number, and
            // the dashed tail to the release date.
            Assert.True(firmware.ParseData("B1.1.0.012-2024_05_14-10:22:31"));
            Assert.Equal(12, firmware.Version);
            Assert.True(firmware.IsProduction);
            Assert.Equal(UnitVoltageType.Voltage110, firmware.LineVoltageType);
            Assert.Equal(new DateTime(2024, 5, 14, 10, 22, 31), firmware.ReleaseDate);
            // Version 12 passes a minimum of 11 and fails 13; the case where the minimum equals
            // the version is not checked.
            Assert.True(firmware.DoesFirmwareMeetThisMinimum(11));
            Assert.False(firmware.DoesFirmwareMeetThisMinimum(13));
        }

        [Fact]
        public void FirmwarePreReleaseOn220VoltsKeepsItsTag()
        {
            var firmware = new FirmwareVersionMessage();

            // A suffix after the numeric version, here rc1, makes the build pre-release and
            // becomes its tag.
            Assert.True(firmware.ParseData("B2.2.2.300rc1-2012_09_06-12:26:40"));
            Assert.Equal(300, firmware.Version);
            Assert.False(firmware.IsProduction);
            Assert.Equal("rc1", firmware.PrereleaseTag);
            Assert.Equal(UnitVoltageType.Voltage220, firmware.LineVoltageType);
            Assert.Equal("Pre-Release 300 build rc1 for 220 line volts", firmware.VersionDescription);
        }

        /// <summary>
        /// One input has a non-digit where the voltage digit goes, the other a non-numeric day, so
        /// a bad field anywhere makes the parse fail.
        /// </summary>
        [Theory]
        [InlineData("Bx.1.0.012-2024_05_14-10:22:31")]
        [InlineData("B1.1.0.012-2024_05_xx-10:22:31")]
        public void FirmwareMalformedStringIsRejected(string version)
        {
            Assert.False(new FirmwareVersionMessage().ParseData(version));
        }

        [Fact]
        public void ChannelSymbolsFollowTheRedMonitoringRule()
        {
            // With global red monitoring on and nothing else set, both flags print as uppercase N.
            var channel = new ChannelConfiguration { GlobalRedEnable = true };
            Assert.Equal('N', channel.GreenToGreenInhibitSymbol);
            Assert.Equal('N', channel.RedFailedGyrSymbol);

            channel.GreenToGreenInhibit = true;
            channel.RedFailedGyr = true;
            Assert.Equal('Y', channel.GreenToGreenInhibitSymbol);
            Assert.Equal('Y', channel.RedFailedGyrSymbol);

            var changed = new List<string>();
            channel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Once RedDisable is set, the change is reported under the symbol's name, and the
            // other asserted symbols turn lowercase while keeping their Y or N meaning.
            channel.RedDisable = true;
            Assert.Contains(nameof(ChannelConfiguration.RedDisableSymbol), changed);
            Assert.Equal('Y', channel.RedDisableSymbol);
            Assert.Equal('y', channel.GreenToGreenInhibitSymbol);
            Assert.Equal('y', channel.RedFailedGyrSymbol);
            Assert.Equal('n', channel.MinYellowDisableSymbol);

            // RedDisable is still set here, so a cleared flag prints as lowercase n even with
            // GlobalRedEnable off.
            channel.GlobalRedEnable = false;
            channel.GreenToGreenInhibit = false;
            Assert.Equal('n', channel.GreenToGreenInhibitSymbol);
            // Settings that are not plain yes or no use their own letters, such as W, the dash and
            // L.
            Assert.Equal('W', new ChannelConfiguration { GreenAsWalk = true }.GreenAsWalkSymbol);
            Assert.Equal('-', new ChannelConfiguration { YellowTrapEnable = YellowTrapEnableState.NotApplicable }.YellowTrapEnableSymbol);
            Assert.Equal('L', new ChannelConfiguration { PedRedGreenMonitor = PedMonitor.CheckForLoad }.PedRedGreenMonitorSymbol);
        }

        [Fact]
        public void CommStatsCountFailuresAndAverageTheRecentWindow()
        {
            // MaxTimings of 2 keeps only the last two latencies for the average, which gives (20 +
            // 60) / 2 = 40, while min and max still cover all three responses. One timeout out of
            // four messages gives 25 percent.
            var stats = new CommStats { MaxTimings = 2 };

            stats.MessageDone(10);
            stats.MessageDone(20);
            stats.MessageDone(60);
            stats.MessageTimeout();

            Assert.Equal(3, stats.Responses);
            Assert.Equal(1, stats.Timeouts);
            Assert.Equal(25.0, stats.PercentFailed);
            Assert.Equal(40.0, stats.LatencyAverage);
            Assert.Equal(10, stats.LatencyMin);
            Assert.Equal(60, stats.LatencyMax);
            Assert.Equal(60, stats.LatencyCurrent);
        }

        [Fact]
        public void SummaryLogEntryParsesARecordAndRejectsShortOrEmptyOnes()
        {
            // The record is read from offset 1. The asserts map 3 and 15 to month and day, 0x07
            // 0xE8 read big-endian to 2024, the next three bytes to the time, 0x01 0x02 to index
            // 0x0102, and the next byte to the flash bank.
            var data = new byte[] { 0xFF, 6, 3, 15, 0x07, 0xE8, 13, 45, 30, 0x01, 0x02, 1, 0, 0 };
            var entry = new SummaryLogEntry();

            Assert.True(entry.ParseData(data, 1));
            Assert.Equal(MmuEventType.Conflict, entry.EventType);
            Assert.Equal(new DateTime(2024, 3, 15, 13, 45, 30), entry.Timestamp);
            Assert.Equal(0x0102, entry.EventLogIndex);
            Assert.Equal(1, entry.FlashBankNumber);
            Assert.True(entry.HasEventLog);

            // From offset 4 only 10 bytes remain, which is too short for a record. The 11-byte
            // zeroed array is rejected as well.
            Assert.False(new SummaryLogEntry().ParseData(data, 4));
            Assert.False(new SummaryLogEntry().ParseData(new byte[11], 0));
        }

        [Fact]
        public void ProgramCardChannelsListEachLaterChannelOnce()
        {
            // Channel 1 compatible with 2 and 12 (bits 14 and 4), channel 2 with 3 (bit 13).
            var data = new byte[7 + 12 * 8];
            // Each channel takes 8 bytes from offset 7, and the first two bytes are read
            // big-endian with channel n at bit 16 - n. 0x4010 sets bits 14 and 4, and data[15]
            // begins channel 2's record.
            data[7] = 0x40;
            data[8] = 0x10;
            data[15] = 0x20;
            var card = new ProgramCardMessage { CardType = ProgramCardType.TS1 };

            var channels = card.ParseProgramCardChannels(1, 12, data, 7);

            Assert.Equal(12, channels.Count);
            // Channel 1 lists only channels 2 to 12, which is 11 entries, and channel 12 lists
            // none, so each pair appears once.
            Assert.Equal(11, channels[0].CompatibleChannels.Count);
            Assert.Equal(new[] { 2, 12 }, channels[0].CompatibleChannels.Where(c => c.IsCompatible).Select(c => c.ChannelNumber));
            Assert.Equal(new[] { 3 }, channels[1].CompatibleChannels.Where(c => c.IsCompatible).Select(c => c.ChannelNumber));
            Assert.Empty(channels[11].CompatibleChannels);
        }

        [Fact]
        public void ProgramCardTs2SecondPageAndRemovedCard()
        {
            var data = new byte[7 + 4 * 8];
            data[7] = 0x00;
            // The bit rule is the same on the second page: 16 - 15 = 1 and 16 - 16 = 0.
            data[8] = 0x03;  // channel 13 compatible with 15 and 16 (bits 1 and 0)
            var card = new ProgramCardMessage { CardType = ProgramCardType.TS2 };

            var page2 = card.ParseProgramCardChannels(13, 4, data, 7);
            Assert.Equal(new[] { 13, 14, 15, 16 }, page2.Select(c => c.ChannelNumber));
            Assert.Equal(new[] { 15, 16 }, page2[0].CompatibleChannels.Where(c => c.IsCompatible).Select(c => c.ChannelNumber));

            // With the card removed, the same bits yield no compatible pairs.
            card.CardType = ProgramCardType.CardRemoved;
            var removed = card.ParseProgramCardChannels(13, 4, data, 7);
            Assert.DoesNotContain(removed.SelectMany(c => c.CompatibleChannels), c => c.IsCompatible);
        }

        [Fact]
        public void SettingsFallBackWhenTheConfigurationIsSilent()
        {
            // With no settings in the application configuration, every value comes from the
            // built-in fallbacks.
            var settings = Sg1000Settings.FromApplicationConfiguration();

            Assert.Null(settings.DefaultIpAddress);
            Assert.Equal(10001, settings.DefaultIpPort);
            Assert.Equal(2, settings.MessageTimeoutSeconds);
            Assert.False(settings.CommsDebugModeOn);
            Assert.Equal(TransportType.Tcp, settings.DefaultTransportType);
            Assert.Equal(@"C:\ProgramData\MMUReporter\Data\", settings.DataFolder);
        }
    }
}
