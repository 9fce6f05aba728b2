// Stand-in for a drive at the far end of the outside COM comms engine: a simulated drive.
namespace CTCOMMSSERVERLib
{
    public class SimulatedDrive
    {
        /// <summary>Answers one ECMP frame (header and payload, no Ethernet tag); null for no answer.</summary>
        internal byte[] Answer(byte[] frame)
        {
            return null;
        }
    }
}
