/*
 * Bundles a ParameterID, the value to write to it and its decimal places into one write entry. The
 * four-argument constructor takes menu, parameter and an int, producing a STANDARD-scheme ID and
 * an INT32-tagged value.
 */
namespace FenveZa.CommsServer
{
    public class ParameterIDAndValueAndDPs
    {
        public ParameterID ParameterID { get; set; }
        public ParameterValue Value { get; set; }
        public int DecimalPlaces { get; set; }
        
        public ParameterIDAndValueAndDPs(ParameterID parameterId, ParameterValue value, int decimalPlaces)
        {
            this.ParameterID = parameterId;
            this.Value = value;
            this.DecimalPlaces = decimalPlaces;
        }

        public ParameterIDAndValueAndDPs(int menu, int parameter, int value, int decimalPlaces)
        {
            this.ParameterID = new ParameterID(menu, parameter);
            this.Value = new ParameterValue(value);
            this.DecimalPlaces = decimalPlaces;
        }
    }
}
