using System;
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Stores a drive node with node specific properties that were discovered during node discovery.
    /// </summary>
    public class DiscoveredDrive : DiscoveredNode,
        IDriveNode,
        IEquatable<DiscoveredDrive>
    {
        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public int DriveType { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public int Derivative { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public int FactoryFitOptionID { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public List<IOptionNode> OptionModules { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public String DriveName { get; set; }

        /// <summary>
        /// Creates a new <see cref="DiscoveredDrive"/> object. 
        /// </summary>
        public DiscoveredDrive(Protocol TheProtocol, CommsAddress TheAddress)
            : base((Protocol)TheProtocol.Clone(), (CommsAddress)TheAddress.Clone())
        {
            // The base gets clones of the protocol and address, not the caller's instances.
            // OptionModules starts empty rather than null.
            OptionModules = new List<IOptionNode>();
        }

        #region IEquatable<DiscoveredDrive> Members

        /// <summary>
        /// Determines if this object is equal to another DiscoveredDrive object.
        /// </summary>
        public bool Equals(DiscoveredDrive other)
        {
            if (other == null)
            {
                return false;
            }

            // Equality depends only on SerialNumber. Two drives at different addresses with the
            // same serial compare equal, and so do two with null serials.
            return other.SerialNumber == SerialNumber;
        }

        #endregion
    }
}
