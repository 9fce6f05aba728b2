// Stand-in for the outside COM comms engine (CTCOMMSSERVERLib interop): the ECMP transport.
// Each registered user has a link (Ethernet, or RTU on a COM port); a transmitted frame is handed
// to the simulated drive at its address on that link, and the engine signals the user's window
// as the real engine does: wParam 16 a reply waits in ReceivedData, 1 a timeout.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CTCOMMSSERVERLib
{
    public interface CTeCMP
    {
        int RegisterUser(enmSIGNAL_METHOD Method, int WindowHandle, int NotifyMessage);
        enmKnReturnCodes SetParameters(T_ECMP_PROTOCOL Protocol, int UserID, int PortNumber, enmKnBaudRates BaudRate);
        enmKnReturnCodes TransmitData(int UserID, string Address, int Length, byte[] Data, int TimeoutMs);
        enmKnReturnCodes ReceivedData(int UserID, byte[] Data, out int Length);
        enmKnReturnCodes DeleteUser(int UserID);
    }

    public class CTeCMPClass : CTeCMP
    {
        private const int WParamFrameReceived = 16;
        private const int WParamTimeout = 1;

        private class User
        {
            public int WindowHandle;
            public int NotifyMessage;
            public SimulatedLink Link;
            public byte[] Reply;
        }

        private static readonly Dictionary<int, User> Users = new Dictionary<int, User>();
        private static int _lastUserId;

        public int RegisterUser(enmSIGNAL_METHOD Method, int WindowHandle, int NotifyMessage)
        {
            lock (Users)
            {
                int id = ++_lastUserId;
                Users[id] = new User { WindowHandle = WindowHandle, NotifyMessage = NotifyMessage, Link = SimulatedLink.Ethernet() };
                return id;
            }
        }

        public enmKnReturnCodes SetParameters(T_ECMP_PROTOCOL Protocol, int UserID, int PortNumber, enmKnBaudRates BaudRate)
        {
            User user = Find(UserID);
            if (user == null)
                return enmKnReturnCodes.enm_KN_RETURN_NOT_REGISTERED;
            user.Link = Protocol == T_ECMP_PROTOCOL.enm_PROTOCOL_ECMP_ETHERNET
                ? SimulatedLink.Ethernet()
                : SimulatedLink.Rtu(PortNumber, BaudRate);
            return enmKnReturnCodes.enm_KN_RETURN_OK;
        }

        public enmKnReturnCodes TransmitData(int UserID, string Address, int Length, byte[] Data, int TimeoutMs)
        {
            User user = Find(UserID);
            if (user == null)
                return enmKnReturnCodes.enm_KN_RETURN_NOT_REGISTERED;
            var frame = new byte[Length];
            Array.Copy(Data, frame, Length);
            var comms = new CTComms();
            int retries = comms.get_NumberOfRetries(UserID);
            int interRetryPeriod = comms.get_InterRetryPeriod(UserID);
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The first attempt and each retry wait the timeout for a reply.
                for (int attempt = 0; attempt <= retries; attempt++)
                {
                    if (attempt > 0)
                        Thread.Sleep(interRetryPeriod);
                    byte[] reply = SimulatedNetwork.Deliver(user.Link, Address, frame);
                    if (reply != null)
                    {
                        lock (user)
                            user.Reply = reply;
                        WindowMessage.Post(user.WindowHandle, user.NotifyMessage, WParamFrameReceived);
                        return;
                    }
                    Thread.Sleep(TimeoutMs);
                }
                WindowMessage.Post(user.WindowHandle, user.NotifyMessage, WParamTimeout);
            });
            return enmKnReturnCodes.enm_KN_RETURN_OK;
        }

        public enmKnReturnCodes ReceivedData(int UserID, byte[] Data, out int Length)
        {
            Length = 0;
            User user = Find(UserID);
            if (user == null)
                return enmKnReturnCodes.enm_KN_RETURN_NOT_REGISTERED;
            lock (user)
            {
                if (user.Reply == null)
                    return enmKnReturnCodes.enm_KN_RETURN_FAILED;
                Length = Math.Min(user.Reply.Length, Data.Length);
                Array.Copy(user.Reply, Data, Length);
                user.Reply = null;
            }
            return enmKnReturnCodes.enm_KN_RETURN_OK;
        }

        public enmKnReturnCodes DeleteUser(int UserID)
        {
            lock (Users)
                return Users.Remove(UserID) ? enmKnReturnCodes.enm_KN_RETURN_OK : enmKnReturnCodes.enm_KN_RETURN_NOT_REGISTERED;
        }

        private static User Find(int userId)
        {
            lock (Users)
            {
                User user;
                return Users.TryGetValue(userId, out user) ? user : null;
            }
        }
    }
}
