/*
 * Defines the user-facing read-with-type request and response. The request holds the parameter IDs
 * and derives one addressing scheme from them for the message encoder. The response is filled from
 * a received frame with each value's status, decimal places and units.
 */
using System;
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    // This is the interface to the message
    public class ECMPReadWithTypeRequest : ECMPUserRequest
    {
        public List<ParameterID> Parameters { get; set; }

        // returns the addressing scheme shared by all parameters
        public T_PARAMETER_ADDRESSING_SCHEME AddressingScheme
        {
            // Takes the first parameter's scheme and checks every later one against it, throwing
            // on the first mismatch.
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

                // An empty list has no scheme to take, so SLOT_SPECIFIC is returned as the
                // default.
                return (ParameterScheme != null) ? (T_PARAMETER_ADDRESSING_SCHEME)ParameterScheme : T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC;
            }
        }

        // Default Constructor
        public ECMPReadWithTypeRequest()
        {
            Parameters = new List<ParameterID>();
        }

        public ECMPReadWithTypeRequest(int slot, int menu, int parameter)
        {
            Parameters = new List<ParameterID>();
            Parameters.Add(new ParameterID(slot, menu, parameter));
        }

        public ECMPReadWithTypeRequest(int menu, int parameter)
        {
            Parameters = new List<ParameterID>();
            Parameters.Add(new ParameterID(menu, parameter));
        }

        public ECMPReadWithTypeRequest(List<ParameterID> parameters)
        {
            // The caller's list is kept by reference, so later changes to that list also change
            // this request.
            Parameters = parameters;
        }

        /// <summary>
        /// Uses the same menu.parameter list as the message's ToString but with no prefix; an empty
        /// list gives an empty string.
        /// </summary>
        public override string ToString()
        {
            string res = "";

            foreach (var parameter in Parameters)
                res += parameter.Menu.ToString() + "." + parameter.Parameter.ToString() + ",";

            return res;
        }
    }


    public class ECMPReadWithTypeResponse : ECMPUserResponse
    {
        /// <summary>
        /// The setters are internal, so only this assembly fills the response; when it is built
        /// while parsing a frame, the request is null.
        /// </summary>
        public ECMPReadWithTypeRequest Request { get; internal set; }
        public List<ParameterWithType> ParameterValues { get; internal set; }
        public T_PARAMETER_ACCESS_STATUS OverallStatus { get; internal set; }

        public ECMPReadWithTypeResponse(ECMPReadWithTypeRequest TheRequest)
        {
            Request = TheRequest;
            ParameterValues = new List<ParameterWithType>();
        }
    }
}
