using System;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmToOnlineExecutable {
    /// <summary>
    /// Ties one ExecuteMultiple item result back to the request that produced it, with a timestamp
    /// for logging.
    /// </summary>
    public class ResponseTupel {
        public string RequestName;
        public EntityReference ItemReference;
        public OrganizationResponse Response;
        public OrganizationServiceFault Fault;
        public DateTime TimeStamp;
        public ResponseTupel(OrganizationRequest request, ExecuteMultipleResponseItem response) {
            TimeStamp = DateTime.Now;
            RequestName = request.RequestName;
            // Identifies the item in this order: the first Entity parameter, then the first
            // EntityReference parameter, then the first Guid parameter labelled "NotGiven". A
            // request with none of these throws a NullReferenceException when it unboxes the
            // missing Guid.
            ItemReference = (request.Parameters.FirstOrDefault(p => p.Value is Entity).Value as Entity)?.ToEntityReference() ??
                            request.Parameters.FirstOrDefault(p => p.Value is EntityReference).Value as EntityReference ??
                            new EntityReference("NotGiven",
                                (Guid)request.Parameters.FirstOrDefault(p => p.Value is Guid).Value);
            Response = response.Response;
            Fault = response.Fault;
        }
    }
}
