// Stand-in for the outside COM comms engine (CTCOMMSSERVERLib interop): the enums the library names.
namespace CTCOMMSSERVERLib
{
    public enum enmSIGNAL_METHOD
    {
        enm_SM_NONE = 0,
        enm_SM_WINDOW = 1,
    }

    /// <summary>Baud rates; the values are those of the library's BaudRate.T_BAUD_RATE.</summary>
    public enum enmKnBaudRates
    {
        enm_BR_RESERVED = 0,
        enm_BR_115200 = 5,
        enm_BR_57600 = 6,
        enm_BR_38400 = 7,
        enm_BR_19200 = 8,
    }

    public enum T_ECMP_PROTOCOL
    {
        enm_PROTOCOL_ECMP_ETHERNET = 0,
        enm_PROTOCOL_ECMP_RTU = 1,
    }

    public enum enmKnReturnCodes
    {
        enm_KN_RETURN_OK = 0,
        KN_SUCCESS = 0,
        enm_KN_RETURN_FAILED = -1,
        enm_KN_RETURN_NOT_REGISTERED = -2,
        enm_KN_RETURN_INVALID_ADDRESS = -3,
    }

    public enum enmKnProtocols
    {
        KNPROT_RTU = 0,
        KNPROT_ETHERNET_V4 = 1,
    }

    public enum enmExplorerOptions
    {
        ETHERNET_NONE = 0,
        ETHERNET_DISABLE_REPEAT_PING = 1,
    }

    public enum enmExplorerStatus
    {
        CT_EXPL_OK = 0,
        CT_EXPL_ARGS_INVALID = 1,
        CT_EXPL_PROT_INVALID = 2,
        CT_EXPL_BUSY = 3,
    }

    /// <summary>Node types; an option module's type is its module id.</summary>
    public enum enmNodeTypes
    {
        KN_NODETYPE_UNKNOWN = -1,
        KN_NODETYPE_DISCONNECTED = -2,
        KN_NODETYPE_OFFLINE = 0,
        KN_NODETYPE_INVERTER = 1,
        KN_NODETYPE_AFE = 2,
        KN_NODETYPE_DSE2000BRAKE = 3,
    }

    public enum T_NODE_TYPE
    {
        T_NODE_UNKNOWN = -1,
        T_NODE_DISCONNECTED = -2,
    }
}
