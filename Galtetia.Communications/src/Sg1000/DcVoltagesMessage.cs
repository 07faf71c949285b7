/*
 * Reads two DC voltage values from a device over ADR and stores them in the Cvm1 and Cvm2
 * properties. ReadMessage runs the base read, issues a get-object request for the DC voltages node
 * under the MMU node, and decodes the reply bytes once the task is done. It reports elapsed time
 * or a timeout to CommunicationStatistics when that is set, and it returns false instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Peek.Common;
using Galtetia.Communications.Sg1000;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    public class DcVoltagesMessage : Sg1000MessageBase
    {
        public DcVoltagesMessage()
        {
        }

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(DcVoltagesMessage));

        private double _cvm1;
        public double Cvm1
        {
            get => _cvm1;
            set => SetField(ref _cvm1, value);
        }
        private double _cvm2;
        public double Cvm2
        {
            get => _cvm2;
            set => SetField(ref _cvm2, value);
        }

        public override bool ReadMessage()
        {
            base.ReadMessage();
            try
            {
                Console.WriteLine("DC Voltage request start...");
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                // The request fills this buffer, which is nested in the object id below, so its
                // Data is read after the task finishes.
                var adrData = new AdrByteArray();
                var getDc = new AdrGetObjectTask(Listener, Sender)
                {
                    Setting = new AdrObjectId<BaseNodes>(BaseNodes.Mmu, new AdrObjectId<MmuNodes>(MmuNodes.DCVoltages, adrData))
                };
                // With zero retries the request gets a single attempt within
                // MessageTimeoutSeconds.
                getDc.MessageRetries = 0;
                getDc.MessageTimeout = MessageTimeoutSeconds;
                getDc.CancellationTokenSource = CancelToken;

                _logger.Debug("Requesting object 17.4 DC Voltages");
                getDc.Execute(1);
                // Any status other than Done is counted as a timeout, not only a real one.
                if (getDc.Info.Status == TaskStatus.Done)
                {
                    stopwatch.Stop();
                    CommunicationStatistics?.MessageDone(stopwatch.ElapsedMilliseconds);
                    byte[] resultData = adrData.Data;
                    try
                    {
                        // A reply shorter than four bytes gives short arrays, so the indexing
                        // below throws and the inner catch returns false.
                        byte[] cvm1Bytes = resultData.Take(2).ToArray();
                        byte[] cvm2Bytes = resultData.Skip(2).Take(2).ToArray();

                        // The first byte is the whole volts and the second is hundredths; for
                        // example, bytes 12 and 34 give 12.34.
                        Cvm1 = cvm1Bytes[0] + (cvm1Bytes[1] / 100.0f);
                        Cvm2 = cvm2Bytes[0] + (cvm2Bytes[1] / 100.0f);

                        Console.WriteLine("DC Voltage request finish...");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Exception in method: ReadDCVoltages while parsing response - ", ex);
                        return false;
                    }
                }
                else
                {
                    CommunicationStatistics?.MessageTimeout();
                    _logger.Debug($"Method: ReadDCVoltages - Could not read message: TaskStatus = {getDc.Info.Status}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in Method: ReadDCVoltages", ex);
                return false;
            }
        }
    }
}
