/*
 * Per-attribute sync info status held in an sbyte, where 0 to 2, including DATA_FOLLOWS, are
 * non-failure outcomes and each negative value names a distinct failure.
 */
namespace FenveZa.CommsServer
{
    public enum T_SYNC_INFO_STATUS : sbyte
    {
        OK                      =  0,
        OK_WITH_FAILURES        =  1,
        DATA_FOLLOWS            =  2,
        ATTRIBUTE_NOT_FOUND     = -1,
        READ_ONLY_ATTRIBUTE     = -2,
        INVALID_DATA_LENGTH     = -3,
        OUT_OF_RANGE            = -4,
        NOT_SUPPORTED           = -5,
        UNKNOWN_FAILURE         = -6,
    }
}
