using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CrmToOnlineExecutable.Tests
{
    /// <summary>
    /// The copy job's later phases, run on in-memory source and target systems.
    /// </summary>
    public class PhaseTests : IDisposable
    {
        public void Dispose() => File.Delete(StartFormTests.ConfigXml);

        /// <summary>
        /// Builds a plugin whose connections and plug-in steps all run against the two in-memory
        /// services.
        /// </summary>
        private static Plugin NewPlugin(FakeProxy source, FakeProxy target, string configuration = "", WriteError logError = null)
        {
            var plugin = SchemaTests.NewPlugin(StoppingPoint.Never, configuration, logError);
            plugin.SourceCrm = new SourceCrmConnection(source, plugin.Tools);
            plugin.ReceivingCrm = new ReceivingCrmConnection(target, plugin.Tools);
            // The private step collection is set by reflection to one built over the target
            // service.
            typeof(Plugin).GetField("_plugInSteps", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(plugin, new PlugInStepCollection(plugin.ReceivingCrm, plugin.Tools, false));
            return plugin;
        }

        /// <summary>
        /// Requests go out inside ExecuteMultiple batches; this flattens them into one sequence.
        /// </summary>
        private static IEnumerable<OrganizationRequest> Sent(FakeProxy target) =>
            target.Calls.OfType<ExecuteMultipleRequest>().SelectMany(m => m.Requests);

        [Fact]
        public void WonQuoteWithACompletedCloseIsSentAsWon()
        {
            var quote = Guid.NewGuid();
            var status = Meta.Attribute<StatusAttributeMetadata>("quote", "statuscode");
            // Status 2 belongs to state 1 and status 4 to state 2.
            status.OptionSet = new OptionSetMetadata(new OptionMetadataCollection(new List<OptionMetadata> { new StatusOptionMetadata(2, 1), new StatusOptionMetadata(4, 2) }));
            var source = FakeProxy.Create(Meta.Entity("quoteclose"));
            source.Query = q => new EntityCollection { Entities = { new Entity("quoteclose", Guid.NewGuid()) { ["quoteid"] = new EntityReference("quote", quote), ["statuscode"] = new OptionSetValue(2), ["modifiedon"] = DateTime.UtcNow } } };
            var target = FakeProxy.Create(Meta.Entity("quoteclose"), Meta.Entity("quote", status));
            var plugin = NewPlugin(source, target);
            // Only quote is handled, so no other entity adds requests.
            plugin.Tools.Entities.RemoveAll(e => e != "quote");
            // The quote's status of 4 in the source is the value the win must carry.
            plugin.SourceCrm.ChangeInformation.Add(new ChangeInformation(new Entity("quote", quote) { ["statuscode"] = new OptionSetValue(4) }));

            // CreateResolutions is private, so it is called by reflection.
            typeof(Plugin).GetMethod("CreateResolutions", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

            // The win carries the quote's status, not the statuscode of the close record.
            Assert.Equal(4, Sent(target).OfType<WinQuoteRequest>().Single().Status.Value);
        }

        [Fact]
        public void SystemCheckFailsOnAnActiveCustomStepAndOnACallerWithoutTheAdminRole()
        {
            var target = FakeProxy.Create();
            var plugin = NewPlugin(FakeProxy.Create(), target);
            plugin.ReceivingCrm.CallerId = Guid.NewGuid();
            var adminRole = Guid.NewGuid();
            // Both values are read at every query, so one setup serves all three checks.
            int stepStatus = 1;
            var isAdmin = false;
            target.Query = q =>
            {
                var query = (QueryExpression)q;
                switch (query.EntityName)
                {
                    case "sdkmessageprocessingstep":
                        return new EntityCollection { Entities = { new Entity(query.EntityName, Guid.NewGuid()) { ["name"] = "custom step", ["statuscode"] = new OptionSetValue(stepStatus) } } };
                    case "role":
                        // The admin role is looked up in the target by its template id.
                        return query.Criteria.Conditions.Single().Values.Contains(ReceivingCrmConnection.AdminRoleTemplateGuid)
                            ? new EntityCollection { Entities = { new Entity("role", adminRole) } } : new EntityCollection();
                    default:
                        var caller = new Entity("systemuser", plugin.ReceivingCrm.CallerId) { ["domainname"] = "corp\\admin" };
                        // The caller's role comes back as an aliased column of the role link.
                        if (isAdmin) caller["role.roleid"] = new AliasedValue("systemuserroles", "roleid", adminRole);
                        return new EntityCollection { Entities = { caller } };
                }
            };

            // Only the last call, with step status 2 and the admin role, may pass.
            Assert.False(plugin.SystemCheck(plugin.ReceivingCrm, ReceivingCrmConnection.AdminRoleTemplateGuid));
            stepStatus = 2;
            Assert.False(plugin.SystemCheck(plugin.ReceivingCrm, ReceivingCrmConnection.AdminRoleTemplateGuid));
            isAdmin = true;
            Assert.True(plugin.SystemCheck(plugin.ReceivingCrm, ReceivingCrmConnection.AdminRoleTemplateGuid));
        }

        [Fact]
        public void GrantAllAccessSendsOnlyTheSharesTheTargetLacksWithTheMappedPrincipal()
        {
            Guid sourceAccount = Guid.NewGuid(), targetAccount = Guid.NewGuid(), shared = Guid.NewGuid(), sourceUser = Guid.NewGuid(), targetUser = Guid.NewGuid();
            Entity Share(Guid record, Guid principal) => new Entity("principalobjectaccess", Guid.NewGuid())
            {
                ["objecttypecode"] = "account", ["objectid"] = record, ["principaltypecode"] = "systemuser", ["principalid"] = principal, ["accessrightsmask"] = 1
            };
            var source = FakeProxy.Create(Meta.Entity("principalobjectaccess"));
            // The target already holds the share on shared for targetUser, so it must not be sent
            // again.
            source.Query = q => new EntityCollection { Entities = { Share(sourceAccount, sourceUser), Share(shared, sourceUser) } };
            var target = FakeProxy.Create(Meta.Entity("principalobjectaccess"));
            target.Query = q => new EntityCollection { Entities = { Share(shared, targetUser) } };
            var plugin = NewPlugin(source, target);
            plugin.Tools.EntityMapping[sourceAccount] = new EntityReference("account", targetAccount);
            // Both the record and the principal are translated through EntityMapping.
            plugin.Tools.EntityMapping[sourceUser] = new EntityReference("systemuser", targetUser);

            plugin.GrantAllAccess();

            var grant = Sent(target).OfType<GrantAccessRequest>().Single();
            Assert.Equal(("account", targetAccount, "systemuser", targetUser), (grant.Target.LogicalName, grant.Target.Id, grant.PrincipalAccess.Principal.LogicalName, grant.PrincipalAccess.Principal.Id));
        }

        [Fact]
        public void LastCreateBatchThatCannotBeSentCountsTowardTheErrorLimit()
        {
            var source = FakeProxy.Create(Meta.Entity("account"));
            source.Query = q => new EntityCollection { Entities = { new Entity("account", Guid.NewGuid()) { ["name"] = "Contoso" } } };
            var target = FakeProxy.Create(Meta.Entity("account"));
            // Every send times out, so the last create batch fails at finish.
            target.Respond = r => throw new TimeoutException();
            // With ExceptionBreak 0, one failed batch is enough to abort the create.
            var plugin = NewPlugin(source, target, "<ExceptionBreak>0</ExceptionBreak>");
            plugin.Tools.Entities.RemoveAll(e => e != "account");

            // A failure in the final batch, sent at finish, must still count toward the limit.
            Assert.Equal("Create was aborted due to too many Errors", Assert.Throws<Exception>(() => plugin.CreateEntities()).Message);
        }

        [Fact]
        public void LastUpdateBatchThatCannotBeSentIsReported()
        {
            var account = Guid.NewGuid();
            var source = FakeProxy.Create(Meta.Entity("systemuser"), Meta.Entity("account"));
            source.Query = q => ((QueryExpression)q).EntityName == "account" ? new EntityCollection { Entities = { new Entity("account", account) } } : new EntityCollection();
            var target = FakeProxy.Create(Meta.Entity("systemuser"), Meta.Entity("account"));
            target.Respond = r => throw new TimeoutException();
            var errors = new List<string>();
            // Errors reach the test through the logError callback.
            var plugin = NewPlugin(source, target, "<ExceptionBreak>0</ExceptionBreak>", errors.Add);
            plugin.Tools.UpdateEntities = new List<string> { "account" };
            plugin.SourceCrm.ChangeInformation.Add(new ChangeInformation(new Entity("account", account)));

            // The failed final update batch is logged rather than thrown.
            plugin.UpdateEntities();

            Assert.Contains(errors, e => e.StartsWith("Error during finish of batcher"));
        }

        [Fact]
        public void MissingRolesAreMappedByNameInTheirBusinessUnitAndMappedRolesKeepTheirTarget()
        {
            Guid unit = Guid.NewGuid(), sales = Guid.NewGuid(), service = Guid.NewGuid(), createdSales = Guid.NewGuid(), targetService = Guid.NewGuid();
            // All roles share one business unit, so matching by name is within that unit.
            Entity Role(Guid id, string name) => new Entity("role", id) { ["name"] = name, ["businessunitid"] = new EntityReference("businessunit", unit) };
            var target = FakeProxy.Create(Meta.Entity("role"));
            // The target has Sales under another id, and Service.
            target.Query = q => new EntityCollection { Entities = { Role(Guid.NewGuid(), "Sales"), Role(targetService, "Service") } };
            var plugin = NewPlugin(FakeProxy.Create(), target);
            plugin.SourceCrm.ChangeInformation.AddRange(new EntityCollection(new List<Entity> { Role(sales, "Sales"), Role(service, "Service") }), Tools.ExtendedAttributes["role"]);
            // Sales is already mapped and must keep that target even though a role of the same
            // name exists.
            plugin.Tools.EntityMapping[sales] = new EntityReference("role", createdSales);

            plugin.AddMissingRoles();

            Assert.Equal(createdSales, plugin.Tools.EntityMapping[sales].Id);
            // Service had no mapping and takes the target role with the same name in its unit.
            Assert.Equal(targetService, plugin.Tools.EntityMapping[service].Id);
        }

        [Fact]
        public void PersonalViewsAreUpdatedAsTheirMappedOwnerAndLaterCallsAsTheCallerAgain()
        {
            Guid view = Guid.NewGuid(), owner = Guid.NewGuid(), mappedOwner = Guid.NewGuid();
            EntityMetadata[] Metadata() => new[] { Meta.Entity("systemuser"), Meta.Entity("userquery").Set("PrimaryIdAttribute", "userqueryid") };
            var source = FakeProxy.Create(Metadata());
            source.Query = q => ((QueryExpression)q).EntityName == "systemuser"
                ? new EntityCollection { Entities = { new Entity("systemuser", owner) { ["lastname"] = "Owner" } } }
                : new EntityCollection { Entities = { new Entity("userquery", view) { ["ownerid"] = new EntityReference("systemuser", owner) } } };
            var target = FakeProxy.Create(Metadata());
            var sentAs = new List<Guid>();
            var respond = target.Respond;
            // Wraps the default Respond to record the caller id of each batch sent.
            target.Respond = r => { sentAs.Add(target.CallerId); return respond(r); };
            var plugin = NewPlugin(source, target);
            plugin.Tools.UpdateEntities = new List<string> { "userquery" };
            // The view's owner maps to mappedOwner, so the update is sent as that user.
            plugin.Tools.Configuration.UserMapping[owner] = mappedOwner;
            plugin.SourceCrm.ChangeInformation.Add(new ChangeInformation(new Entity("userquery", view)));

            plugin.UpdateEntities();

            // One batch, sent as the mapped owner rather than as the caller.
            Assert.Equal(new[] { mappedOwner }, sentAs);
            // Impersonation is undone once the update is done.
            Assert.Equal(Guid.Empty, target.CallerId);
        }
    }
}
