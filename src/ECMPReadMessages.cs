using System;
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    // This is the interface to the message. It contains just read parameters without the type
    // so that the number format for the parameter must be known at the application level.
    public class ECMPReadRequest : ECMPUserRequest
    {
        /// <summary>
        /// Every parameter must share one addressing scheme; AddressingScheme enforces this.
        /// </summary>
        public List<ParameterID> Parameters { get; set; } 

        // Returns the addressing scheme shared by all parameters
        public T_PARAMETER_ADDRESSING_SCHEME AddressingScheme
        { 
            // Throws ApplicationException on mixed schemes; an empty list reports SLOT_SPECIFIC.
            get
            {
                T_PARAMETER_ADDRESSING_SCHEME? ParameterScheme = null;

                foreach (ParameterID TheParameter in Parameters)
                {
                    if (ParameterScheme != null)
                    {
                        if (ParameterScheme != TheParameter.AddressingScheme)
                        {
                            throw new ApplicationException("Mixed addressing schemes for parameter read");
                        }
                    }
                    else
                    {
                        ParameterScheme = TheParameter.AddressingScheme;
                    }
                }

                // Empty list defaults to SLOT_SPECIFIC.
                return (ParameterScheme != null)? (T_PARAMETER_ADDRESSING_SCHEME)ParameterScheme : T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC;
            }
        }

        // Constructor
        public ECMPReadRequest()
        {
            Parameters = new List<ParameterID>();
        }
        
        /// <summary>
        /// The list is stored as given, not copied, and a null list makes AddressingScheme throw.
        /// </summary>
        public ECMPReadRequest(List<ParameterID> parameters)
        {
            Parameters = parameters;
        }

        // Construct with standard addressing
        public ECMPReadRequest(int menu, int parameter)
        {
            Parameters = new List<ParameterID>() { new ParameterID(menu, parameter) };
        }

        // Construct with slot specific
        public ECMPReadRequest(int slot, int menu, int parameter)
        {
            Parameters = new List<ParameterID>() { new ParameterID(slot, menu, parameter) };
        }
    }

    /// <summary>
    /// Read results; Request, values and status can only be set inside this assembly.
    /// </summary>
    public class ECMPReadResponse : ECMPUserResponse
    {
        public ECMPReadRequest Request { get; internal set; }
        public List<ParameterValueAndStatus> ParameterValues { get; internal set; }
        public T_PARAMETER_ACCESS_STATUS OverallStatus { get; internal set; }

        public ECMPReadResponse(ECMPReadRequest TheRequest)
        {
            Request = TheRequest;
            ParameterValues = new List<ParameterValueAndStatus>();
        }
    }
}
