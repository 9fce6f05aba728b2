using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Reads, reads and resets, or resets a set of diagnostic attributes on a device.
    /// </summary>
    public class ECMPDiagnosticRequest : ECMPUserRequest
    {
        public T_DIAGNOSTIC_MODE Mode { get; set; }

        public Collection<T_DIAGNOSTIC_ATTRIBUTE> Attributes { get; set; }

        /// <summary>
        /// A request built without arguments reads; attributes are added by the caller.
        /// </summary>
        public ECMPDiagnosticRequest()
        {
            Mode = T_DIAGNOSTIC_MODE.READ;
            Attributes = new Collection<T_DIAGNOSTIC_ATTRIBUTE>();
        }

        public ECMPDiagnosticRequest(T_DIAGNOSTIC_MODE mode, params T_DIAGNOSTIC_ATTRIBUTE[] attributes)
        {
            Mode = mode;
            Attributes = new Collection<T_DIAGNOSTIC_ATTRIBUTE>(new List<T_DIAGNOSTIC_ATTRIBUTE>(attributes));
        }

        /// <summary>
        /// Layout: mode byte, count byte, then one byte per attribute id.
        /// </summary>
        internal byte[] ToBytes()
        {
            byte[] bytes = new byte[2 + Attributes.Count];
            bytes[0] = (byte)Mode;
            bytes[1] = (byte)Attributes.Count;
            for (int index = 0; index < Attributes.Count; index++)
            {
                bytes[index + 2] = (byte)Attributes[index];
            }
            return bytes;
        }
    }

    /// <summary>
    /// Decoded diagnostic reply. AttributeData holds the raw bytes of every attribute returned;
    /// device status, monitored tasks and runtime status are also decoded.
    /// </summary>
    public class ECMPDiagnosticResponse : ECMPUserResponse
    {
        public ECMPDiagnosticRequest Request { get; internal set; }
        public T_DIAGNOSTIC_MODE Mode { get; internal set; }
        public Dictionary<T_DIAGNOSTIC_ATTRIBUTE, byte[]> AttributeData { get; private set; }
        public T_DEVICE_STATUS? DeviceStatus { get; internal set; }
        public Collection<MonitoredTask> MonitoredTasks { get; private set; }
        public RuntimeStatus RuntimeStatus { get; internal set; }

        public ECMPDiagnosticResponse(ECMPDiagnosticRequest TheRequest)
        {
            Request = TheRequest;
            AttributeData = new Dictionary<T_DIAGNOSTIC_ATTRIBUTE, byte[]>();
            MonitoredTasks = new Collection<MonitoredTask>();
        }

        /// <summary>
        /// Layout: mode byte, count byte, then for each attribute its id, a length byte and that
        /// many data bytes. A decoded attribute with the wrong length keeps only its raw bytes.
        /// </summary>
        internal static ECMPDiagnosticResponse CreateFrom(byte[] Frame, ref int From)
        {
            ECMPDiagnosticResponse TheResponse = new ECMPDiagnosticResponse(null);

            TheResponse.Mode = (T_DIAGNOSTIC_MODE)Frame[From];
            From++;
            int NumberOfAttributes = Frame[From];
            From++;

            for (int i = 0; i < NumberOfAttributes; i++)
            {
                T_DIAGNOSTIC_ATTRIBUTE Attribute = (T_DIAGNOSTIC_ATTRIBUTE)Frame[From];
                From++;
                int DataLength = Frame[From];
                From++;
                byte[] Data = new byte[DataLength];
                Array.Copy(Frame, From, Data, 0, DataLength);
                From += DataLength;

                TheResponse.AttributeData[Attribute] = Data;

                switch (Attribute)
                {
                    case T_DIAGNOSTIC_ATTRIBUTE.DEVICE_STATUS:
                        if (DataLength == 1)
                        {
                            TheResponse.DeviceStatus = (T_DEVICE_STATUS)Data[0];
                        }
                        break;

                    case T_DIAGNOSTIC_ATTRIBUTE.MONITORED_TASKS:
                        // Three bytes per task record.
                        if (DataLength % 3 == 0)
                        {
                            for (int Offset = 0; Offset < DataLength; Offset += 3)
                            {
                                byte[] Record = new byte[3];
                                Array.Copy(Data, Offset, Record, 0, 3);
                                TheResponse.MonitoredTasks.Add(MonitoredTask.Parse(Record));
                            }
                        }
                        break;

                    case T_DIAGNOSTIC_ATTRIBUTE.RUNTIME_STATUS:
                        if (DataLength == 4)
                        {
                            TheResponse.RuntimeStatus = RuntimeStatus.Parse(Data);
                        }
                        break;

                    default:
                        break;
                }
            }

            return TheResponse;
        }
    }
}
