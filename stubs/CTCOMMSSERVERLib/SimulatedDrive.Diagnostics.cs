// Stand-in for a drive at the far end of the outside COM comms engine: the simulated drive's
// diagnostics (message 0x7E) and its user program (status 0x61, control 0x60). The program's run
// state changes with each control request, and both program status and the runtime-status
// diagnostic report it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CTCOMMSSERVERLib
{
    /// <summary>A task the drive monitors: its free resource now and the least it has had since the last reset.</summary>
    public sealed class SimulatedTask
    {
        public int TaskId { get; set; }
        public int Free { get; set; }
        public int FreeWorstCase { get; set; }
    }

    public partial class SimulatedDrive
    {
        /// <summary>Program states: 0 stopped, 1 running, 2 exception (stopped by an error).</summary>
        public const int ProgramStopped = 0, ProgramRunning = 1, ProgramException = 2;

        public int ProgramState { get; set; }
        /// <summary>The runtime error of the last exception, and the task it happened in.</summary>
        public int RuntimeErrorId { get; set; }
        public int TaskErrorId { get; set; }

        /// <summary>Device status flags: 1 fault, 2 alarm, 4 run.</summary>
        public int DeviceStatus { get; set; }
        public List<SimulatedTask> MonitoredTasks { get; } = new List<SimulatedTask>();
        /// <summary>Other diagnostic attributes by id, as raw counter bytes; a reset zeroes them.</summary>
        public Dictionary<int, byte[]> DiagnosticData { get; } = new Dictionary<int, byte[]>();

        private const int DiagnosticRead = 0, DiagnosticReadReset = 1, DiagnosticReset = 2;
        private const int DeviceStatusAttribute = 0, MonitoredTasksAttribute = 128, RuntimeStatusAttribute = 129;
        private const int ControlStop = 0, ControlStart = 1, ControlReset = 2;

        // Diagnostic: [mode][n][attr x n] -> [mode][n'] n' x [attr][len][data] for the attributes the drive has;
        // read-and-reset answers the values before the reset; reset alone answers none.
        private void DiagnosticMessage(Request request, Reply reply)
        {
            int mode = request.U8(), count = request.U8();
            if (mode != DiagnosticRead && mode != DiagnosticReadReset && mode != DiagnosticReset)
                throw new InvalidRequestException(ErrorInvalidRequest);
            List<int> asked = Enumerable.Range(0, count).Select(i => request.U8()).ToList();
            var items = new Reply();
            int n = 0;
            foreach (int attribute in asked)
            {
                byte[] data = DiagnosticValue(attribute);
                if (data == null)
                    continue;
                if (mode != DiagnosticReset)
                {
                    items.U8(attribute).U8(data.Length).Bytes(data);
                    n++;
                }
                if (mode != DiagnosticRead)
                    ResetDiagnostic(attribute);
            }
            reply.U8(mode).U8(n).Bytes(items.ToArray());
        }

        private byte[] DiagnosticValue(int attribute)
        {
            byte[] raw;
            switch (attribute)
            {
                case DeviceStatusAttribute:
                    return new[] { (byte)DeviceStatus };
                case MonitoredTasksAttribute:
                    return MonitoredTasks.SelectMany(t => new[] { (byte)t.TaskId, (byte)t.Free, (byte)t.FreeWorstCase }).ToArray();
                case RuntimeStatusAttribute:
                    return RuntimeStatusBytes();
                default:
                    return DiagnosticData.TryGetValue(attribute, out raw) ? raw : null;
            }
        }

        /// <summary>A reset starts the worst cases again from now and zeroes counters; status attributes stay.</summary>
        private void ResetDiagnostic(int attribute)
        {
            if (attribute == MonitoredTasksAttribute)
                MonitoredTasks.ForEach(t => t.FreeWorstCase = t.Free);
            else if (DiagnosticData.ContainsKey(attribute))
                DiagnosticData[attribute] = new byte[DiagnosticData[attribute].Length];
        }

        /// <summary>[runtimeErrorId u16][taskErrorId u8][programStatus u8].</summary>
        private byte[] RuntimeStatusBytes()
        {
            return new Reply().U16(RuntimeErrorId).U8(TaskErrorId).U8(ProgramState).ToArray();
        }

        // ProgramStatus: empty -> [runtimeErrorId u16][taskErrorId u8][programStatus u8].
        private void ProgramStatusMessage(Request request, Reply reply)
        {
            reply.Bytes(RuntimeStatusBytes());
        }

        // ProgramControl: [control] -> [control][status] (0 ok, -1 error). Start runs a stopped program
        // and is refused after an exception until a reset; stop halts a running one; reset stops the
        // program and clears its error.
        private void ProgramControlMessage(Request request, Reply reply)
        {
            int control = request.U8();
            bool ok = true;
            if (control == ControlStart && ProgramState != ProgramException)
                ProgramState = ProgramRunning;
            else if (control == ControlStop)
            {
                if (ProgramState == ProgramRunning)
                    ProgramState = ProgramStopped;
            }
            else if (control == ControlReset)
            {
                ProgramState = ProgramStopped;
                RuntimeErrorId = TaskErrorId = 0;
            }
            else
                ok = false;
            reply.U8(control).S8(ok ? 0 : -1);
        }
    }
}
