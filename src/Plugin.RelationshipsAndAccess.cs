/*
 * Copies many-to-many associations, marketing list memberships, access team memberships and record
 * shares from SourceCrm to ReceivingCrm. In each phase the same entries are read from both systems
 * in parallel, and the source ids are rewritten through Tools.EntityMapping. The code then keeps
 * only the source entries that the target does not already have, and turns each one into a
 * request. AssociateRelationShips runs three steps in order: the N:N relationships, then the
 * listmember relationship, then access teams when "teamtemplate" is among Tools.Entities. Its
 * access team step reuses the general batch handler from the relationship step. GrantAllAccess
 * follows the same read, remap and difference pattern for principal object access records. Both
 * methods report through a ProgressTracker, and every batch handler raises BatchSentEvent into the
 * shared HandleBatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable
{
    public partial class Plugin
    {
        /// <summary>
        /// Associates all entities with each other
        /// </summary>
        public void AssociateRelationShips()
        {
            Tools.TracelogWrite("AssociateRelationships started", Tracing.FunctionCalls);
            _logInformation("======== Associating entities ========");
            // The tracker is built from the same four callbacks in both methods, so the entity and
            // data counters set below drive the shared progress display.
            var progress = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);
            // Three separate handlers let campaign-related requests be kept apart from all other
            // associations and finished after them; the access team step further down reuses
            // connBatch.
            var connBatch = new BatchHandler(ReceivingCrm.OrganizationService, Tools);
            var campaignCampaignActivityBatch = new BatchHandler(ReceivingCrm.OrganizationService, Tools);
            var campaignActivityBatch = new BatchHandler(ReceivingCrm.OrganizationService, Tools);
            connBatch.BatchSentEvent += HandleBatcher;
            campaignCampaignActivityBatch.BatchSentEvent += HandleBatcher;
            campaignActivityBatch.BatchSentEvent += HandleBatcher;
            // Entities listed in Configuration.ExcludedEntities are dropped here, so any
            // relationship touching them is filtered out below.
            var viableEntities = Tools.Entities.Where(s => !Tools.Configuration.ExcludedEntities.Contains(s)).ToList();
            _logInformation("Getting all Relationships");
            Tools.TracelogWrite("Getting Data of Relationships", Tracing.Data);
            // Each N:N relationship is listed in the metadata of both entities it joins, so
            // RelationshipComparer collapses the copies; a relationship is kept only if both sides
            // are viable and its intersect entity is not excluded.
            var relations =
                SourceCrm.RetrieveAllEntities()
                    .SelectMany(e => e.ManyToManyRelationships)
                    .Distinct(new RelationshipComparer())
                    .Where(r => viableEntities.Contains(r.Entity1LogicalName) && viableEntities.Contains(r.Entity2LogicalName) && !Tools.Configuration.ExcludedEntities.Contains(r.IntersectEntityName))
                    .ToList();
            // The total leaves out relationships named in Tools.ExcludedRelationships, matching
            // the loop filter below, while the trace line after it reports the count before that
            // filter.
            progress.TotalOnEntity = relations.Count(r => !Tools.ExcludedRelationships.Contains(r.IntersectEntityName));
            Tools.TracelogWrite($"{relations.Count} relationships need to be imported", Tracing.Data);

            foreach (var relation in relations.Where(r => !Tools.ExcludedRelationships.Contains(r.IntersectEntityName)))
            {
                progress.EntityDescription = $"Checking relationship {relation.SchemaName}  -  {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                _logInformation($"Importing relationship {relation.SchemaName}");
                Tools.TracelogWrite("====================================", Tracing.Data);
                Tools.TracelogWrite($"Importing Relationship {relation.SchemaName}", Tracing.Data);
                _logInformation($"Retrieving {relation.IntersectEntityName} entity from source & target system");
                Tools.TracelogWrite("Calling relationship collection", Tracing.Data);
                // Target and source entries are fetched concurrently; Task.WaitAll blocks until
                // both are done and rethrows a failure from either as an AggregateException.
                var taskTarget = Task.Factory.StartNew(() => ReceivingCrm.GetRelationshipEntries(relation));
                var taskSource = Task.Factory.StartNew(() => SourceCrm.GetRelationshipEntries(relation));
                Task.WaitAll(taskSource, taskTarget);
                var target = taskTarget.Result;
                var source = taskSource.Result;
                Tools.TracelogWrite($"Got {source.Count} entires from source system", Tracing.Data);

                Tools.TracelogWrite("Modifying source collection with Entitymapping", Tracing.Data);
                // The null metadata only selects a constructor overload, because this collection
                // serves purely as a list of entries to drop from source.
                var remove = new RelationshipInformationCollection((ManyToManyRelationshipMetadata)null);
                foreach (var rel in source)
                {
                    // For team membership, an entry is dropped only when neither reference id is a
                    // key in UserMapping; the check runs on source ids, before the remapping below
                    // replaces them.
                    if (relation.SchemaName == "teammembership_association" && !Tools.Configuration.UserMapping.ContainsKey(rel.Reference1.Id) && !Tools.Configuration.UserMapping.ContainsKey(rel.Reference2.Id))
                    {
                        Tools.TracelogWrite($"Marked {rel.Reference1.Id} connection for remove because {rel.Reference2.Id} is not in UserMapping", Tracing.Data);
                        remove.Add(rel);
                    }
                    // Each side is replaced independently, and an id with no mapping keeps its
                    // source reference, so an entry can end up with one mapped and one unmapped
                    // side.
                    if (Tools.EntityMapping.ContainsKey(rel.Reference1.Id))
                        rel.Reference1 = Tools.EntityMapping[rel.Reference1.Id];
                    if (Tools.EntityMapping.ContainsKey(rel.Reference2.Id))
                        rel.Reference2 = Tools.EntityMapping[rel.Reference2.Id];
                }
                // Entries are collected first and removed after the loop so that source is not
                // changed while it is being enumerated.
                foreach (var rel in remove)
                {
                    Tools.TracelogWrite($"Remove team {rel.Reference1.Id} from realationship collection", Tracing.Data);
                    source.Remove(rel);
                }
                Tools.TracelogWrite("Modification complete", Tracing.Data);

                Tools.TracelogWrite("Extracting the duplicates for insert", Tracing.Data);
                // Despite its name, this holds the source entries that have no equal in target
                // under RelationshipInformationComparer, which means the associations still to be
                // created.
                var duplicates = new RelationshipInformationCollection(source.Except(target, new RelationshipInformationComparer()), relation);
                progress.TotalOnData = duplicates.Count;

                // The counter below grows by the full BatchSize per partition, so it can overshoot
                // on a short last partition: with 250 entries and a size of 100 it reads 100, 200,
                // 300 before the later assignment sets it back to 250.
                foreach (var singleElements in duplicates.Partition(Tools.Configuration.BatchSize))
                {
                    Tools.TracelogWrite("Inserting Batch of Relationships", Tracing.Data);
                    foreach (var singleObject in singleElements.ToList())
                    {
                        // Campaign is tested first, so a pair with a campaign on either side goes
                        // only into the campaign batch, even when the other side is a
                        // campaignactivity.
                        if (singleObject.Reference1.LogicalName == "campaign" || singleObject.Reference2.LogicalName == "campaign")
                        {
                            campaignCampaignActivityBatch.Add(singleObject.ToCampaignRequest(ReceivingCrm.OrganizationService));
                            continue;
                        }
                        // A campaignactivity pair is queued twice: once as a campaign request and
                        // once more in its own batch, which is finished last.
                        if (singleObject.Reference1.LogicalName == "campaignactivity" || singleObject.Reference2.LogicalName == "campaignactivity")
                        {
                            campaignCampaignActivityBatch.Add(singleObject.ToCampaignRequest(ReceivingCrm.OrganizationService));
                            campaignActivityBatch.Add(singleObject.ToCampaignActivityRequest());
                            continue;
                        }
                        connBatch.Add(singleObject.ToRequest());
                    }
                    progress.CurrentOnData += Tools.Configuration.BatchSize;
                    Tools.TracelogWrite("New Batch was Inserted", Tracing.Data);
                }

                Tools.TracelogWrite("Clearing Batcher", Tracing.Data);
                progress.RefreshDataView();
                // The general batch is finished once per relationship, but the two campaign
                // batches are finished only when they hold requests.
                connBatch.Finish();
                if (campaignCampaignActivityBatch.Count > 0)
                {
                    progress.RefreshDataView();
                    campaignCampaignActivityBatch.Finish();
                }
                if (campaignActivityBatch.Count > 0)
                {
                    progress.RefreshDataView();
                    campaignActivityBatch.Finish();
                }
                // This resets any overshoot from the per-partition increments to the exact total
                // before the next relationship starts.
                progress.CurrentOnData = progress.TotalOnData;
                _logInformation($"{relation.SchemaName} was finished");
                progress.CurrentOnEntity++;
                Tools.TracelogWrite($"Finished {relation.SchemaName} in Associate", Tracing.Data);
            }
            // The entity counter moves one step past the last relationship, and the marketing list
            // descriptions below show that position.
            progress.CurrentOnEntity++;

            _logInformation("Relationships finished");

            _logInformation("Adding data sets to the marketing lists");
            // The list member relationship is picked from the full relations list, not the list
            // filtered by ExcludedRelationships, and the name is matched without regard to case.
            var listMembers = relations.FirstOrDefault(r => r.IntersectEntityName.ToLower() == "listmember");
            if (listMembers != null)
            {
                _logInformation("Retrieving ListMembers in parallel");
                Tools.TracelogWrite("Retrieving Marketing list connections in parallel", Tracing.Data);
                var targetTask = Task.Factory.StartNew(() => ReceivingCrm.GetRelationshipEntries(listMembers));
                var sourceTask = Task.Factory.StartNew(() => SourceCrm.GetRelationshipEntries(listMembers));
                Task.WaitAll(targetTask,sourceTask);
                var target = targetTask.Result;
                Tools.TracelogWrite($"Recieved {target.Count} entries for target", Tracing.Data);
                var source = sourceTask.Result;
                Tools.TracelogWrite($"Got {source.Count} entires from source system", Tracing.Data);

                Tools.TracelogWrite("Modifying source collection with Entitymapping", Tracing.Data);
                foreach (var rel in source)
                {
                    // A reference with no mapping that points to a systemuser is given the caller
                    // id of ReceivingCrm instead; any other unmapped reference keeps its source
                    // id.
                    if (Tools.EntityMapping.ContainsKey(rel.Reference1.Id))
                        rel.Reference1 = Tools.EntityMapping[rel.Reference1.Id];
                    else if (rel.Reference1.LogicalName == "systemuser")
                        rel.Reference1.Id = ReceivingCrm.CallerId;

                    if (Tools.EntityMapping.ContainsKey(rel.Reference2.Id))
                        rel.Reference2 = Tools.EntityMapping[rel.Reference2.Id];
                    else if (rel.Reference2.LogicalName == "systemuser")
                        rel.Reference2.Id = ReceivingCrm.CallerId;
                }
                // As in the relationship loop, only source memberships that have no equal in the
                // target are inserted.
                var inserts = new RelationshipInformationCollection(source.Except(target, new RelationshipInformationComparer()), listMembers);
                progress.TotalOnData = inserts.Count;
                _logInformation("Adding Members to List");
                Tools.TracelogWrite("Begin Adding Members to List", Tracing.Data);
                progress.EntityDescription = $"Checking ListMembers {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                // Entries are grouped by Reference1, which is taken as the list id; the Reference2
                // ids in each group become the members, so each list gets one request.
                foreach (var listGroup in inserts.GroupBy(r => r.Reference1.Id))
                {
                    Tools.TracelogWrite($"Adding to List with id {listGroup.Key}", Tracing.Data);
                    Tools.TracelogWrite("Building request", Tracing.Data);
                    var request = new AddListMembersListRequest
                    {
                        ListId = listGroup.Key,
                        MemberIds = listGroup.Select(ri => ri.Reference2.Id).ToArray()
                    };
                    // A failed list is logged, and the loop goes on with the next list rather than
                    // stopping the whole run.
                    try
                    {
                        Tools.TracelogWrite("Executing AddListMembersToList request on target", Tracing.ServerCalls);
                        ReceivingCrm.OrganizationService.Execute(request);
                        Tools.TracelogWrite("Executed AddListMembersToList request on target", Tracing.ServerCalls);
                    }
                    catch (Exception ex)
                    {
                        _logError($"Error during adding members to lists: {ex.Message}");
                        Tools.TracelogWrite($"Error during adding members to list {ex.Message}", EntryType.Error, Tracing.ServerCalls);
                    }
                    // Progress moves on by the size of the group whether or not the request
                    // succeeded.
                    progress.CurrentOnData += listGroup.Count();
                    progress.EntityDescription = $"Checking ListMembers {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                }
            }
            else
            {
                Tools.TracelogWrite("No relationship listmember was found", Tracing.Data);
            }
            Tools.TracelogWrite("Association auf N:N Relationships finished", Tracing.Data);

            Tools.TracelogWrite("Granting access to access team members", Tracing.Data);
            //Grant Access to Access Teams
            //first get all teamtemplates from source and target systems and compare them
            if (Tools.Entities.Contains("teamtemplate"))
            {
                Tools.TracelogWrite("Teamtemplates were retrieved", Tracing.Data);
                _logInformation("Retrieving accessteamsin parallel");
                // The two systems are again read concurrently, and both results are needed before
                // the comparison can start.
                var taskSource = Task.Factory.StartNew(() => SourceCrm.GetAccessTeamConnections());
                var taskTarget = Task.Factory.StartNew(() => ReceivingCrm.GetAccessTeamConnections());
                Task.WaitAll(taskTarget, taskSource);
                var source = taskSource.Result;
                _logInformation("Retrieving accessteams from target");
                var target = taskTarget.Result;
                Tools.TracelogWrite("Changing References in Source to new References", Tracing.Data);
                //change references in source
                var skipList = new List<RelationshipInformation>();
                foreach (var rel in source)
                {
                    // Reference1 is the user here; a connection is skipped when that user id is
                    // not a key in UserMapping, and this test uses the source id before any
                    // remapping.
                    if (!Tools.Configuration.UserMapping.ContainsKey(rel.Reference1.Id))
                    {
                        skipList.Add(rel);
                    }
                    if (Tools.EntityMapping.ContainsKey(rel.Reference1.Id))
                        rel.Reference1 = Tools.EntityMapping[rel.Reference1.Id];
                    if (Tools.EntityMapping.ContainsKey(rel.Reference2.Id))
                        rel.Reference2 = Tools.EntityMapping[rel.Reference2.Id];
                }
                foreach (var skip in skipList)
                {
                    source.Remove(skip);
                }

                Tools.TracelogWrite("Comparing the two collection for equality", Tracing.Data);
                // Only access team connections that have no equal in the target are granted.
                var changeableEntries = source.Except(target, new RelationshipInformationComparer())
                    .ToArray();
                Tools.TracelogWrite("Comparison was finsihed", Tracing.Data);

                //Extract the entitites which needs change in CtO privileges
                var changeableEntities = changeableEntries.SelectMany(ri => new[] { ri.Reference1.LogicalName, ri.Reference2.LogicalName }).Distinct().Where(s => s != "systemuser").ToList();
                Tools.TracelogWrite($"Setting priviliges for {changeableEntities.Count} entities", Tracing.Data);
                // The value returned here is passed to RemovePrivileges after the batch is
                // finished, so the extended privileges are in place while the queued requests are
                // handled.
                var privilege = ReceivingCrm.ExtendPrivileges(changeableEntities);

                // This step reuses TotalOnData and CurrentOnData, which the previous steps have
                // already changed.
                progress.TotalOnData = changeableEntries.Length;
                progress.DataDescription = $"Creating accessteams {progress.CurrentOnData} / {progress.TotalOnData}";
                foreach (var changeableEntry in changeableEntries)
                {
                    Tools.TracelogWrite($"Adding access connection to target {changeableEntry.Reference1.Id}, {changeableEntry.Reference2.LogicalName}: {changeableEntry.Reference2.Id}", Tracing.Data);
                    // Reference2 is the record and Reference1 the user, and the team template must
                    // be present in ExtendedAttributes as an EntityReference, or the cast throws.
                    var request = new AddUserToRecordTeamRequest
                    {
                        Record = changeableEntry.Reference2,
                        SystemUserId = changeableEntry.Reference1.Id,
                        TeamTemplateId = ((EntityReference)changeableEntry.ExtendedAttributes["teamtemplateid"]).Id
                    };
                    // These requests go into connBatch, which the relationship step has already
                    // finished for every relationship, so the handler is used again for a new set.
                    connBatch.Add(request);
                    progress.CurrentOnData++;
                }
                Tools.TracelogWrite("Finishing batcher for accessconnections", Tracing.Data);
                progress.RefreshDataView();
                connBatch.Finish();

                Tools.TracelogWrite("Removing privileges from CtO Role", Tracing.Data);
                // The privileges added at the start of this step are taken away again after all
                // access connections are queued and the batch is finished.
                ReceivingCrm.RemovePrivileges(privilege);
                _logInformation("Access connections resolved");
            }
            Tools.TracelogWrite("AssociateRelationships ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Copies record shares from source to target, adding a grant request for each share that
        /// the target lacks.
        /// </summary>
        public void GrantAllAccess()
        {
            Tools.TracelogWrite("GrantAllAccess started", Tracing.FunctionCalls);
            _logInformation("======== Granting Access to User ========");
            var progress = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);
            var batchHandler = new BatchHandler(ReceivingCrm.OrganizationService, Tools);
            batchHandler.BatchSentEvent += HandleBatcher;
            // Shares are counted as a single entity step, so the entity counter is set straight to
            // 1 of 1.
            progress.TotalOnEntity = 1;
            progress.CurrentOnEntity = 1;
            progress.EntityDescription = "Granting access";

            _logInformation("Retrieving shares from source & target system");
            var taskSource = Task.Factory.StartNew(() => SourceCrm.GetPrincipalObjectAccess());
            var taskTarget = Task.Factory.StartNew(() => ReceivingCrm.GetPrincipalObjectAccess());
            Task.WaitAll(taskSource, taskTarget);

            Tools.TracelogWrite("Modifying source shares with Entitymapping", Tracing.Data);
            // Object and principal are swapped for their target counterparts. An id that is not
            // in EntityMapping keeps its source value.
            foreach (var share in taskSource.Result.Entities)
            {
                // GetAttributeValue<Guid> returns Guid.Empty when a share has no such attribute;
                // that value is looked up in EntityMapping like any other id.
                foreach (var attribute in new[] { "objectid", "principalid" })
                {
                    if (Tools.EntityMapping.ContainsKey(share.GetAttributeValue<Guid>(attribute)))
                        share[attribute] = Tools.EntityMapping[share.GetAttributeValue<Guid>(attribute)].Id;
                }
            }

            // Only shares that are missing in target are granted.
            var grants = taskSource.Result.Entities.Except(taskTarget.Result.Entities, new PrincipalAccessComparer()).ToList();
            Tools.TracelogWrite($"{grants.Count} shares need to be granted", Tracing.Data);
            progress.TotalOnData = grants.Count;
            foreach (var grant in grants)
            {
                // ReceivingCrm.GrantAccess builds a request from the remapped share, and it is
                // queued in the batch here, not run at once.
                batchHandler.Add(ReceivingCrm.GrantAccess(grant));
                progress.CurrentOnData++;
                progress.DataDescription = $"Granting access {progress.CurrentOnData} / {progress.TotalOnData}";
            }

            progress.RefreshDataView();
            // Finishing the handler comes last, once every grant is queued, and the progress view
            // is refreshed just before it.
            batchHandler.Finish();
            _logInformation("Access was granted");
            Tools.TracelogWrite("GrantAllAccess ended", Tracing.FunctionCalls);
        }
    }
}
