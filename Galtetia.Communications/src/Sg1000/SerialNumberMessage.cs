/*
 * Reads and writes a unit's serial number as an ADR object holding ASCII bytes. ReadMessage
 * fetches the object and decodes it into SerialNumber. SendSerialNumber runs only when
 * SerialNumber is exactly 10 characters: it encodes the string, writes the object, then reloads
 * SerialNumber from the same byte array. Both calls use base.ReadMessage for setup, pass a count
 * of 3 to ExecuteTaskWithRetries, and log and return false on failure.
 */
namespace Galtetia.Communications.Sg1000
{
    using log4net;
    using Peek.Devices.DataCollection.ADR;
    using SG1000ReporterDesktopApplication.Enums;
    using System;
    using System.Text;

    public class SerialNumberMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SerialNumberMessage));

        private string _serialNumber;

        public string SerialNumber
        {
            get => _serialNumber;
            set => SetField(ref _serialNumber, value);
        }

        public override bool ReadMessage()
        {
            base.ReadMessage();
            var serialNumber = new AdrByteArray();

            var getSerialNumber = new AdrGetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(
                    BaseNodes.SerialNumber, new AdrObjectId<SerialNumberNodes>(
                        SerialNumberNodes.SerialNumber, serialNumber))
            };

            getSerialNumber.MessageTimeout = MessageTimeoutSeconds;
            getSerialNumber.MessageRetries = 0;
            getSerialNumber.CancellationTokenSource = CancelToken;
            if (ExecuteTaskWithRetries(getSerialNumber, 3))
            {
                var responseData = serialNumber.Data;
                try
                {
                    // The object's bytes are decoded as ASCII; if decoding throws, SerialNumber
                    // keeps its old value.
                    SerialNumber = Encoding.ASCII.GetString(responseData);
                    return true;
                }
                catch (Exception e)
                {
                    _logger.Error("Exception in Method: ReadSerialNumber - ", e);
                    return false;
                }
            }
            else
            {
                _logger.Warn($"Method: ReadSerialNumber failed - Task State: {getSerialNumber.Info.Status}");
                return false;
            }
        }

        /// <summary>
        /// True only for exactly 10 characters; a null SerialNumber also gives false, since the
        /// null-conditional length is null.
        /// </summary>
        public bool CanSendSerialNumber()
        {
            if(SerialNumber?.Length != 10)
            {
                return false;
            }

            return true;
        }

        public bool SendSerialNumber()
        {
            // Same check as CanSendSerialNumber, made before any message is set up.
            if(SerialNumber?.Length != 10)
            {
                return false;
            }

            base.ReadMessage();
            var serialNumber = new AdrByteArray();
            serialNumber.Data = Encoding.ASCII.GetBytes(SerialNumber);

            var setSerialNumber = new AdrSetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(
                    BaseNodes.SerialNumber, new AdrObjectId<SerialNumberNodes>(
                        SerialNumberNodes.SerialNumber, serialNumber))
            };

            setSerialNumber.MessageTimeout = MessageTimeoutSeconds;
            setSerialNumber.MessageRetries = 0;
            setSerialNumber.CancellationTokenSource = CancelToken;
            if (ExecuteTaskWithRetries(setSerialNumber, 3))
            {
                // Reads back the byte array sent with the task, so SerialNumber reflects whatever
                // it holds after the set.
                var responseData = serialNumber.Data;
                try
                {
                    SerialNumber = Encoding.ASCII.GetString(responseData);
                    return true;
                }
                catch (Exception e)
                {
                    _logger.Error("Exception in Method: ReadSerialNumber - ", e);
                    return false;
                }
            }
            else
            {
                _logger.Warn($"Method: SendSerialNumber failed - Task State: {setSerialNumber.Info.Status}");
                return false;
            }
        }
    }
}
