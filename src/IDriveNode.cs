/*
 * Extends INode with a drive's identity: numeric drive type, derivative and factory-fit option
 * codes, serial number and name, plus a settable list of IOptionNode entries for its option
 * modules.
 */
namespace FenveZa.CommsServer
{
    using System.Collections.Generic;

    /// <summary>
    /// Properties for a drive node.
    /// </summary>
    public interface IDriveNode : INode
    {
        int DriveType { get; set; }
        int Derivative { get; set; }
        int FactoryFitOptionID { get; set; }

        List<IOptionNode> OptionModules { get; set; }

        string SerialNumber { get; set; }
        string DriveName { get; set; }
    }
}
