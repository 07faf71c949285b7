/*
 * Fetches the monitor's AC voltage object over ADR and turns the reply into six voltage readings.
 * ReadMessage runs the base read and then sends one get request with no retries. The request uses
 * the inherited listener, sender, timeout and cancel token. On success it decodes the returned
 * bytes into the bindable properties. It records the round-trip time, or a timeout, in the
 * optional communication statistics, and it reports every failure as false rather than throwing.
 */
using System;
using System.Diagnostics;
using log4net;
using Peek.Common;
using Peek.Common.Gui.ViewModel;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    public class AcVoltagesMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AcVoltagesMessage));

        /// <summary>
        /// These values are in volts with one decimal place, as decoded in ReadMessage.
        /// </summary>
        private double _currentAc;
        private double _maxAc;
        private double _minAc;
        private double _faultAc;
        private double _averageAc;
        private double _redEnableAc;

        public double CurrentAc
        {
            get => _currentAc;
            set => SetField(ref _currentAc, value);
        }

        public double MaxAc
        {
            get => _maxAc;
            set => SetField(ref _maxAc, value);
        }

        public double MinAc
        {
            get => _minAc;
            set => SetField(ref _minAc, value);
        }

        public double FaultAc
        {
            get => _faultAc;
            set => SetField(ref _faultAc, value);
        }

        public double AverageAc
        {
            get => _averageAc;
            set => SetField(ref _averageAc, value);
        }

        public double RedEnableAc
        {
            get => _redEnableAc;
            set => SetField(ref _redEnableAc, value);
        }

        

        public override bool ReadMessage()
        {
            try
            {
                base.ReadMessage();
                Console.WriteLine("AC Voltage request start...");
                _logger.Debug("Entering ReadAcVoltages method...");
                // The timer measures only the request, and it is stopped and reported only on
                // success.
                var acTimer = new Stopwatch();
                acTimer.Start();
                var data = new AdrByteArray();
                var getAc = new AdrGetObjectTask(Listener, Sender)
                {
                    Setting = new AdrObjectId<BaseNodes>(BaseNodes.Mmu, new AdrObjectId<MmuNodes>(MmuNodes.ACVoltages, data))
                };
                getAc.MessageTimeout = MessageTimeoutSeconds;
                // With zero retries there is a single attempt, and a failed attempt falls through
                // to the timeout count below.
                getAc.MessageRetries = 0;
                getAc.CancellationTokenSource = CancelToken;
                _logger.Debug( "Requesting object 17.3 AC Voltages ==========================");
                getAc.Execute(1);
                if (getAc.Info.Status == TaskStatus.Success)
                {
                    acTimer.Stop();
                    CommunicationStatistics?.MessageDone(acTimer.ElapsedMilliseconds);
                    // The reply is six big-endian 16-bit words in tenths of a volt; for example,
                    // bytes 0x04, 0xB0 give 1200, so CurrentAc is 120.0. The order on the wire is
                    // current, fault, average, min, max, then red enable. A reply shorter than 12
                    // bytes throws on indexing and is caught below as a parse failure, and any
                    // properties assigned before the throw keep their new values.
                    byte[] dat = data.Data;
                    try
                    {
                        CurrentAc = (((dat[0] << 8) + dat[1]) / 10.0);
                        FaultAc = (((dat[2] << 8) + dat[3]) / 10.0);
                        AverageAc = (((dat[4] << 8) + dat[5]) / 10.0);
                        MinAc = (((dat[6] << 8) + dat[7]) / 10.0);
                        MaxAc = (((dat[8] << 8) + dat[9]) / 10.0);
                        RedEnableAc = (((dat[10] << 8) + dat[11]) / 10.0);
                        Console.WriteLine("AC Voltage request finish...");
                        return true;
                    }
                    catch (Exception e)
                    {
                        _logger.Error("AcVoltagesMessage.ReadMessage. Exception while parsing values.", e);
                        return false;
                    }
                }
                // Any non-success status is counted here as a timeout, not only an actual timeout.
                CommunicationStatistics?.MessageTimeout();
                _logger.Warn($"AcVoltagesMessage.ReadMessage: Request did not return success. Task State: {getAc.Info.Status}");
                return false;
            }
            catch (Exception e)
            {
                _logger.Error("AcVoltagesMessage.ReadMessage exception", e);
                return false;
            }
            
        }
    }
}
