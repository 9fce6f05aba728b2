using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    public class ECMPCompoundRequest
        : ECMPUserRequest
    {
        /// <summary>
        /// List of compound messages to be processed.
        /// </summary>
        public List<ECMPUserRequest> Requests { get; set; }

        /// <summary>
        /// Creates a new <see cref="ECMPCompoundRequest"/> object. 
        /// </summary>
        public ECMPCompoundRequest()
        {
            // Starts empty. The order of this list fixes the order of the matching responses.
            Requests = new List<ECMPUserRequest>();
        }
    }
}
