/*
 * Pairs a decoded value and access status with the parameter's decimal places, units number and
 * custom units text. It only stores the four values its constructor receives, with no checks or
 * conversion.
 */
using FenveZa.Comms;

namespace FenveZa.CommsServer
{
    public class ParameterWithType
    {
        #region Properties
        public ParameterValueAndStatus ValueAndStatus { get; set; }
        public int DecimalPlaces { get; set; }
        public int UnitsNumber { get; set; }
        public string CustomUnits { get; set; }
        #endregion // Properties

        public ParameterWithType(ParameterValueAndStatus TheValueAndStatus, int TheDecimalPlaces, int TheUnitsNumber, string TheCustomUnits)
        {
            this.ValueAndStatus = TheValueAndStatus;
            this.DecimalPlaces = TheDecimalPlaces;
            this.UnitsNumber = TheUnitsNumber;
            this.CustomUnits = TheCustomUnits;
        }
    }
}
