using System;

namespace FenveZa.Comms
{
    /// <summary>
    /// Class that represents drive parameters in a general way
    /// </summary>
    public class ParameterIdentifier
    {
        #region Properties

        /// <summary>
        /// Determines if the parameter identified is slot specific or not
        /// </summary>
        public bool SlotSpecific
        {
            // A Slot of -1 is the no-slot marker set by the two-argument constructor.
            get
            {
                return (Slot != -1);
            }
        }
        /// <summary>
        /// Gets / Sets the slot identifier
        /// </summary>
        public int Slot { get; set; }
        /// <summary>
        /// Gets / Sets the menu identifier
        /// </summary>
        public int Menu { get; set; }
        /// <summary>
        /// Gets / Sets the parameter identifier
        /// </summary>
        public int Parameter { get; set; }

        #endregion // Properties


        public ParameterIdentifier(int slot, int menu, int parameter)
        {
            this.Slot = slot;
            this.Menu = menu;
            this.Parameter = parameter;
        }

        /// <summary>
        /// Slot is set to -1 to mark the identifier as having no slot.
        /// </summary>
        public ParameterIdentifier(int menu, int parameter)
        {
            this.Slot = -1;
            this.Menu = menu;
            this.Parameter = parameter;
        }
    }

    /// <summary>
    /// Abstract base clase for a parameter value
    /// </summary>
    public abstract class ParameterValue
    {
        /// <summary>
        /// The status of the access to the parameter
        /// </summary>
        public ParameterAccessStatus Status { get; set; }

        /// <summary>
        /// The identifier of the parameter
        /// </summary>
        public ParameterIdentifier Identifier { get; set; }

        /// <summary>
        /// Always builds a new identifier from the three numbers. Pass slot -1 for an identifier
        /// with no slot.
        /// </summary>
        public ParameterValue(ParameterAccessStatus status, int slot, int menu, int parameter)
        {
            this.Status = status;
            this.Identifier = new ParameterIdentifier(slot, menu, parameter);
        }
    }

    /// <summary>
    /// Class for a INT32 parameter value
    /// </summary>
    public class IntegerParameterValue : ParameterValue
    {
        #region Properties
        public int Value { get; set; }
        #endregion // Properties


        public IntegerParameterValue(ParameterAccessStatus status, int slot, int menu, int parameter, int value)
            :base(status, slot, menu, parameter)
        {
            this.Value = value;
        }
    }

    /// <summary>
    /// Class for a INT64 parameter value
    /// </summary>
    public class Integer64ParameterValue : ParameterValue
    {
        #region Properties
        public long Value { get; set; }
        #endregion // Properties


        public Integer64ParameterValue(ParameterAccessStatus status, int slot, int menu, int parameter, long value)
            : base(status, slot, menu, parameter)
        {
            this.Value = value;
        }
    }

    /// <summary>
    /// Class for a UINT64 parameter value
    /// </summary>
    public class UnsignedInteger64ParameterValue : ParameterValue
    {
        #region Properties
        public UInt64 Value { get; set; }
        #endregion // Properties


        public UnsignedInteger64ParameterValue(ParameterAccessStatus status, int slot, int menu, int parameter, UInt64 value)
            : base(status, slot, menu, parameter)
        {
            this.Value = value;
        }
    }
}
