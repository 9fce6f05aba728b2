/*
 * Builds and parses tunnel frame messages that carry embedded bytes inside ECMP. A request is
 * written as one control-flag byte, a big-endian two-byte length and then the data. A response is
 * read from the same layout starting at a given index. The request constructor is protected, so
 * requests come from CreateTunnelFrameRequest, which fixes the flags at creation and leaves Error
 * false.
 */
using System;

namespace FenveZa.CommsServer
{
    class ECMPTunnelFrameMessageRequest : ECMPMessageRequestBase
    {
        internal override byte[] ToBytes()
        {
            var embeddedLength = 0;

            if (EmbeddedData != null)
            {
                embeddedLength = EmbeddedData.Length;
            }
            // The frame is the data plus three bytes for the flags and length, so 10 data bytes
            // make a 13-byte frame. Null data gives a 3-byte frame with length 0.
            var frame = new byte[3 + embeddedLength];

            var index = 0;
            var controlFlagsByte = TunnelledMessageControlBits.Empty;

            // When the legacy flag is set, the flags byte is written as Empty whatever the frame
            // properties hold.
            if (!_ignoreControlFlags)
            {
                if (StartOfFrame)
                {
                    controlFlagsByte |= TunnelledMessageControlBits.StartOfFrame;
                }
                if (EndOfFrame)
                {
                    controlFlagsByte |= TunnelledMessageControlBits.EndOfFrame;
                }
                if (CheckOutput)
                {
                    controlFlagsByte |= TunnelledMessageControlBits.CheckOutput;
                }
                if (Error)
                {
                    controlFlagsByte |= TunnelledMessageControlBits.Error;
                }
            }

            frame[index] = (byte)controlFlagsByte;
            index++;

            // Fills bytes 1 and 2 and leaves index at 3, where the data copy starts.
            ByteManipulators.ToBigEndianBytesUINT16(frame, ref index, (ushort)embeddedLength);
            for (var i = 0; i < embeddedLength; i++)
            {
                frame[index] = EmbeddedData[i];
                index++;
            }

            return frame;
        }

        /// <summary>
        /// Error cannot be set here and stays false. The data array is stored by reference, so
        /// changes made to it before ToBytes appear in the frame.
        /// </summary>
        public static ECMPTunnelFrameMessageRequest CreateTunnelFrameRequest(byte[] tunnelledData, bool startOfFrame, bool endOfFrame, bool checkOutput)
        {
            return new ECMPTunnelFrameMessageRequest
            {
                StartOfFrame = startOfFrame,
                EndOfFrame = endOfFrame,
                CheckOutput = checkOutput,
                EmbeddedData = tunnelledData
            };
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_TUNNEL_FRAME_MESSAGE_ID;
        }

        #region Legacy

        private bool _ignoreControlFlags;

        /// <summary>
        /// When set, the control flags are not written into the tunnel frame.
        /// </summary>
        [Obsolete("This property is no longer used - Setting this will no longer have an effect on any code path.")]
        public bool IgnoreControlFlags
        { 
            get => _ignoreControlFlags; 
            set => _ignoreControlFlags = value; 
        }
        #endregion


        public bool EndOfFrame { get; protected set; }

        public bool StartOfFrame { get; protected set; }

        public bool CheckOutput { get; protected set; }

        public bool Error { get; protected set; }

        public byte[] EmbeddedData { get; protected set; }


        /// <summary>
        /// Request length in bytes - excluding the embedded data.
        /// </summary>
        public static int RequestLength => 4;

        /// <summary>
        /// Gives every flag a false starting value; the factory then sets the ones supplied.
        /// </summary>
        protected ECMPTunnelFrameMessageRequest()
        {
            EndOfFrame = false;
            StartOfFrame = false;
            CheckOutput = false;
            Error = false;
            EmbeddedData = null;
            _ignoreControlFlags = false;
        }
    }

    class ECMPTunnelFrameMessageResponse : ECMPMessageResponseBase
    {
        // 0x80 = Error
        // 0x02 = EOF
        // 0x01 = SOF

        public bool MoreData { get; protected set; }

        public bool StartOfFrame { get; protected set; }

        public bool EndOfFrame { get; protected set; }

        public bool Error { get; protected set; }

        public byte[] EmbeddedData { get; protected set; }

        public ECMPTunnelFrameMessageResponse()
        {
            MoreData = false;
            StartOfFrame = false;
            EndOfFrame = false;
            Error = false;
            EmbeddedData = null;
        }

        public static ECMPTunnelFrameMessageResponse CreateFrom(byte[] frame, int fromIndex)
        {
            var r = new ECMPTunnelFrameMessageResponse();
            // There is no bounds check. The caller must supply at least three bytes from fromIndex
            // plus dataCount more, or array indexing throws.
            var tunnelControl = frame[fromIndex];
            r.Error = (tunnelControl & (int)TunnelledMessageControlBits.Error) != 0;
            r.StartOfFrame = (tunnelControl & (int)TunnelledMessageControlBits.StartOfFrame) != 0;
            r.EndOfFrame = (tunnelControl & (int)TunnelledMessageControlBits.EndOfFrame) != 0;
            // MoreData is the inverse of EndOfFrame, so control 0x01 gives start set, end clear
            // and more data pending.
            r.MoreData = !r.EndOfFrame;

            // An error marks the frame as final with no more data, whatever other bits arrived
            // with it.
            if (r.Error) // set the conditions for the other bits
            {
                r.StartOfFrame = false;
                r.EndOfFrame = true;
                r.MoreData = false;
            }
            fromIndex++;
            ByteManipulators.FromBigEndianBytesUINT16(frame, ref fromIndex, out ushort dataCount);

            // A zero length leaves EmbeddedData null rather than an empty array, so readers must
            // check for null.
            if (dataCount != 0)
            {
                r.EmbeddedData = new byte[dataCount];
                for (var i = 0; i < dataCount; i++)
                {
                    r.EmbeddedData[i] = frame[fromIndex];
                    fromIndex++;
                }
            }
            return r;
        }
    }
}
