using System;
using System.IO;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CrmToOnlineExecutable.Tests
{
    public class ConnectionTests : IDisposable
    {
        private readonly Guid _role = Guid.NewGuid(), _team = Guid.NewGuid(), _businessUnit = Guid.NewGuid();

        public void Dispose() => File.Delete(StartFormTests.ConfigXml);

        /// <summary>
        /// Criteria are ignored: each entity name always gets the same rows, so the tests check the
        /// query filters themselves.
        /// </summary>
        private EntityCollection Answer(QueryBase query)
        {
            switch (((QueryExpression)query).EntityName)
            {
                case "role": return new EntityCollection { Entities = { new Entity("role", _role) { ["businessunitid"] = new EntityReference("businessunit", _businessUnit) } } };
                case "teamroles": return new EntityCollection { Entities = { new Entity("teamroles") { ["teamid"] = _team, ["roleid"] = _role } } };
                case "team": return new EntityCollection { Entities = { new Entity("team", _team) { ["businessunitid"] = new EntityReference("businessunit", _businessUnit) } } };
                default: return new EntityCollection();
            }
        }

        [Fact]
        public void TeamsGetTheRoleOfTheirBusinessUnitWhenTheyLackItAndLoseItAgain()
        {
            var target = FakeProxy.Create(Meta.Entity("team"));
            target.Query = Answer;
            var connection = new ReceivingCrmConnection(target, Meta.NewTools());

            connection.SetTeamRoles(new[] { new EntityReference("team", _team) });
            // Teams that lack a role are found by a teamroles condition of teamid null.
            var lacking = target.Calls.OfType<QueryExpression>().Single(q => q.EntityName == "team").Criteria.Conditions.Single(c => c.EntityName == "teamroles");
            Assert.Equal(("teamid", ConditionOperator.Null), (lacking.AttributeName, lacking.Operator));
            // The role handed to Associate is the one in the team's business unit.
            var given = target.Calls.OfType<EntityReferenceCollection>().Single().Single();

            connection.RemoveTeamRoles(new[] { new EntityReference("team", _team) });
            // RemoveTeamRoles disassociates that same role again.
            var removed = target.Calls.OfType<EntityReferenceCollection>().Last().Single();

            Assert.Equal(("role", _role), (given.LogicalName, given.Id));
            Assert.Equal(("role", _role), (removed.LogicalName, removed.Id));
        }

        [Fact]
        public void MissingQueuePartyBecomesTheFallbackContact()
        {
            var fallback = Guid.NewGuid();
            // OutlookLostContact names the contact that replaces a queue party, as the assertion
            // below shows.
            var connection = new ReceivingCrmConnection(FakeProxy.Create(Meta.Entity("email")), Meta.NewTools($"<OutlookLostContact>{fallback}</OutlookLostContact>"));
            var party = new Entity("activityparty") { ["partyid"] = new EntityReference("queue", Guid.NewGuid()) };

            var created = connection.CreateRecord(new Entity("email", Guid.NewGuid()) { ["to"] = new EntityCollection { Entities = { party } } }).Target;

            var to = ((EntityCollection)created["to"]).Entities.Single().GetAttributeValue<EntityReference>("partyid");
            Assert.Equal(("contact", fallback), (to.LogicalName, to.Id));
        }

        [Fact]
        public void UserLevelRecordsAreReadAsEachUserThenAsTheCallerAgain()
        {
            Guid alice = Guid.NewGuid(), bob = Guid.NewGuid(), view = Guid.NewGuid();
            // PrimaryIdAttribute has an internal setter in the SDK, hence Meta.Set.
            var source = FakeProxy.Create(Meta.Entity("systemuser"), Meta.Entity("userquery").Set("PrimaryIdAttribute", "userqueryid"));
            var callers = new System.Collections.Generic.List<Guid>();
            source.Query = q =>
            {
                // Records the caller id each query runs as, so the order of impersonation can be
                // checked.
                callers.Add(source.CallerId);
                return ((QueryExpression)q).EntityName == "systemuser"
                    ? new EntityCollection { Entities = { new Entity("systemuser", alice) { ["lastname"] = "A" }, new Entity("systemuser", bob) { ["lastname"] = "B" } } }
                    : new EntityCollection { Entities = { new Entity("userquery", view) } };
            };
            var connection = new SourceCrmConnection(source, Meta.NewTools());

            var views = connection.GetUserLevelEntityWithAllAttributes("userquery", new[] { view }, null);

            // First the users are read as the caller, then the views as each user in turn.
            Assert.Equal(new[] { Guid.Empty, alice, bob }, callers);
            // Both users return the same view, and it appears only once.
            Assert.Equal(view, views.Entities.Single().Id);
            // Impersonation is reset afterwards, so later calls run as the caller again.
            Assert.Equal(Guid.Empty, source.CallerId);
        }

        [Fact]
        public void AllEntitiesAreRetrievedEvenAfterOneWasCached()
        {
            var target = FakeProxy.Create(Meta.Entity("team"));
            // team was cached before this call, and the full list still has to include account.
            target.Respond = r => new RetrieveAllEntitiesResponse { Results = { ["EntityMetadata"] = new[] { Meta.Entity("team"), Meta.Entity("account") } } };
            var connection = new ReceivingCrmConnection(target, Meta.NewTools());

            connection.GetEntityMetadata("team");

            // A single cached entity must not stand in for the full list.
            Assert.Equal(new[] { "team", "account" }, connection.RetrieveAllEntities().Select(m => m.LogicalName));
        }

        [Fact]
        public void RecordWithoutAQueueLookupHasNoQueue()
        {
            var connection = new ReceivingCrmConnection(FakeProxy.Create(Meta.Entity("systemuser")), Meta.NewTools());

            // systemuser metadata has no queue lookup, so there is no queue id.
            Assert.Null(connection.GetQueueId(new EntityReference("systemuser", Guid.NewGuid())));
        }

        [Fact]
        public void QueryThatKeepsFailingWithAnExpiredTokenAuthenticatesOnceThenGivesUp()
        {
            var target = FakeProxy.Create();
            // Every query times out while the token has expired.
            target.Query = q => throw new TimeoutException();
            target.ExpireToken();
            var connection = new ReceivingCrmConnection(target, Meta.NewTools("<ExceptionBreak>0</ExceptionBreak>"));

            Assert.Throws<TimeoutException>(() => connection.ExecuteRetrieveMultiple(new QueryExpression("account")));
            // Exactly one authentication; a loop would pass three and throw
            // InvalidOperationException instead of the timeout.
            Assert.Equal(1, target.Authentications);
        }

        [Fact]
        public void UserTeamLosesEachUnmappedMemberOnceAndGainsOnlyTheMissingMappedUsers()
        {
            Guid stranger = Guid.NewGuid(), alice = Guid.NewGuid(), bob = Guid.NewGuid();
            var target = FakeProxy.Create();
            // stranger is an unmapped member, while alice is mapped and already a member.
            target.Query = q => new EntityCollection { Entities = { new Entity("teammembership") { ["systemuserid"] = stranger }, new Entity("teammembership") { ["systemuserid"] = alice } } };
            target.Respond = r => new OrganizationResponse();
            var tools = Meta.NewTools();
            tools.Configuration.CrmToOnlineUserTeamId = _team;
            tools.EntityMapping[Guid.NewGuid()] = new EntityReference("systemuser", alice);
            tools.EntityMapping[Guid.NewGuid()] = new EntityReference("systemuser", bob);

            new ReceivingCrmConnection(target, tools) { CallerId = alice }.CreateCtoUserTeam();

            // Only the unmapped member is removed, and only once.
            Assert.Equal(new[] { stranger }, target.Calls.OfType<RemoveMembersTeamRequest>().SelectMany(r => r.MemberIds));
            // Only the mapped user who is not yet a member is added.
            Assert.Equal(new[] { bob }, target.Calls.OfType<AddMembersTeamRequest>().SelectMany(r => r.MemberIds));
        }
    }
}
