    /*
     * Decodes a four-byte runtime status reply into a 16-bit error id, a task error byte and a
     * program status.
     */
    using System;

    namespace FenveZa.CommsServer
    {

        public class RuntimeStatus
        {
            public UInt16 RuntimeErrorId { get; private set; }

            public Byte TaskErrorId { get; private set; }

            public ProgramStatus ProgramStatus { get; private set; }

            public RuntimeStatus(UInt16 runtimeErrorId, Byte taskErrorId, ProgramStatus status)
            {
                this.RuntimeErrorId = runtimeErrorId;
                this.TaskErrorId = taskErrorId;
                this.ProgramStatus = status;
            }

            public static RuntimeStatus Parse(Byte[] rawData)
            {
                // Any length other than 4 throws, so a longer buffer must be sliced before this
                // call.
                if (rawData.Length != 4)
                {
                    throw new InvalidOperationException("Incorrect data passed into RuntimeStatus - Parse");
                }
                // Bytes 0 and 1 are read as a UInt16 and passed through SwapByteOrder; byte 2 is
                // the task error and byte 3 is cast to ProgramStatus with no check that it is a
                // defined value.
                UInt16 err = ByteManipulators.SwapByteOrder(BitConverter.ToUInt16(rawData, 0));
                Byte task = rawData[2];
                ProgramStatus sts = (ProgramStatus)rawData[3];

                return new RuntimeStatus(err, task, sts);
            }
        }
    }
