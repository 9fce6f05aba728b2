using FenveZa.Comms;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// The status of the access to the parameter
    /// </summary>
    public class ParameterValueAndStatus
    {
        public T_PARAMETER_ACCESS_STATUS Status { get; set; }
        public ParameterValue Value { get; set; }
        public bool OK
        {
            // Clamped and converted results both count as success, alongside plain OK.
            get { return ((this.Status == T_PARAMETER_ACCESS_STATUS.OK) 
                || (this.Status == T_PARAMETER_ACCESS_STATUS.OK_CLAMPED)
                || (this.Status == T_PARAMETER_ACCESS_STATUS.OK_CONVERTED)); }
        }

        public ParameterValueAndStatus(T_PARAMETER_ACCESS_STATUS TheStatus, ParameterValue TheValue)
        {
            this.Status = TheStatus;
            this.Value = TheValue;
        }

        /// <summary>
        /// The layout is a signed status byte, then a type byte, then a payload. From ends up past
        /// all three.
        /// </summary>
        internal static ParameterValueAndStatus CreateValueAndStatus(byte[] Frame, ref int From)
        {
            //  First byte is the estatus
            int access_status = (sbyte)Frame[From];
            From += 1;

            // use the next part of the frame to get the parameter value
            var TheValue = ParameterValue.CreateValue(Frame, ref From);

            return new ParameterValueAndStatus((T_PARAMETER_ACCESS_STATUS)access_status,TheValue);
        }
    }
}
