using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Responses and ResponseStatuses line up with Request.Requests, so entry i of each list
    /// belongs to request i.
    /// </summary>
    public class ECMPCompoundResponse
        : ECMPUserResponse
    {
        /// <summary>
        /// Request that this response corresponds to.
        /// </summary>
        public ECMPCompoundRequest Request { get; set; }

        /// <summary>
        /// Responses for each request in the compound message request. The order of the
        /// responses relates one to one with the order of the requests in the payload.
        /// </summary>
        public List<ECMPUserResponse> Responses { get; set; }

        /// <summary>
        /// Overall status for each corresponding request.
        /// </summary>
        public List<T_RESPONSE_STATUS> ResponseStatuses { get; set; }
        
        /// <summary>
        /// Creates a new <see cref="ECMPCompoundResponse"/> object.
        /// </summary>
        public ECMPCompoundResponse(ECMPCompoundRequest theRequest)
        {
            Request = theRequest;
            // Both lists start empty so results can be added without null checks. The public
            // setters can replace them.
            Responses = new List<ECMPUserResponse>();
            ResponseStatuses = new List<T_RESPONSE_STATUS>();
        }
    }
}
