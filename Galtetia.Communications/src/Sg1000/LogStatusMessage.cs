using System;
using log4net;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    /// <summary>
    /// Represents the log status information object of an SG1000 unit.
    /// Obj: 17.9
    /// GetLogStatus
    /// Int. ID: MMU_getLogStatus
    /// version 0.1
    /// Parameters:
    /// None.
    /// Return:
    /// Struct {
    /// num_summary_logs 2 bytes U10-U11
    /// num_event_logs 2 bytes U12-U13
    /// replay_log_available 1 byte U14
    /// }
    /// 
    ///   Exceptions:
    /// 	None;
    /// </summary>
    public class LogStatusMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(LogStatusMessage));

        private int _numberOfSummaryLogs;
        private int _numberOfEventLogs;
        private bool _replayLogAvailable;

        /// <summary>
        /// The Number of logs packets in Summary logs.
        /// </summary>
        public int NumberOfSummaryLogs { get { return _numberOfSummaryLogs; } set { SetField(ref _numberOfSummaryLogs, value); } }

        /// <summary>
        /// The Number of logs packets in Event logs.
        /// </summary>
        public int NumberOfEventLogs { get { return _numberOfEventLogs; } set { SetField(ref _numberOfEventLogs, value); } }

        /// <summary>
        /// Whether event replay logs are available.
        /// </summary>
        public bool ReplayLogAvailable { get { return _replayLogAvailable; } set { SetField(ref _replayLogAvailable, value); } }

        /// <summary>
        /// Requests the message from the SG1000 unit and populates its values.
        /// </summary>
        /// <returns>True if the request for the message succeeds, otherwise false.</returns>
        public override bool ReadMessage()
        {
            //Read the header from the SG1000.
            base.ReadMessage();
            // The outer catch covers failures while building or running the task; the inner one
            // covers parsing of the response.
            try
            {
                AdrByteArray byteArray = new AdrByteArray();

                // Requests object 17.9 under the MMU node.
                AdrGetObjectTask task = new AdrGetObjectTask(Listener, Sender)
                {
                    Setting = new AdrObjectId<BaseNodes>(BaseNodes.Mmu,  new AdrObjectId<MmuNodes>(MmuNodes.GetLogStatus, byteArray))
                };
                // Retries are handled by ExecuteTaskWithRetries (3 attempts), not by the task.
                task.MessageRetries = 0;
                task.MessageTimeout = MessageTimeoutSeconds;
                task.CancellationTokenSource = CancelToken;

                _logger.Debug("Requesting object 17.9 Log Status");

                if (ExecuteTaskWithRetries(task, 3))
                {
                    try
                    {
                        // Counts are two-byte big-endian values: bytes 0x01, 0x2C give 300. Fewer
                        // than five bytes throws and is caught below.
                        NumberOfSummaryLogs = (byteArray.Data[0] << 8) + byteArray.Data[1];
                        NumberOfEventLogs = (byteArray.Data[2] << 8) + byteArray.Data[3];
                        // Any non-zero byte counts as available.
                        ReplayLogAvailable = (byteArray.Data[4] > 0);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Exception in method: LogStatus.ReadMessage while parsing response - ", ex);
                        return false;
                    }
                }
                else
                {
                    _logger.Debug(string.Format("LogStatus.ReadMessage - Could not read message: TaskStatus = {0}", task.Info.Status));
                    return false;
                }
            }
            catch (Exception ex)
            {
                this._logger.Error("Exception in Method: LogStatus.ReadMessage", ex);
                return false;
            }
        }
    }
}
