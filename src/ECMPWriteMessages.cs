/*
 * Models a write of one or more drive parameter values and the reply to it. A request holds a list
 * of entries. Each entry pairs a ParameterID with a ParameterValue and a decimal-place count. The
 * convenience constructors each build a one-entry list, and AddressingScheme reports the single
 * scheme that all entries share. A response keeps its request, an overall status that starts as
 * access denied, and a list of per-parameter statuses that only this assembly can fill through
 * internal setters.
 */
using System;
using System.Collections.Generic;
using FenveZa.Comms;


namespace FenveZa.CommsServer
{
    
	
	
	#region ECMPWriteRequest
	
	/// Definition of the WriteRequest class
	public class ECMPWriteRequest : ECMPUserRequest {

        /// <summary>
        /// Callers may add entries after construction, but every entry must use the same addressing
        /// scheme, or AddressingScheme throws.
        /// </summary>
        public List<ParameterIDAndValueAndDPs> Parameters { get; set; }

        public ECMPWriteRequest()
		{
            this.Parameters = new List<ParameterIDAndValueAndDPs>();
        }

        /// <summary>
        /// The menu-and-parameter ParameterID constructor picks the STANDARD scheme, so this
        /// request reports STANDARD.
        /// </summary>
        public ECMPWriteRequest(int menu, int parameter, ParameterValue value, int dpos)
		{
            ParameterIDAndValueAndDPs parameterEntry = new ParameterIDAndValueAndDPs(new ParameterID(menu, parameter), value, dpos);
            this.Parameters = new List<ParameterIDAndValueAndDPs>( new ParameterIDAndValueAndDPs[] { parameterEntry });
		}

        /// <summary>
        /// Passing a slot selects the ParameterID constructor that uses the SLOT_SPECIFIC scheme,
        /// even for slot 0.
        /// </summary>
        public ECMPWriteRequest(int slot, int menu, int parameter, ParameterValue value, int dpos)
		{
            ParameterIDAndValueAndDPs parameterEntry = new ParameterIDAndValueAndDPs(new ParameterID(slot, menu, parameter), value, dpos);
            this.Parameters = new List<ParameterIDAndValueAndDPs>(new ParameterIDAndValueAndDPs[] { parameterEntry });
		}

        public ECMPWriteRequest(ParameterID parameter, ParameterValue value, int dpos)
        {
            ParameterIDAndValueAndDPs parameterEntry = new ParameterIDAndValueAndDPs(parameter, value, dpos);
            this.Parameters = new List<ParameterIDAndValueAndDPs>(new ParameterIDAndValueAndDPs[] { parameterEntry });
        }

        public T_PARAMETER_ADDRESSING_SCHEME AddressingScheme
        {
            get
            {
                // The first entry fixes the scheme, and each later entry is compared against it.
                // For example, entries of STANDARD, STANDARD and SLOT_SPECIFIC throw on the third
                // entry.
                T_PARAMETER_ADDRESSING_SCHEME? scheme = null;

                foreach (ParameterIDAndValueAndDPs parameterEntry in Parameters)
                {
                    if (scheme != null)
                    {
                        if (scheme.Value != parameterEntry.ParameterID.AddressingScheme)
                            throw new ApplicationException("Mixed addressing schemes for parameter read");
                    }
                    else
                    {
                        scheme = parameterEntry.ParameterID.AddressingScheme;
                    }
                }
                // An empty list has no scheme to report, so it falls back to SLOT_SPECIFIC.
                return scheme ?? T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC;
            }
        }
	}
	
	#endregion //Definition of the WriteRequest class
	
	#region ECMPWriteResponse
	
	/// Definition of the WriteResponse class 
	public class ECMPWriteResponse : ECMPUserResponse
	{
        public ECMPWriteRequest Request { get; internal set; }
        public T_PARAMETER_ACCESS_STATUS OverallStatus { get; internal set; }
        public List<T_PARAMETER_ACCESS_STATUS> ParameterAccessStatuses { get; internal set; }

        public ECMPWriteResponse(ECMPWriteRequest TheRequest)
        {
            Request = TheRequest;
            // Stays as access denied until the code that handles the reply sets a real status.
            OverallStatus = T_PARAMETER_ACCESS_STATUS.FAIL_ACCESS_DENIED;
            ParameterAccessStatuses = new List<T_PARAMETER_ACCESS_STATUS>();
        }
	}
	
	#endregion //Definition of the WriteResponse class
}
