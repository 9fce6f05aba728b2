using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Reply to an object info request, filled by code outside this file; the constructor presets a
    /// failing status so an unfilled reply never reads as success.
    /// </summary>
    public class ECMPObjectInfoResponse : ECMPUserResponse
    {
        public ECMPObjectInfoRequest Request { get; set; }

        public T_PARAMETER_ACCESS_STATUS OverallStatus { get; set; }
        public T_INFO_TYPE InfoType { get; set; }
        public int MenuValue { get; set; }

        // used in an attempt to isolate ARM type only
        public ParameterValue ParamValue { get; set; }
        
        // used in Field MPGenerate
        public int ParamFormat { get; set; } 
        
        // newer version of above
        public List<ParameterWithType> ParameterValues { get; set; }
        
        // Same as our internal menu database used to use
        public string ParamUnits { get; set; }
        
        // New, number space different, pass on as-is
        public int ParamUnitsId { get; set; }


        // Cuckoo in the nest
        public T_PARAMETER_ACCESS_DATA DataType { get; set; }

        // nv media card additions
        public ushort MenuVersion { get; set; }
        public uint MenuCRC { get; set; }
        public DatabaseVersionInfo DatabaseVersion { get; set; }
       
        // Temporary constructor for MP Diag / migration
        public ECMPObjectInfoResponse(ECMPObjectInfoRequest TheRequest)
        {
            Request = TheRequest;
            // Starts as access denied so that a reply never populated by the receive path reports
            // failure rather than success.
            OverallStatus = T_PARAMETER_ACCESS_STATUS.FAIL_ACCESS_DENIED;
            InfoType = T_INFO_TYPE.MAX_IN_MENU;
            MenuValue = 0;
            ParamValue = new ParameterValue();
            ParamFormat = 0;
            ParameterValues = new List<ParameterWithType>();
            ParamUnits = "";
            // Placeholder type until the reply sets the real data type.
            DataType = T_PARAMETER_ACCESS_DATA.BOOLEAN_TYPE;
        }

        /// <summary>
        /// Version and CRC pairs for the core and customisation parts of the menu database.
        /// </summary>
        public struct DatabaseVersionInfo
        {
            public ushort CoreVersion;
            public uint CoreCRC;
            public ushort CustomisationVersion;
            public uint CustomisationCRC;
        }   
    }
}
