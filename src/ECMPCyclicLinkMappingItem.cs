using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// A single mapping between a process image offset and a parameter of a cyclic link.
    /// </summary>
    public sealed class ECMPCyclicLinkMappingItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkMappingItem"/> class.
        /// </summary>
        public ECMPCyclicLinkMappingItem()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkMappingItem"/> class.
        /// </summary>
        /// <param name="processImageOffset">The process image offset.</param>
        /// <param name="address">The parameter address.</param>
        /// <param name="name">The optional mapping name.</param>
        public ECMPCyclicLinkMappingItem(int processImageOffset, ParameterAddress address, string name = null)
        {
            ProcessImageOffset = processImageOffset;
            ParameterAddress = address;
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkMappingItem"/> class from raw data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="from">The position to read from, advanced past the item.</param>
        internal ECMPCyclicLinkMappingItem(byte[] data, ref int from)
        {
            // Reads one byte for the offset and then lets ParameterAddress advance from past it,
            // which mirrors the layout written by ToBytes.
            ProcessImageOffset = data[from++];
            ParameterAddress = new ParameterAddress(data, ref from);
        }

        /// <summary>
        /// Gets or sets the process image offset.
        /// </summary>
        /// <value>The process image offset.</value>
        public int ProcessImageOffset { get; set; }

        /// <summary>
        /// Gets or sets the parameter address.
        /// </summary>
        /// <value>The parameter address.</value>
        public ParameterAddress ParameterAddress { get; set; }

        /// <summary>
        /// Gets or sets the mapping name.
        /// </summary>
        /// <value>The mapping name.</value>
        public string Name { get; set; }

        internal byte[] ToBytes()
        {
            // The offset is written as a single byte, so values above 255 wrap; Name is not
            // written here and goes out only as a separate MAPPING_NAME attribute.
            List<byte> allData = new List<byte> { (byte)ProcessImageOffset };
            allData.AddRange(ParameterAddress.ToBytes());
            return allData.ToArray();
        }
    }
}
