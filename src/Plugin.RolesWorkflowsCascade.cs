/*
 * Switches the target organization into and out of a state suited to data migration, and maps
 * source roles onto existing target roles. AddMissingRoles matches unmapped source roles by name
 * and business unit against roles already in the target, and records each match in
 * Tools.EntityMapping. DeactivateWorkflows saves the workflows it finds to a file before changing
 * their state, and ReactivateWorkflows later reads that file and deletes it. RemoveCascade saves
 * each selected relationship's cascade settings and sets Assign, Reparent, Share and Unshare to
 * NoCascade, and ReturnCascade restores them from the saved file. The two cascade methods build a
 * new Tools and ReceivingCrm, which the other methods read but never create.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CrmToOnlineExecutable
{
    /// <summary>
    /// Plugin which includes most of the logic for the CrmMigrationToolkit 
    /// </summary>
    public partial class Plugin
    {
        #region Operations 

        /// <summary>
        /// This function adds roles which are are not in the mapping file
        /// </summary>
        public void AddMissingRoles()
        {
            // Maps each source role without a mapping to a target role with the same name in the
            // matching business unit, so records that reference the role can resolve to an
            // existing target role rather than a new one.
            Tools.TracelogWrite("AdMissingRoles started", Tracing.FunctionCalls);

            //? Log Information
            _logInformation("Adding missing roles to entity mapping");
            _logInformation("Getting all roles from target system");

            //? Get all Roles from Target System

            Tools.TracelogWrite("Retrieving roles from target", Tracing.FunctionCalls);


            var progress = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);

            // Target roles are fetched once, so every source role below is matched against this
            // in-memory list by a linear scan and not by a server query.
            var targetRoles = ReceivingCrm.GetTargetEntityWithAttributes("role", _logInformation);

            Tools.TracelogWrite("Roles from Target retrieved", Tracing.FunctionCalls);

            //? Compare with entity mapping
            _logInformation("Comparing with other roles");

            foreach (var role in SourceCrm.ChangeInformation.FromEntity("role"))
            {
                //* If no field was found log 
                if (!role.ExtendedAttributes.ContainsKey("businessunitid") || !role.ExtendedAttributes.ContainsKey("name"))
                {
                    // Both name and business unit are needed for the match below, so a role
                    // missing either is skipped and stays unmapped.
                    Tools.TracelogWrite("No attributes were found on role", EntryType.Warning, Tracing.Data);
                    continue;
                }

                //*Get bu which id has to be checked
                var businessUnit = (EntityReference)role.ExtendedAttributes["businessunitid"];
                // The source business unit is first translated to its target counterpart. If it
                // has no mapping, the source id is compared as is, so a match is only found when a
                // target business unit carries that same id.
                if (Tools.EntityMapping.ContainsKey(businessUnit.Id))
                {
                    businessUnit = Tools.EntityMapping[businessUnit.Id];
                }

                //* Check if there is a role in target with the same name in the bu
                var targetRole = targetRoles.FirstOrDefault(
                    (r) => r.ExtendedAttributes.ContainsKey("name") &&
                            r.ExtendedAttributes.ContainsKey("businessunitid") &&
                            r.ExtendedAttributes["name"].Equals(role.ExtendedAttributes["name"]) &&
                            ((EntityReference)r.ExtendedAttributes["businessunitid"]).Id == businessUnit.Id);

                //*if not continue
                if (targetRole == null || Tools.EntityMapping.ContainsKey(role.ItemReference.Id))
                {
                    // No target role with that name in that business unit means the entry stays
                    // unmapped; a role that is already mapped keeps its mapping.
                    continue;
                }

                //* Add to list
                Tools.TracelogWrite("Role will be added to EntityMapping", Tracing.Data);
                // Already-mapped roles were skipped above, so this only adds new keys. For
                // example, a source role named Sales in a business unit mapped to target unit B
                // gets the id of the target's Sales role in B.
                Tools.EntityMapping[role.ItemReference.Id] = targetRole.ItemReference;
            }

            _logInformation("Missing roles were added");
            Tools.TracelogWrite("AddMissingRoles ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Deactivates all workflows in the organization
        /// To use this step it is necessary to remove cascade before
        /// </summary>
        public void DeactivateWorkflows(IOrganizationService service)
        {
            Tools.TracelogWrite("Deactivate Workflows started", Tracing.FunctionCalls);

            //*Retrieve Workflows from Service
            Tools.TracelogWrite("Retrieving Workflows from system", Tracing.ServerCalls);
            // Only customizable workflows without a parent workflow, whose status code is not 1
            // and whose category is not 2, are fetched. The name column is requested because the
            // trace and error messages below print it.
            var query = new QueryExpression("workflow")
            {
                ColumnSet = new ColumnSet("name"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                    {
                        new ConditionExpression("iscustomizable", ConditionOperator.Equal, true),
                        new ConditionExpression("statuscode", ConditionOperator.NotEqual, 1),
                        new ConditionExpression("category", ConditionOperator.NotEqual, 2),
                        new ConditionExpression("parentworkflowid", ConditionOperator.Null),
                    },
                },
            };

            EntityCollection workflows;
            try
            {
                // A failed query is traced and rethrown unchanged. Nothing has been written or
                // deactivated at that point, so the target is left as it was.
                workflows = service.RetrieveMultiple(query);
            }
            catch (Exception ex)
            {
                Tools.TracelogWrite(string.Format("Could not retireve Workflows from System: {0}", ex.Message), EntryType.Error, Tracing.FunctionCalls);
                throw;
            }
            Tools.TracelogWrite("Workflows were retreived", Tracing.ServerCalls);

            //*Write workflows into file
            Tools.TracelogWrite("Saving ids from the Workflows", Tracing.Data);
            // The ids are saved before any state change, so the file lists every retrieved
            // workflow, including ones whose deactivation fails below. ReactivateWorkflows reads
            // this file.
            Tools.WriteChangedWorkflows(workflows);

            //*Deactivate all workflows
            Tools.TracelogWrite("Deactivating Workflows", Tracing.Data);
            foreach (var workflow in workflows.Entities)
            {
                Tools.TracelogWrite(string.Format("Deactivating workflow {0} with id {1}", workflow["name"], workflow.Id), Tracing.Data);
                // State 0 with status 1 is applied. Since the query above excludes status code 1,
                // a workflow changed here is not fetched again by a second run, and the saved file
                // is overwritten with only the rest.
                var setStateRequest = new SetStateRequest()
                {
                    EntityMoniker = workflow.ToEntityReference(),
                    Status = new OptionSetValue(1),
                    State = new OptionSetValue(0),
                };
                try
                {
                    service.Execute(setStateRequest);
                }
                catch (Exception ex)
                {

                    // A failure on one workflow is logged and the loop goes on, so the remaining
                    // workflows are still deactivated.
                    Tools.TracelogWrite(string.Format("Error during deactivating workflow with id {0} and name {1}: {2}", workflow.Id, workflow["name"], ex.Message), EntryType.Error, Tracing.ServerCalls);
                    _logError(string.Format("Error during deactivating workflow with id {0} and name {1}: {2}", workflow.Id, workflow["name"], ex.Message));
                }

            }

            Tools.TracelogWrite("Deacivate Workflows ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Reactivates the workflows found at the workflows.csv file
        /// </summary>
        public void ReactivateWorkflows(IOrganizationService service)
        {
            Tools.TracelogWrite("ReactivateWorkflows started", Tracing.FunctionCalls);

            Tools.TracelogWrite("Retrieving Workflows from File", Tracing.Data);
            // References come only from the file written by DeactivateWorkflows, not from a new
            // query, so only workflows this tool changed are reactivated.
            var changedWorkflows = Tools.ReadChangedWorkflows();
            Tools.TracelogWrite(String.Format("Got {0} references", changedWorkflows.Count), Tracing.Data);

            foreach (var workflow in changedWorkflows)
            {
                // State 1 with status 2 is applied to each saved reference. Errors are logged per
                // workflow and do not stop the loop.
                var setStateRequest = new SetStateRequest()
                {
                    EntityMoniker = workflow,
                    Status = new OptionSetValue(2),
                    State = new OptionSetValue(1),
                };
                try
                {
                    service.Execute(setStateRequest);
                }
                catch (Exception ex)
                {
                    Tools.TracelogWrite(string.Format("Error during reacitvating workflow {0}: {1}", workflow.Id, ex.Message), EntryType.Error, Tracing.ServerCalls);
                    _logError(string.Format("Error during reacitvating workflow {0}: {1}", workflow.Id, ex.Message));
                }
            }

            // The file is deleted after the loop whether or not every reactivation succeeded, so
            // workflows that failed here are not retried by a later run.
            var filename = Path.Combine(Tools.ConfigPath, "workflows.csv");

            if (File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                    Tools.TracelogWrite("workflows.csv deleted", Tracing.FunctionCalls);
                }
                catch (Exception ex)
                {
                    // A failed delete is only logged. The file then remains and a later run would
                    // reactivate the same workflows again.
                    Tools.TracelogWrite(string.Format("Error during deleting workflows.csv: {0}", ex.Message), EntryType.Error, Tracing.ServerCalls);
                    _logError(string.Format("Error during deleting workflows.csv: {0}", ex.Message));
                }
            }

            Tools.TracelogWrite("ReactivateWorkflows ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Removes Cascade deletes for the entities 
        /// Must be executed before any migration
        /// </summary>
        public void RemoveCascade()
        {
            try
            {
                // This call runs on the Tools instance held before this method, which is replaced
                // a few lines below. A null Tools here ends in the catch block, whose calls use
                // null-conditional access.
                Tools.CreateDirectories();

                //? Load Configuration
                _logInformation("Loading Configuration");

                var config = new Config(_oldServiceLogin, _newServiceLogin);

                _logInformation("Configuration loaded");

                Tools = new Tools(config);
                Tools.TracelogWrite("RemoveCascade started", Tracing.FunctionCalls);

                //? Connect to Organization Service
            
                //*Get Organisation Service
                if (_newServiceLogin.IsEmpty)
                {
                    _logInformation("Getting Target Service from Config");
                    _newService = config.ReceivedOrganizationService;
                }
                else
                {
                    _logInformation("Creating OrganizationService for Target System");
                    _newService = Tools.CreateOrganizationService(_newServiceLogin);
                }

                // ReceivingCrm is stored on the class, so AddMissingRoles later works against this
                // same target connection.
                ReceivingCrm = new ReceivingCrmConnection(_newService, Tools);

                //*Target Connection test
                try
                {
                    Tools.TracelogWrite("Checking Connection to RecievingCrm", Tracing.ServerCalls);
                    _logInformation("Execute WhoAmIRequest for Target System");
                    // WhoAmI both tests the connection and stores the caller's user id. Any
                    // failure is replaced by a generic message, which the outer catch reports.
                    ReceivingCrm.CallerId = ((WhoAmIResponse)ReceivingCrm.OrganizationService.Execute(new WhoAmIRequest())).UserId;
                }
                catch (Exception)
                {
                    throw new Exception("Could not connect to Target System");
                }

                //? Get Metedata
                _logInformation("Retrieving Metadata from System");
                var metadata = ReceivingCrm.RetrieveAllEntities();

                //? Get Relationships of entities
                Tools.TracelogWrite("Getting all Relationships", Tracing.Data);
                // Relationships are taken from entities whose ownership is not OrganizationOwned
                // or None and which are not report. Duplicates as judged by
                // OneToManyRelationshipComparer are dropped, so each relationship is updated once.
                // ReturnCascade repeats this exact query so it finds the same set.
                var relations = metadata
                    .Where(m => !(m.OwnershipType == OwnershipTypes.OrganizationOwned || m.OwnershipType == OwnershipTypes.None || m.LogicalName == "report"))
                    .SelectMany(m => m.OneToManyRelationships)
                    .Distinct(new OneToManyRelationshipComparer())
                    .Where(r =>
                    {
                        // The referencing entity must appear in the retrieved metadata; otherwise
                        // refType is null and the relationship is dropped. The relationship must
                        // also be customizable.
                        var refType = metadata.FirstOrDefault(m => m.LogicalName == r.ReferencingEntity)?.OwnershipType;
                        if (!(refType != null && r.IsCustomizable.Value))
                        {
                            return false;
                        }

                        // Only managed relationships whose referencing entity is not report pass
                        // this step.
                        if (!(r.IsManaged.Value && r.ReferencingEntity != "report"))
                        {
                            return false;
                        }

                        // A relationship is kept only when its referencing entity is owned by a
                        // user or team. For example, a relationship to a BusinessParented entity
                        // is dropped even when the referenced entity is user-owned.
                        return !new OwnershipTypes[3] { OwnershipTypes.OrganizationOwned, OwnershipTypes.None, OwnershipTypes.BusinessParented }.Contains(refType.Value);
                    }).ToList();

                //?Write Migration File
                Tools.WriteCascadeConfiguration(relations);

                //? Change Configuration
                _logInformation("Metadata was found");
                // The handler sends the update requests to the target and raises BatchSentEvent
                // per batch. The subscription below logs faulted responses.
                var handler = new BatchHandler(ReceivingCrm.OrganizationService, Tools, 5);
                handler.BatchSentEvent += RelationshipChangeBatchExecutedHandler;
                var progress = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);

                //*Setting counters on 0
                progress.TotalOnEntity = relations.Count;
                progress.EntityDescription = $"Beziehungen entkaskadieren: {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                // The counter counts requests queued with the handler, not ones already confirmed
                // by the server.
                int batchCounter = 0;
                foreach (var relation in relations)
                {
                    Tools.TracelogWrite(string.Format("Decascading relationship {0}", relation.SchemaName), Tracing.Data);

                    //*Setting cascade configuration to NoCascade
                    var conf = new CascadeConfiguration()
                    {
                        Assign = CascadeType.NoCascade,
                        Reparent = CascadeType.NoCascade,
                        Share = CascadeType.NoCascade,
                        Unshare = CascadeType.NoCascade,
                    };
                    // The saved cascade file was written before this loop, so it keeps the
                    // original values even though this in-memory copy is overwritten here.
                    relation.CascadeConfiguration = conf;

                    // The request carries only the cascade settings, metadata id and schema name.
                    // Labels are not sent, so MergeLabels is false. Cascade kinds other than the
                    // four set above stay unset in the request.
                    var request = new UpdateRelationshipRequest
                    {
                        MergeLabels = false,
                        Relationship = new OneToManyRelationshipMetadata()
                        {
                            CascadeConfiguration = conf,
                            MetadataId = relation.MetadataId,
                            SchemaName = relation.SchemaName,
                        },
                    };
                    // Update the relationship definition.
                    handler.Add(request);
                    batchCounter++;
                    // The progress display is refreshed every tenth relationship. With 23
                    // relationships it shows 10 and 20, and then 23 after the loop.
                    if (batchCounter % 10 == 0)
                    {
                        Tools.TracelogWrite(string.Format("{0} Reltionships finished", batchCounter), Tracing.Data);
                        progress.CurrentOnEntity = batchCounter;
                        progress.EntityDescription = $"Beziehungen entkaskadieren: {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                    }
                }
                progress.CurrentOnEntity = batchCounter;
                progress.EntityDescription = $"Beziehungen entkaskadieren: {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                // Finish is called only once every request has been added to the handler.
                handler.Finish();

                _logInformation("Removing Cascade finished");
                Tools.TracelogWrite("RemoveCascade ended", Tracing.FunctionCalls);
                // FinishWrite and the ended event also run in the catch block, so the window is
                // told the job ended on success and on failure alike.
                Tools.FinishWrite();
                RaiseExecutionEndedEvent();
            }
            catch (Exception e)
            {
                // A failed connection or request ends the job with its message instead of
                // ending the program, and the window gets its controls back.
                Tools?.TracelogWrite($"Execution error: {e}", EntryType.Error, Tracing.All);
                _logError($"Execution error: {e.Message}");
                Tools?.FinishWrite();
                RaiseExecutionEndedEvent();
            }
        }

        /// <summary>
        /// Logs whether relationship update was successful
        /// </summary>
        public void RelationshipChangeBatchExecutedHandler(BatchHandler batcher, SendBatchEventArgs args)
        {
            // Only faulted responses are logged, with the short message to the user log and
            // message plus trace text to the trace log. Successes produce no entry, and nothing is
            // rethrown, so later batches still run.
            Tools.TracelogWrite("RelationshipChangeBatchExecutedHandler started", Tracing.FunctionCalls);
            //*If faults occured log them
            if (args.HasFault)
            {
                Tools.TracelogWrite("Error occured during Update of relationship", EntryType.Error, Tracing.ServerCalls);

                foreach (var r in args.Responses.Where(r => r.Fault != null))
                {
                    _logError(String.Format("Error on relationship update of: {0}", r.Fault.Message));
                    Tools.TracelogWrite(string.Format("Error on Update of relationship: {0} \n {1}", r.Fault.Message, r.Fault.TraceText), EntryType.Error, Tracing.ServerCalls);
                }
            }
        }

        /// <summary>
        /// Returns the cascade on all files
        /// </summary>
        public void ReturnCascade()
        {
            try
            {
                // As in RemoveCascade, this call runs on the Tools instance held before this
                // method, and a null instance lands in the catch block.
                Tools.CreateDirectories();

                //? Load Configuration
                _logInformation("Loading Configuration");

                var config = new Config(_oldServiceLogin, _newServiceLogin);

                _logInformation("Configuration loaded");

                Tools = new Tools(config);

                Tools.TracelogWrite("ReturnCascade started", Tracing.FunctionCalls);
                //? Connecto to Organization Service
                if (_newServiceLogin.IsEmpty)
                {
                    _logInformation("Getting Target Service from Config");
                    _newService = config.ReceivedOrganizationService;
                }
                else
                {
                    _logInformation("Creating OrganizationService for Target System");
                    _newService = Tools.CreateOrganizationService(_newServiceLogin);
                }

                // The target connection and WhoAmI check mirror RemoveCascade, so ReceivingCrm is
                // replaced on each call.
                ReceivingCrm = new ReceivingCrmConnection(_newService, Tools);

                //*Target Connection test
                try
                {
                    Tools.TracelogWrite("Checking Connection to RecievingCrm", Tracing.ServerCalls);
                    _logInformation("Execute WhoAmIRequest for Target System");
                    ReceivingCrm.CallerId = ((WhoAmIResponse)ReceivingCrm.OrganizationService.Execute(new WhoAmIRequest())).UserId;
                }
                catch (Exception)
                {
                    throw new Exception("Could not connect to Target System");
                }

                //? Get Metedata
                _logInformation("Retrieving Metadata from System");
                var metadata = ReceivingCrm.RetrieveAllEntities();

                //? Get Relationships of entities
                Tools.TracelogWrite("Getting all Relationships", Tracing.Data);
                // This filter must stay identical to the one in RemoveCascade. Saved
                // configurations are looked up by schema name, and a relationship outside the
                // saved set finds no entry.
                var relations = metadata
                    .Where(m => !(m.OwnershipType == OwnershipTypes.OrganizationOwned || m.OwnershipType == OwnershipTypes.None || m.LogicalName == "report"))
                    .SelectMany(m => m.OneToManyRelationships)
                    .Distinct(new OneToManyRelationshipComparer())
                    .Where(r =>
                    {
                        var refType = metadata.FirstOrDefault(m => m.LogicalName == r.ReferencingEntity)?.OwnershipType;
                        if (!(refType != null && r.IsCustomizable.Value))
                        {
                            return false;
                        }

                        if (!(r.IsManaged.Value && r.ReferencingEntity != "report"))
                        {
                            return false;
                        }

                        return !new OwnershipTypes[3] { OwnershipTypes.OrganizationOwned, OwnershipTypes.None, OwnershipTypes.BusinessParented }.Contains(refType.Value);
                    }).ToList();

                //?Reading CascadeConfiguration
                Dictionary<string, CascadeConfiguration> configurations;
                try
                {
                    // If the saved file cannot be read, the method logs the error, closes the
                    // trace, raises the ended event and returns before any relationship is
                    // changed.
                    configurations = Tools.ReadCascadeConfiguration();
                }
                catch (Exception ex)
                {
                    _logError("Could not read Configuration: " + ex.Message);
                    Tools.TracelogWrite(string.Format("Configuration was not read: {0}", ex.Message + Environment.NewLine + ex.StackTrace), EntryType.Error, Tracing.FileAccess);
                    Tools.FinishWrite();
                    RaiseExecutionEndedEvent();
                    return;
                }

                //? Change Relationship Cascade
            
                var handler = new BatchHandler(ReceivingCrm.OrganizationService, Tools, 10);
                handler.BatchSentEvent += RelationshipChangeBatchExecutedHandler;
                var progress = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter) { TotalOnEntity = relations.Count };
                progress.EntityDescription = $"Beziehungen wiederherstellen: {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                int batchCounter = 0;
                foreach (var relation in relations)
                {
                    Tools.TracelogWrite(string.Format("Cascading relationship {0}", relation.SchemaName), Tracing.Data);
                    // A relationship without a saved entry is skipped and not counted, so progress
                    // can end below the total. With 50 relationships and 3 unsaved, the display
                    // ends at 47 / 50.
                    if (!configurations.ContainsKey(relation.SchemaName))
                    {
                        Tools.TracelogWrite(string.Format("Configuration for relationship {0} was not found", relation.SchemaName), EntryType.Warning, Tracing.Data);
                        continue;
                    }

                    // MergeLabels is true here, unlike in RemoveCascade. The cascade settings come
                    // straight from the saved file for this schema name.
                    var request = new UpdateRelationshipRequest
                    {
                        MergeLabels = true,
                        // Set the Relationship ID.
                        Relationship = new OneToManyRelationshipMetadata()
                        {
                            CascadeConfiguration = configurations[relation.SchemaName],
                            SchemaName = relation.SchemaName,
                            MetadataId = relation.MetadataId,
                        },
                    };
                    // Update the relationship definition.
                    handler.Add(request);
                    batchCounter++;
                    if (batchCounter % 10 == 0)
                    {
                        Tools.TracelogWrite(string.Format("{0} Reltionships finished", batchCounter), Tracing.Data);
                        progress.CurrentOnEntity = batchCounter;
                        progress.EntityDescription = $"Beziehungen wiederherstellen: {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                    }
                }
                progress.CurrentOnEntity = batchCounter;
                progress.EntityDescription = $"Beziehungen wiederherstellen: {progress.CurrentOnEntity} / {progress.TotalOnEntity}";
                handler.Finish();

                // The saved file is deleted once all requests have been added, even if some
                // batches reported faults, so a later ReturnCascade has no configuration to read.
                Tools.DeleteCascadeConfiguration();
                Tools.TracelogWrite("ReturnCascade ended", Tracing.FunctionCalls);
                Tools.FinishWrite();
                RaiseExecutionEndedEvent();
            }
            catch (Exception e)
            {
                // Any failure after the configuration was read ends here. The cascade file is then
                // kept, because DeleteCascadeConfiguration was not reached.
                Tools?.TracelogWrite($"Execution error: {e}", EntryType.Error, Tracing.All);
                _logError($"Execution error: {e.Message}");
                Tools?.FinishWrite();
                RaiseExecutionEndedEvent();
            }
        }

        #endregion

    }
}
