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
            // EntityReference parameter, then the first Guid parameter (an empty Guid when there
            // is none) labelled "NotGiven".
            ItemReference = (request.Parameters.FirstOrDefault(p => p.Value is Entity).Value as Entity)?.ToEntityReference() ??
                            request.Parameters.FirstOrDefault(p => p.Value is EntityReference).Value as EntityReference ??
                            new EntityReference("NotGiven",
                                request.Parameters.Values.OfType<Guid>().FirstOrDefault());
            Response = response.Response;
            Fault = response.Fault;
        }
    }
}
