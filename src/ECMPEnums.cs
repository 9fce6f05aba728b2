/*
 * Numeric codes for ECMP requests and replies: addressing schemes, data types, units, status and
 * failure codes, attribute selectors and modes. The explicit values are the numbers exchanged with
 * devices, so renumbering a member changes what is sent or how a reply is read. Several status
 * enums share one pattern: zero is success, positive values are qualified success and negative
 * values are failures, so a sign test can replace listing members. C# allows casting any number to
 * an enum, so a received value may match no member name.
 */
namespace FenveZa.CommsServer
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// The values skip 2, 5 and 6, so these codes cannot serve as a contiguous index, and casting
    /// one of the gaps gives an unnamed value.
    /// </summary>
    public enum T_PARAMETER_ADDRESSING_SCHEME
    {
        STANDARD = 0,
        SLOT_SPECIFIC = 1,
        VARIABLE = 3,
        NULL = 4,
        PARAMETER_BLOCK = 7,
        PARAMETER_BLOCK_ELEMENT = 8
    }

    /// <summary>
    /// These are bit flags meant to be combined: StartOfFrame | EndOfFrame is 3, and Error is the
    /// single bit 128, so test bits with a mask rather than by equality.
    /// </summary>
    [Flags]
    internal enum TunnelledMessageControlBits
    {
        Empty = 0,
        StartOfFrame = 1,
        EndOfFrame = 2,
        CheckOutput = 4,
        Error = 128
    }

    /// <summary>
    /// The members fall in three bands: boolean and integer types at 0 to 8, floating types at 20
    /// and 21, and string types at 30 and 31. A comparison such as value &lt;= UINT64_TYPE picks
    /// out exactly the boolean and integer codes.
    /// </summary>
    public enum T_PARAMETER_ACCESS_DATA
    {
        BOOLEAN_TYPE = 0,
        INT8_TYPE = 1,
        UINT8_TYPE = 2,
        INT16_TYPE = 3,
        UINT16_TYPE = 4,
        INT32_TYPE = 5,
        UINT32_TYPE = 6,
        INT64_TYPE = 7,
        UINT64_TYPE = 8,
        SINGLE_TYPE = 20,
        DOUBLE_TYPE = 21,
        STRING_ID_TYPE = 30,
        STRING_TYPE = 31
    }

    /// <summary>
    /// Codes 0 to 66 run without gaps and CUSTOM stands apart at 255, so casting any other number
    /// above 66 yields an unnamed value.
    /// </summary>
    public enum T_PARAMETER_UNITS
    {
        NO_UNITS = 0,
        CUSTOM1 = 1,
        MM = 2,
        M = 3,
        USER_UNITS = 4,
        REVOLUTIONS = 5,
        DEGREES = 6,
        SPARE_1 = 7,
        GENERAL_POSITION = 8,
        MM_PER_S = 9,
        USER_UNITS_PER_MS = 10,
        REVS_PER_MINUTE = 11,
        HERTZ = 12,
        KILOHERTZ = 13,
        MEGAHERTZ = 14,
        GENERAL_SPEED = 15,
        CLOSED_LOOP_SPEED = 16,
        S_PER_1000MM_PER_S = 17,
        USER_UNITS_PER_MM_PER_S = 18,
        S_PER_1000RPM = 19,
        S_PER_100HZ = 20,
        GENERAL_ACCELERATION = 21,
        CLOSED_LOOP_ACCELERATION = 22,
        S2_PER_1000MM_PER_S = 23,
        S2_PER_USER_UNITS_PER_MS = 24,
        S2_PER_1000RPM = 25,
        S2_PER_100HZ = 26,
        GENERAL_JERK = 27,
        CLOSED_LOOP_JERK = 28,
        MESSAGES_PER_SECOND = 29,
        HOURS = 30,
        MINUTES = 31,
        SECONDS = 32,
        MILLISECONDS = 33,
        MICROSECONDS = 34,
        NANOSECONDS = 35,
        VOLTS = 36,
        AMPS = 37,
        OHMS = 38,
        MILLIHENRYS = 39,
        KILOWATTS = 40,
        KVAR = 41,
        MEGA_WATT_HOURS = 42,
        KILO_WATT_HOURS = 43,
        DEGREES_CELCIUS = 44,
        RECIPROCAL_DEGREES_CELCIUS = 45,
        KG_M_SQUARED = 46,
        NEWTON_METRES = 47,
        NEWTON_METRES_PER_AMP = 48,
        VOLTS_PER_1000RPM = 49,
        BITS = 50,
        BYTES = 51,
        KILOBYTES = 52,
        MEGABYTES = 53,
        BITS_PER_S = 54,
        BAUD = 55,
        KILOBAUD = 56,
        MEGABAUD = 57,
        POLE_PAIRS = 58,
        PERCENT = 59,
        VOLTS_PER_MS = 60,
        SEC_PER_RAD = 61,
        SEC_SQUARED_PER_RAD = 62,
        RECIPROCAL_RAD = 63,
        MM_PER_SEC_SQUARED = 64,
        TENS_MM_PER_SEC_CUBED = 65,
        POLES = 66,
        CUSTOM = 255
    }

    /// <summary>
    /// OK, OK_CONVERTED and OK_CLAMPED are zero or positive and every failure is negative, so
    /// status &gt;= 0 separates success from failure.
    /// </summary>
    public enum T_PARAMETER_ACCESS_STATUS
    {
        OK = 0,
        OK_CONVERTED = 1,
        OK_CLAMPED = 2,
        FAIL_ADDRESS_TYPE = -1,
        FAIL_TIMEOUT = -2,
        FAIL_ACCESS_DENIED = -3,
        FAIL_DOES_NOT_EXIST = -4,
        FAIL_DATA_TYPE = -5,
        FAIL_READ = -6,
        FAIL_WRITE = -7,
        FAIL_NOT_READABLE = -8,
        FAIL_NOT_WRITEABLE = -9,
        FAIL_OVER_RANGE = -10,
        FAIL_REQUEST_INVALID = -11,
        FAIL_RESPONSE_TOO_BIG = -12,
        FAIL_DECIMAL_PLACE = -13
    }

    /// <summary>
    /// Here OK is zero and every failure is positive, the reverse of the sign pattern in
    /// T_PARAMETER_ACCESS_STATUS, so compare with OK rather than testing the sign.
    /// </summary>
    public enum T_RESPONSE_STATUS
    {
        OK = 0,
        FAILED_TO_TRANSMIT = 1,
        RESPONSE_TIMED_OUT = 2,
        FAILED_UNEXPECTED_RESPONSE = 3,
        FAILED_FILE_NOT_OPENED = 4,
        FAILED_FILE_ERROR_RESPONSE = 5,
        FAILED_TO_CLOSE_FILE = 6,
        FAILED_FILE_UNABLE_TO_READ_FROM_DISK = 7,
        FAILED_UNABLE_TO_WRITE_DISK_FILE = 8,
        FAILED_TO_DELETE_FILE = 9,
        FAILED_UNRECOGNISED_TRANSMIT_REQUEST = 10,
        FAILED_CANCELLED = 11
    }

    /// <summary>
    /// This is the return type of the non-blocking calls and of Go; zero is OK and every other
    /// value is a failure.
    /// </summary>
    public enum T_STATUS
    {
        OK = 0,
        FAILED = 1,
        FAILED_TO_REGISTER = 2,
        FAILED_NOT_REGISTERED = 3,
        FAILED_REQUEST_TOO_LONG = 4
    }

    public enum T_INFO_TYPE
    {
        NO_INFORMATION = 0,
        MIN_IN_MENU = 1,
        MAX_IN_MENU = 2,
        PARAM_FORMAT = 3,
        MIN_VALUE = 4,
        MAX_VALUE = 5,
        UNITS = 6,
        DATA_TYPE = 7,
        FIRST_MENU = 8,
        LAST_MENU = 9,
        MENU_CUSTOMISATION_INFO = 10,
        DATABASE_VERSION_INFO = 11
    }

    public enum T_FILE_MODE
    {
        INFO = 0,
        READ = 1,
        CREATE = 2,
        APPEND = 3,
        CREATE_DIRECTORY = 4
    }

    /// <summary>
    /// Unlike most of these enums, zero is PROCESSING and OK is 1, so default(T_FILE_STATUS) is not
    /// a success value. The platform-specific success band runs from 100 to 127 (0x7F) inclusive.
    /// Failures are negative, down to FAIL_CANCELLED at -256.
    /// </summary>
    public enum T_FILE_STATUS
    {
        PROCESSING = 0,
        OK = 1,
        OK_MORE_DATA = 2,
        OK_EOF = 3,
        OK_PLATFORM_SPECIFIC_RANGE_START = 100,
        OK_PLATFORM_SPECIFIC_RANGE_END = 0x7F,
        FAIL_INVALID_FILE_HANDLE = -1,
        FAIL_BLOCKED = -2,
        FAIL_BLOCKING_MODE_NOT_SUPPORTED = -3,
        FAIL_NO_OPERATION_IN_PROGRESS = -4,
        FAIL_FILE_NOT_FOUND = -5,
        FAIL_READ_ONLY = -6,
        FAIL_WRITE_ONLY = -7,
        FAIL_NOT_CREATED = -8,
        FAIL_NO_DATA = -9,
        FAIL_WRONG_MODE = -10,
        FAIL_TOO_BIG = -11,
        FAIL_PROTECTED = -12,
        FAIL_CRC = -13,
        FAIL_LENGTH = -14,
        FAIL_TOO_MANY_OPEN = -15,
        FAIL_INVALID_FILE = -16,
        FAIL_INVALID_REQUEST = -17,
        FAIL_NO_APPEND = -18,
        FAIL_INVALID_STATE = -19,
        FAIL_INCOMPATIBLE = -20,
        FAIL_UNINITIALIZED = -21,
        FAIL_CANCELLED = -256
    }

    public enum T_FILE_ATTRIBUTE_TYPE
    {
        FILE_LENGTH = 0,
        INTEGRITY = 1,
        CRC32 = 2,
        ATTRIB = 3,
        CDATE = 4,
        MDATE = 5
    }

    public enum T_IDENTIFY_ATTRIBUTE
    {
        MANUFACTURER_NAME = 0,
        PRODUCT_FAMILY = 1,
        PRODUCT_MODEL = 2,
        SERIAL_NUMBER = 3,
        ORDER_NUMBER = 4,
        DATE_CODE = 5,
        DEVICE_NAME = 6,
        VERSION_SUMMARY = 7,
        COLOUR_CODES = 8,
        SHORT_NAME = 9,
        SHORT_STATUS = 10
    }

    public enum T_IDENTIFY_CATEGORY
    {
        DRIVE = 0,
        OPTION_MODULE = 1
    }

    /// <summary>
    /// No member is zero, so default(T_CYCLIC_LINK_STATE), which is also the value of an unset
    /// field, matches no name.
    /// </summary>
    public enum T_CYCLIC_LINK_STATE
    {
        EDIT = 1,
        VALIDATE = 2,
        RUNNING = 3,
        RUNNING_SYNC = 4,
        ERROR = 5
    }

    public enum T_CYCLIC_LINK_MODE
    {
        CREATE = 0,
        EDIT = 1,
        FINALISE = 2,
        DELETE = 3,
        EXIST = 4,
        LIST = 5,
        INFO = 6,
        SET = 10,
        GET = 11,
        GET_MAPPINGS = 12
    }

    /// <summary>
    /// MAX_MAPPINGS and SAVEABLE carry Obsolete, so any use of them compiles with a warning. The
    /// members from 128 upward form a separate block after the link attributes, which end at 17.
    /// </summary>
    public enum T_CYCLIC_LINK_ATTRIBUTE
    {
        STATE = 0,
        LINK_DIRECTION = 1,
        SYNCHRONISED = 2,
        MOTION_ENGINE_CYCLE_OFFSET = 3,
        SAMPLE_PERIOD = 4,
        MOTION_ENGINE_CYCLE_DELAY = 5,
        DATA_CHANGE = 6,
        RX_TIMEOUT_HANDLER = 7,
        RX_LATE_DATA_HANDLER = 8,
        TRANSPORT_ADDRESS = 9,

        // MAX_MAPPINGS is now obsolete - it should no longer be sent
        [Obsolete("This attribute is obsolete.")]
        MAX_MAPPINGS = 10,

        NUMBER_OF_MAPPINGS = 11,
        MAPPING_ITEM = 12,
        [Obsolete("This attribute is obsolete.")]
        SAVEABLE = 13,
        LINK_STATUS = 14,
        LINK_NAME = 15,
        MAPPING_NAME = 16,
        TAG = 17,

        MAX_RX_LINKS = 128,
        MAX_TX_LINKS = 129,
        MAX_MAPPINGS_PER_LINK = 130,

        MAX_SYNC_RX_LINKS = 131,
        MAX_SYNC_TX_LINKS = 132,
        MAX_MAPPINGS_PER_SYNC_LINK = 133,

        PROCESS_AT_QUEUE_DEPTH = 134,
        MEC_PERIOD = 135,
    }

    /// <summary>
    /// These flags have no zero member, so asking for both directions is INCLUDE_TX | INCLUDE_RX,
    /// which is 3.
    /// </summary>
    [Flags]
    public enum T_CYCLIC_LINK_LIST_TYPE
    {
        INCLUDE_TX = 0x1,
        INCLUDE_RX = 0x2
    }

    /// <summary>
    /// The sbyte backing means every value must fit in -128 to 127. Success is 0 or 1, failures are
    /// negative, and the codes jump from -22 to -30.
    /// </summary>
    public enum T_CYCLIC_LINK_STATUS : sbyte
    {
        OK = 0,
        OK_AND_EDITABLE = 1,
        FAILED_TO_ALLOCATE_MEMORY = -1,
        CREATE_FAILED_MAX_LINKS = -2,
        INVALID_ARGUMENTS = -3,
        INVALID_LINK_NUMBER = -4,
        LINK_NOT_IN_EDIT_STATE = -5,
        LINK_NUMBER_IN_USE = -6,
        LINK_IN_ERROR = -7,
        TIMEOUT = -8,
        ATTRIBUTE_MISSING = -9,
        ATTRIBUTE_READ_ONLY = -10,
        ATTRIBUTE_NOT_AVAILABLE = -11,
        LINK_FRAME_TOO_LONG = -12,
        LINK_NUMBER_AND_DIRECTION_NOT_MATCHING = -13,
        MAPPING_READ_ONLY = -14,
        MAPPING_DOES_NOT_EXIST = -15,
        INVALID_PROFILE = -16,
        LINK_BUSY = -17,
        TOO_MANY_MAPPINGS = -18,
        INVALID_TX_PERIOD = -19,
        MEC_OFFSET_ERROR = -20,
        SYNC_NOT_SUPPORTED = -21,
        INVALID_IP_ADDRESS = -22,
        VLAN_DISABLED = -30,
    }

    public enum ResetStatus
    {
        OK = 0,
        Fail = -1
    }

    public enum ResetType
    {
        Full = 0,
        Partial = 1
    }

    public enum T_CYCLIC_LINK_TRANSPORT_ADDRESSING_SCHEME
    {
        IPV4 = 0,
    }

    public enum T_CYCLIC_LINK_LINK_DIRECTION
    {
        RECEIVING = 0,
        TRANSMITTING = 1,
    }

    /// <summary>
    /// NO_HANDLER_DEFINED is 255, set apart from the action codes 0 to 2.
    /// </summary>
    public enum T_CYCLIC_LINK_LATE_DATA_ACTION
    {
        TRIP = 0,
        DO_NOT_USE = 1,
        USE = 2,
        NO_HANDLER_DEFINED = 255
    }

    public enum T_CYCLIC_LINK_TIMEOUT_ACTION
    {
        TRIP = 0,
        SEND_FAULT_VALUES = 1,
        CLEAR_OUTPUT = 2,
        HOLD_LAST_VALUE = 3
    }

    public enum InterrogateItemType : byte
    {
        Command = 0,
        Options = 1
    }

    public enum ProgramControl : byte
    {
        Stop = 0,
        Start = 1,
        Reset = 2
    }

    public enum ProgramControlResponse : sbyte
    {
        Error = -1,
        Ok = 0
    }

    public enum ProgramStatus : byte
    {
        Stopped = 0,
        Running = 1,
        Exception = 2
    }
    /// <summary>
    /// The values fall in blocks: general attributes from 0, port attributes from 10, and further
    /// attributes from 128. Each per-port count is 160 + n for port n, so port 5 is 165 and port 8
    /// is 168.
    /// </summary>
    public enum T_DIAGNOSTIC_ATTRIBUTE
    {
        // General diagnostics attributes
        DEVICE_STATUS = 0,
        CYCLIC_RATE = 1,
        CYCLIC_SUMMARY = 2,
        NON_CYCLIC_RATE = 3,
        NON_CYCLIC_SUMMARY = 4,
        LATE_MESSAGE_COUNT = 5,
        CYCLIC_LINKS = 6,

        //Port diagnostics attributes
        PORT_SUMMARY = 10,
        ERROR_COUNT = 11,

        //ECM Diagnositics attributes
        MONITORED_TASKS = 128,
        RUNTIME_STATUS = 129,
        SYSTEM_STATUS = 130,

        PORT_0_COUNT = 160,
        PORT_1_COUNT = 161,
        PORT_2_COUNT = 162,
        PORT_3_COUNT = 163,
        PORT_4_COUNT = 164,
        PORT_5_COUNT = 165,
        PORT_6_COUNT = 166,
        PORT_7_COUNT = 167,

        PORT_8_COUNT = 168
    }


    public enum T_DIAGNOSTIC_MODE
    {
        READ = 0,
        READ_RESET = 1,
        RESET = 2
    }

    /// <summary>
    /// These bit flags have no zero member, so a status with no bit set is 0, and FAULT | RUN is 5.
    /// </summary>
    [Flags]
    public enum T_DEVICE_STATUS
    {
        FAULT = 0x1,
        ALARM = 0x2,
        RUN = 0x4,
    }

    /// <summary>
    /// ReadOnly from System.ComponentModel only attaches metadata to SYNC_STATUS, GRANDMASTER_EUI,
    /// MOTION_CYCLE_TIME, JITTER_FROM_GM and PTP_TIME. Nothing in the enum itself stops a caller
    /// from naming them in a SET request.
    /// </summary>
    public enum T_SYNC_INFO_ATTRIBUTE
    {
        [ReadOnly(true)]
        SYNC_STATUS = 0,
        [ReadOnly(true)]
        GRANDMASTER_EUI = 1,
        [ReadOnly(true)]
        MOTION_CYCLE_TIME = 2,
        [ReadOnly(true)]
        JITTER_FROM_GM = 3,
        JITTER_THRESHOLD = 4,
        [ReadOnly(true)]
        PTP_TIME = 5,
        PROTOCOL_LAYER = 6,
        DELAY_METHOD = 7,
        ONE_STEP_TWO_STEP = 8,
        INHIBIT_DRIVE_SYNC = 9,
        PREFERRED_SYNC_MASTER = 10,
        CLOCK_DOMAIN = 11,
        SYNC_STABLE_WINDOW = 12,
    }

    public enum T_SYNC_INFO_PROTOCOL_LAYER
    {
        LAYER_802_3 = 0,
        LAYER_UDP   = 1,
    }

    public enum T_SYNC_INFO_DELAY_METHOD
    {
        DELAY = 0,
        PATH_DELAY = 1,
    }

    public enum T_SYNC_INFO_ONE_STEP_TWO_STEP
    {
        TWO_STEPS = 0,
        ONE_STEP  = 1,
    }

    /// <summary>
    /// SET is 1 and GET is 2, so zero, the default value, names neither mode.
    /// </summary>
    public enum T_SYNC_INFO_REQUEST_MODE
    {
        SET = 1,
        GET = 2,
    }

    public enum T_CYCLIC_LINK_EXISTENCE_STATE
    {
        NOT_EXIST   = 0,
        EXISTS      = 1,
    }
}
