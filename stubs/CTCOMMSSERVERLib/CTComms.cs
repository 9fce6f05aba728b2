// Stand-in for the outside COM comms engine (CTCOMMSSERVERLib interop): the engine's settings.
namespace CTCOMMSSERVERLib
{
    public struct KNM_PARAMETERS
    {
        public enmKnProtocols Protocol;
    }

    public class CTComms
    {
        /// <summary>The engine's parameters, shared by every client as the one engine's are.</summary>
        private static KNM_PARAMETERS _parameters = new KNM_PARAMETERS { Protocol = enmKnProtocols.KNPROT_RTU };

        /// <summary>Retries after a first attempt times out; the engine's default.</summary>
        public static int DefaultNumberOfRetries = 0;

        /// <summary>Milliseconds between retries; the engine's default.</summary>
        public static int DefaultInterRetryPeriod = 0;

        public int get_NumberOfRetries(int UserID)
        {
            return DefaultNumberOfRetries;
        }

        public int get_InterRetryPeriod(int UserID)
        {
            return DefaultInterRetryPeriod;
        }

        public enmKnReturnCodes GetParameters(ref KNM_PARAMETERS Parameters)
        {
            lock (typeof(CTComms))
                Parameters = _parameters;
            return enmKnReturnCodes.KN_SUCCESS;
        }

        public enmKnReturnCodes SetParameters(ref KNM_PARAMETERS Parameters)
        {
            lock (typeof(CTComms))
                _parameters = Parameters;
            return enmKnReturnCodes.KN_SUCCESS;
        }
    }

    public class CTCommsClass : CTComms
    {
    }
}
