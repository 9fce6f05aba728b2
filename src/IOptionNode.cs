namespace FenveZa.CommsServer
{
    /// <summary>
    /// Identifies an option module.
    /// </summary>
    public interface IOptionNode : INode
    {
        /// <summary>
        /// Option slot number.
        /// </summary>
        int SlotID { get; set; }

        /// <summary>
        /// The type ID of the option module.
        /// </summary>
        int OptionID { get; set; }
    }
}
