/*
 * Reads the unit information object from an SG1000 and turns its reply into two location strings,
 * a controller type and a channel count. ReadMessage calls the base ReadMessage first, then sends
 * a get-object request addressed through the Mmu and UnitInformation nodes. The reply bytes land
 * in a byte array that the request fills. A failed request or a parse exception is logged and
 * returns false.
 */
using System;
using System.Linq;
using log4net;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    /// <summary>
    /// Represents the MMU information object of an SG1000 unit.
    /// Obj: 17.2
    /// unitInformation
    /// Int. ID: MMU_unitInformation
    /// Api version: 0.1
    /// </summary>
    public class MmuInfoMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(MmuInfoMessage));

        private string _location1;
        private string _location2;
        private ControllerType _mmuType;
        private int _numberOfChannels;

        /// <summary>
        /// Unit location 1 
        /// </summary>
        public string UnitLocation1 { get { return _location1; } set { SetField(ref _location1, value); } }

        /// <summary>
        /// Unit location 2 
        /// </summary>
        public string UnitLocation2 { get { return _location2; } set { SetField(ref _location2, value); } }

        /// <summary>
        /// Type of MMU (Traffic signal controller)
        /// </summary>
        public ControllerType MmuType { get { return _mmuType; } set { SetField(ref _mmuType, value); } }

        /// <summary>
        /// Number of channels that the unit under test uses.
        /// </summary>
        public int NumberOfChannels { get { return _numberOfChannels; } set { SetField(ref _numberOfChannels, value); } }

        /// <summary>
        /// Reads the UnitInformation message.
        /// </summary>
        /// <returns></returns>
        public override bool ReadMessage()
        {
            //Read the header from the SG1000.
            base.ReadMessage();
            
            // Filled by the task; its Data holds the raw reply that is parsed below.
            AdrByteArray byteArray = new AdrByteArray();

            AdrGetObjectTask task = new AdrGetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(BaseNodes.Mmu, new AdrObjectId<MmuNodes>(MmuNodes.UnitInformation, byteArray))
            };
            // The task itself gets no retries; ExecuteTaskWithRetries below is given a count of 3
            // instead.
            task.MessageRetries = 0;
            task.MessageTimeout = MessageTimeoutSeconds;
            task.CancellationTokenSource = CancelToken;

            if (ExecuteTaskWithRetries(task, 3))
            {
                try
                {
                    // Byte layout: location 1 is bytes 0–16 and location 2 is bytes 18–34, each
                    // ASCII and trimmed of whitespace, and the controller type is byte 36. A reply
                    // shorter than 37 bytes makes Data[36] throw, and the catch below returns
                    // false.
                    UnitLocation1 = System.Text.Encoding.ASCII.GetString(byteArray.Data.Take(17).ToArray()).Trim();
                    UnitLocation2 = System.Text.Encoding.ASCII.GetString(byteArray.Data.Skip(18).Take(17).ToArray()).Trim();
                    //sets the MMU type to byte 36
                    MmuType = (ControllerType)byteArray.Data[36];
                    // The channel count comes only from the type. TS1 and TS2Type12 give 12 and
                    // TS2Type16 gives 16. Unknown gives 0, and so does any byte value that matches
                    // no named member.
                    switch (MmuType)
                    {
                        case ControllerType.Unknown:
                            NumberOfChannels = 0;
                            break;
                        case ControllerType.TS1:
                            NumberOfChannels = 12;
                            break;
                        case ControllerType.TS2Type12:
                            NumberOfChannels = 12;
                            break;
                        case ControllerType.TS2Type16:
                            NumberOfChannels = 16;
                            break;
                        default:
                            NumberOfChannels = 0;
                            break;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    this._logger.Error("Method: ReadUnitInformation - " + ex.StackTrace);
                    return false;
                }
            }
            // Reached when ExecuteTaskWithRetries returns false; the task status is logged as a
            // warning.
            _logger.Warn("Method: ReadUnitInformation - " + string.Format("Task State: {0}", task.Info.Status));
            return false;
        }
    }
}
