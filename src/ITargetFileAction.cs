namespace FenveZa.CommsServer
{
    /// <summary>
    /// Interface for properties related to files associated with a Node..
    /// </summary>
    internal interface ITargetFileAction
    {
        /// <summary>
        /// File Name on target device (e.g. Program, or ParameterToSave)
        /// </summary>
        string TargetFileName { get; }     
    }
}
