/*
 * Two-valued setting: INDEPENDENT is 0, SYNCHRONISED is 1.
 */
namespace FenveZa.CommsServer
{
    public enum T_CYCLIC_LINK_SYNCHRONISED
    {
        /// <summary>
        /// Being zero, INDEPENDENT is the default for unassigned fields.
        /// </summary>
        INDEPENDENT = 0,
        SYNCHRONISED,
    }
}
