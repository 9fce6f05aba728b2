/*
 * Overall sync info result held in an sbyte, where values 0 to 3 are OK variants and negative
 * values are failures.
 */
namespace FenveZa.CommsServer
{
    public enum T_SYNC_INFO_OVERALL_STATUS : sbyte
    {
        OK                  =  0,
        OK_WITH_FAILURES    =  1,
        OK_PARTIALLY_COMPLETED = 2,
        OK_NUMBER_MISMATCH  =  3,
        INVALID_MODE        = -1,
        FAILS               = -2,
    }
}
