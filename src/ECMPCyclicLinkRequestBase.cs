using System.Collections.Generic;
using System.Collections.ObjectModel;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Base class for all cyclic link requests.
    /// </summary>
    public abstract class ECMPCyclicLinkRequestBase : ECMPUserRequest
    {
        internal const int RequestVersionNumber = 0x00;

        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkRequestBase"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        protected ECMPCyclicLinkRequestBase(int cyclicLinkNumber)
        {
            CyclicLinkNumber = cyclicLinkNumber;
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public abstract T_CYCLIC_LINK_MODE Mode { get; }

        /// <summary>
        /// Gets the number for the cyclic link.
        /// </summary>
        /// <value>The cyclic link number.</value>
        public int CyclicLinkNumber { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use legacy command].
        /// </summary>
        /// <value><c>true</c> if [use legacy command]; otherwise, <c>false</c>.</value>
        internal bool UseLegacyCommand { get; set; }

        /// <summary>
        /// To the bytes.
        /// </summary>
        /// <returns>The byte array required for this message.</returns>
        internal virtual byte[] ToBytes()
        {
            if (UseLegacyCommand)
            {
                // The legacy layout carries the link number in the first byte; the newer layout
                // puts the version number there instead and adds the link number later as a
                // ushort.
                return new[]
                {
                    (byte)CyclicLinkNumber,
                    (byte)Mode,
                };

            }
            return new[]
            {
                (byte)RequestVersionNumber,
                (byte)Mode,
            };
        }
    }

    /// <summary>
    /// Cyclic Link request which identifies the transaction as a Receive or Transmit transaction.
    /// </summary>
    public abstract class ECMPCyclicLinkDirectionalRequestBase : ECMPCyclicLinkRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkDirectionalRequestBase"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        protected ECMPCyclicLinkDirectionalRequestBase(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber)
        {
            LinkDirection = linkDirection;
        }

        /// <summary>
        /// Gets the direction of the link, either transmitting or receiving.
        /// </summary>
        /// <value>The link direction.</value>
        public T_CYCLIC_LINK_LINK_DIRECTION LinkDirection { get; private set; }

        internal override byte[] ToBytes()
        {
            var data = new List<byte>(base.ToBytes());
            // Only the newer layout carries the two-byte link number, so link numbers above 255
            // survive only in that layout (for example, 300 becomes 44 in the legacy byte).
            if (!UseLegacyCommand)
            {
                data.AddRange(ByteConverter.GetBytes((ushort)CyclicLinkNumber));
            }
            data.Add((byte)LinkDirection);
            return data.ToArray();
        }
    }

    /// <summary>
    /// Cyclic Link request which references attributes of the cyclic link.
    /// </summary>
    public abstract class ECMPCyclicLinkAttributeRequestBase : ECMPCyclicLinkDirectionalRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkAttributeRequestBase"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        protected ECMPCyclicLinkAttributeRequestBase(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
        }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <value>The attributes.</value>
        public virtual Collection<T_CYCLIC_LINK_ATTRIBUTE> Attributes { get; protected set; }
    }
}
