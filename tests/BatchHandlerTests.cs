using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Xunit;

namespace CrmToOnlineExecutable.Tests
{
    public class BatchHandlerTests : IDisposable
    {
        private readonly FakeProxy _service = FakeProxy.Create();
        private readonly List<SendBatchEventArgs> _sent = new List<SendBatchEventArgs>();
        private readonly BatchHandler _batcher;

        /// <summary>
        /// The service faults every request whose record the test names in _faults.
        /// </summary>
        private readonly Dictionary<Guid, OrganizationServiceFault> _faults = new Dictionary<Guid, OrganizationServiceFault>();

        public BatchHandlerTests()
        {
            // A batch size of two makes every second Add send a batch.
            _batcher = new BatchHandler(_service, Meta.NewTools("<BatchSize>2</BatchSize><ExceptionBreak>0</ExceptionBreak>"));
            _batcher.BatchSentEvent += (b, e) => _sent.Add(e);
            // Answers each ExecuteMultiple with one item per request, and faults the requests
            // whose target record is listed in _faults.
            _service.Respond = request =>
            {
                var items = new ExecuteMultipleResponseItemCollection();
                var requests = ((ExecuteMultipleRequest)request).Requests;
                for (var i = 0; i < requests.Count; i++)
                {
                    // A request with no Entity parameter, such as a relationship update, never
                    // faults.
                    var target = requests[i].Parameters.Values.OfType<Entity>().FirstOrDefault();
                    items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Fault = target != null && _faults.TryGetValue(target.Id, out var fault) ? fault : null });
                }
                // Faults hold for one batch only, so a request sent again for the same record
                // succeeds.
                _faults.Clear();
                // IsFaulted is true when any item has a fault.
                return new ExecuteMultipleResponse { Results = { ["Responses"] = items, ["IsFaulted"] = items.Any(r => r.Fault != null) } };
            };
        }

        /// <summary>
        /// Removes the configuration.xml that Meta.NewTools wrote.
        /// </summary>
        public void Dispose() => File.Delete(StartFormTests.ConfigXml);

        private int Batches => _service.Calls.OfType<ExecuteMultipleRequest>().Count();

        [Fact]
        public void SendsAtTheBatchSizeAndOnFinishAndReportsFaults()
        {
            var failing = new Entity("account", Guid.NewGuid());
            _faults[failing.Id] = new OrganizationServiceFault { Message = "duplicate" };

            _batcher.Add(new CreateRequest { Target = new Entity("account", Guid.NewGuid()) });
            // One request is below the batch size, so nothing has been sent yet.
            Assert.Equal(0, Batches);
            _batcher.Add(new CreateRequest { Target = failing });
            Assert.Equal(1, Batches);
            _batcher.Add(new UpdateRequest { Target = new Entity("contact", Guid.NewGuid()) });
            // Finish sends the leftover third request as a batch of one.
            _batcher.Finish();

            Assert.Equal(2, Batches);
            Assert.True(_sent[0].HasFault);
            Assert.Equal(2, _sent[0].SentBatchSize);
            // A fault is reported with the logical name and id of the failing request's target.
            Assert.Equal(("account", failing.Id, "duplicate"), _sent[0].Responses.Where(r => r.Fault != null).Select(r => (r.ItemReference.LogicalName, r.ItemReference.Id, r.Fault.Message)).Single());
            Assert.False(_sent[1].HasFault);
            Assert.Equal("Update", _sent[1].Responses.Single().RequestName);
        }

        [Fact]
        public void ResponseToARequestWithoutARecordIsReported()
        {
            _batcher.Add(new UpdateRelationshipRequest());
            _batcher.Finish();

            // A request without a target record is reported as NotGiven with an empty id.
            Assert.Equal(("NotGiven", Guid.Empty), (_sent.Single().Responses.Single().ItemReference.LogicalName, _sent.Single().Responses.Single().ItemReference.Id));
        }

        [Fact]
        public void DuplicateEmailIsSentAgainWithoutItsMessageIdBesideAStateChange()
        {
            var email = new Entity("email", Guid.NewGuid()) { ["messageid"] = "<id@host>" };
            _faults[email.Id] = new OrganizationServiceFault { ErrorCode = -2147220937, Message = "duplicate message id" };

            _batcher.Add(new SetStateRequest { EntityMoniker = new EntityReference("email", Guid.NewGuid()), State = new OptionSetValue(1), Status = new OptionSetValue(2) });
            _batcher.Add(new CreateRequest { Target = email });

            // Two batches: the state change with the faulted email, then the email again on its
            // own.
            Assert.Equal(2, Batches);
            // Only the create is sent again; the state change is not repeated.
            var resent = (CreateRequest)_service.Calls.OfType<ExecuteMultipleRequest>().Last().Requests.Single();
            Assert.Equal(email.Id, resent.Target.Id);
            Assert.False(resent.Target.Contains("messageid"));
        }
    }
}
