/*
 * Copies records that are missing in the receiving CRM from the source CRM, one entity type at a
 * time, by queuing create requests in a BatchHandler whose batch results go to
 * ReceiveCreateBatchResult. For each type it reads source and target records in parallel and skips
 * records that already exist or are already mapped through Tools.EntityMapping. Several types are
 * resolved to existing target records instead of being created. Business units are reordered so a
 * unit is admitted only after its parent, and saved views and forms are created while
 * impersonating their mapped owner. Each type ends by flushing the batch and comparing an error
 * count with three percent of its source records. A type can only translate references through
 * mappings that earlier types in the loop have already written, so the order of Tools.Entities
 * affects the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Threading.Tasks;

namespace CrmToOnlineExecutable
{
    public partial class Plugin
    {
        /// <summary>
        /// Runs the whole create pass on the calling thread; only the two reads per entity type run
        /// as tasks. The run stops with an exception when source metadata is missing, when no root
        /// business unit is found, when a default team or a base unit cannot be found in the
        /// target, or when one type's error count exceeds its tolerance.
        /// </summary>
        public void CreateEntities()
        {
            _logInformation("======== Creating entities ========");
            Tools.TracelogWrite("CreateEntities called", Tracing.FunctionCalls);
            // The tracker receives the label, progress bar and counter callbacks, and setting its
            // properties below is how progress reaches the display. Skipped records are counted
            // through CurrentOnData just like created ones, and CreatedData counts only queued
            // creates.
            var tracker = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);

            // One BatchHandler serves every entity type. It is flushed with Finish at the end of
            // each type, and also after each owner group for user-level types, so requests queued
            // for one type are sent before the next type starts.
            var batchHandler = new BatchHandler(ReceivingCrm.OrganizationService, Tools);
            Tools.TracelogWrite(string.Format("BatchHandler initialized with {0}", batchHandler.BatchSize), Tracing.Data);

            // The handler is subscribed once before the loop, so ReceiveCreateBatchResult sees the
            // results of every batch this handler sends, including those sent by the final Finish
            // calls.
            batchHandler.BatchSentEvent += ReceiveCreateBatchResult;
            Tools.TracelogWrite("Attachted Event", Tracing.Data);

            // Types listed in ExcludedEntities are dropped here and the order of Tools.Entities is
            // kept. The remaining count becomes the total for the entity progress bar.
            var listOfEntitiesForCreateProcess = Tools.Entities.Where(s => !Tools.Configuration.ExcludedEntities.Contains(s)).ToList();
            Tools.TracelogWrite(string.Format("Entities in Create Porcess {0}", listOfEntitiesForCreateProcess.Count), Tracing.Data);

            // This total includes systemuser and incidentresolution, because those also advance
            // CurrentOnEntity even though nothing is created for them.
            tracker.TotalOnEntity = listOfEntitiesForCreateProcess.Count;
            foreach (var entityname in listOfEntitiesForCreateProcess)
            {
                tracker.EntityDescription = "Start Creating: " + entityname;
                Tools.TracelogWrite("====================================", Tracing.FunctionCalls | Tracing.Data);
                Tools.TracelogWrite($"Starting with entity {entityname}", Tracing.FunctionCalls | Tracing.Data);
                _logInformation(tracker.EntityDescription);

                // systemuser and incidentresolution are not created in this pass. They are counted
                // as done, and the loop moves on without reading any records. Every other type
                // must have source metadata, otherwise the whole run stops.
                switch (entityname)
                {
                    case "systemuser":
                        _logInformation(entityname + " will only be updated");
                        tracker.CurrentOnEntity++;
                        continue;
                    case "incidentresolution":
                        _logInformation(entityname + " will be set later");
                        tracker.CurrentOnEntity++;
                        continue;
                    default:
                        if (SourceCrm.GetEntityMetadata(entityname) == null)
                        {
                            Tools.TracelogWrite($"Metadata not found for {entityname}", Tracing.All);
                            _logError("Metadata not found: " + entityname);
                            throw new Exception("Metadata of " + entityname + " was not found");
                        }
                        break;
                }
                // entityGuids holds the ids of records already present in the target for this
                // type. A source record whose id, or whose mapped target id, is in this set is not
                // created again.
                var entityGuids = new HashSet<Guid>();
                // Holds the last source record taken for create in the generic path. It is passed
                // with each Add and with the final Finish. It stays null on the user-level path
                // and whenever nothing reaches the create step.
                Entity changedEntity = null;
                // Error tolerance for this type: three percent of the source record count, rounded
                // down. It is assigned on both paths before the check at the end of the loop body.
                // With 200 source records it is 6; with fewer than 34 it is 0, so a single counted
                // error aborts the run.
                int compareValue;
                // The error count is compared against compareValue at the end of the loop body,
                // and it starts from zero for every type.
                _continueCreate = 0;

                // userquery, userqueryvisualization and userform are read per user through
                // GetUserLevelEntity and created while impersonating their mapped owner. All other
                // types take the generic path with its special cases.
                switch (entityname)
                {
                    case "userquery":
                    case "userqueryvisualization":
                    case "userform":
                        {
                            // TotalOnData is zeroed before the reads, so the label shows 0 / 0
                            // while the user-level queries run.
                            tracker.TotalOnData = 0;
                            tracker.DataDescription = string.Format("{0} / {1}", tracker.CurrentOnData, tracker.TotalOnData);
                            // Target and source reads run in parallel. WaitAll blocks until both
                            // finish and rethrows a failure of either one as an
                            // AggregateException, which ends the run.
                            var userReceivingTask = Task.Factory.StartNew(() => ReceivingCrm.GetUserLevelEntity(entityname));
                            var userSourceTask = Task.Factory.StartNew(() => SourceCrm.GetUserLevelEntity(entityname));

                            Task.WaitAll(userSourceTask, userReceivingTask);

                            var receivingResult = userReceivingTask.Result;
                            Tools.TracelogWrite($"Completed retrieving target records for entity: {entityname} Count: {receivingResult.Entities.Count}", Tracing.Data);
                            _logInformation($"Completed retrieving target records for entity: {entityname} Count: {receivingResult.Entities.Count}");

                            var sourceResult = userSourceTask.Result;
                            Tools.TracelogWrite($"Completed retrieving source records for entity: {entityname} Count: {sourceResult.Entities.Count}", Tracing.Data);
                            _logInformation($"Completed retrieving source records for entity: {entityname} Count: {sourceResult.Entities.Count}");

                            tracker.TotalOnData = sourceResult.Entities.Count;

                            compareValue = (int)Math.Floor(sourceResult.Entities.Count * 0.03);

                            // Only the id is compared on this path. A user-level record counts as
                            // existing when the target holds a record with the same Guid; no
                            // mapping lookup is done for these types.
                            entityGuids = new HashSet<Guid>(receivingResult.Entities.Select(e => e.Id));
                            // Records are grouped by owner id so impersonation is switched once
                            // per owner. Records without an owner fall into a group keyed by
                            // Guid.Empty, which runs under the original identity unless
                            // UserMapping holds that key.
                            var sourceEntityUsers = sourceResult.Entities.GroupBy(e => e.GetAttributeValue<EntityReference>("ownerid")?.Id ?? Guid.Empty).ToList();

                            tracker.DataDescription = string.Format("{0} / {1}", tracker.CurrentOnData, tracker.TotalOnData);
                            foreach (var owner in sourceEntityUsers)
                            {
                                // An owner found in UserMapping is impersonated on the receiving
                                // side, so that owner's records are created as the mapped user.
                                // Otherwise the receiving connection is reset to its original
                                // identity for this group.
                                if (Tools.Configuration.UserMapping.ContainsKey(owner.Key))
                                {
                                    ReceivingCrm.Impersonate(Tools.Configuration.UserMapping[owner.Key]);
                                }
                                else
                                {
                                    ReceivingCrm.Original();
                                }
                                foreach (var entity in owner)
                                {
                                    // Both branches advance CurrentOnData, but only a missing
                                    // record is queued and counted in CreatedData.
                                    if (entityGuids.Contains(entity.Id))
                                    {
                                        tracker.CurrentOnData++;
                                    }
                                    else
                                    {
                                        tracker.CurrentOnData++;
                                        tracker.DataDescription = string.Format("{0} / {1}", tracker.CurrentOnData, tracker.TotalOnData);
                                        Tools.TracelogWrite("Record with ID: " + entity.Id + " does not exist in target system. Record will be created.", EntryType.Information, Tracing.ServerCalls);
                                        // Unlike the generic path, the source record goes to
                                        // CreateRecord unchanged. No FilterEntityReference step
                                        // and no special case runs for user-level records.
                                        batchHandler.Add(ReceivingCrm.CreateRecord(entity));
                                        Tools.TracelogWrite("Record with ID: " + entity.Id + " added to Batcher for Create.", EntryType.Information, Tracing.ServerCalls);
                                        tracker.CreatedData++;
                                    }
                                }
                                tracker.DataDescription = string.Format("{0} / {1}", tracker.CurrentOnData, tracker.TotalOnData);
                                // Finish is called per owner group so the queued creates are sent
                                // while that owner's impersonation is still active. Original then
                                // resets the connection before the next group or the next type.
                                batchHandler.Finish();
                                ReceivingCrm.Original();
                            }
                            break;
                        }
                    default:
                        {
                            tracker.TotalOnData = 0;
                            // Generic path: the target read returns items carrying ItemReference
                            // and ExtendedAttributes, and the special cases below search these
                            // items for equivalents. The source read is given the tracker.
                            var receivingTask = Task.Factory.StartNew(() => ReceivingCrm.GetTargetEntityWithAttributes(entityname, _logInformation));
                            var sourceTask = Task.Factory.StartNew(() => SourceCrm.GetSourceEntityWithAttributes(entityname, tracker));

                            Task.WaitAll(receivingTask, sourceTask);


                            var changedResult = receivingTask.Result;
                            Tools.TracelogWrite($"Completed retrieving target records for entity: {entityname} Count: {changedResult.Count}", Tracing.Data);
                            _logInformation($"Completed retrieving target records for entity: {entityname} Count: {changedResult.Count}");
                            // Fills entityGuids with the target ids. changedResult itself is kept,
                            // because several special cases search it again by attribute values.
                            foreach (var entity in changedResult)
                            {
                                entityGuids.Add(entity.ItemReference.Id);
                            }

                            var sourceResult = sourceTask.Result;
                            Tools.TracelogWrite($"Completed retrieving source records for entity: {entityname} Count: {sourceResult.Entities.Count}", Tracing.Data);
                            _logInformation($"Completed retrieving source records for entity: {entityname} Count: {sourceResult.Entities.Count}");


                            // Business units need two steps. First, the source root, the unit
                            // without parentbusinessunitid, is mapped onto the target's own root
                            // unit. Then the source units are reordered so each is admitted only
                            // after its parent.
                            if (entityname == "businessunit")
                            {
                                Tools.TracelogWrite("Getting root business unit", Tracing.Data);

                                // batchResult is the source root and rootBusinessUnit is the
                                // target root. The mapping is added only when the source root has
                                // none yet, so an existing entry is kept. If either root is
                                // missing, the run is aborted.
                                var batchResult = sourceResult.Entities.FirstOrDefault(e => !e.Contains("parentbusinessunitid"));
                                var rootBusinessUnit = changedResult.FirstOrDefault(e => !e.ExtendedAttributes.ContainsKey("parentbusinessunitid"));

                                if (batchResult != null && rootBusinessUnit != null)
                                {
                                    if (!Tools.EntityMapping.ContainsKey(batchResult.Id))
                                    {
                                        Tools.EntityMapping.Add(batchResult.Id, rootBusinessUnit.ItemReference);
                                    }
                                    Tools.TracelogWrite("RootBusinessUnit found", Tracing.Data);

                                }
                                else
                                {
                                    throw new Exception("No root businessunit found");
                                }

                                // A unit without a parent is admitted at once. A child is admitted
                                // once its parent id is already in result; otherwise it goes to
                                // the back of the queue. Example with queue C (parent B), B
                                // (parent A), A: C and B are requeued, A is admitted, C is
                                // requeued again, then B and finally C are admitted. A repeated id
                                // throws.
                                var result = new Dictionary<Guid, Entity>();
                                var batch = new Queue<Entity>(sourceResult.Entities);
                                while (batch.Any())
                                {
                                    var entity = batch.Dequeue();
                                    if (!entity.Contains("parentbusinessunitid"))
                                    {
                                        if (result.ContainsKey(entity.Id))
                                        {
                                            throw new InvalidOperationException("Duplicate Business Unit");
                                        }
                                        result.Add(entity.Id, entity);
                                        continue;
                                    }
                                    var parent = (EntityReference)entity["parentbusinessunitid"];
                                    if (result.ContainsKey(parent.Id))
                                    {
                                        if (result.ContainsKey(entity.Id))
                                        {
                                            throw new InvalidOperationException("Duplicate Business Unit");
                                        }
                                        result.Add(entity.Id, entity);
                                        continue;
                                    }
                                    batch.Enqueue(entity);

                                }
                                // The admitted units replace the source result, so the create loop
                                // walks the units in the order they were collected, parent before
                                // child.
                                sourceResult = new EntityCollection(result.Values.ToList());

                            }

                            // The total and the tolerance are taken from the reordered collection
                            // on the business unit path, and from the raw source result on every
                            // other path.
                            tracker.TotalOnData = sourceResult.Entities.Count;

                            compareValue = (int)Math.Floor(sourceResult.Entities.Count * 0.03);
                            tracker.DataDescription = string.Format("{0} / {1}", tracker.CurrentOnData, tracker.TotalOnData);

                            // The data label is refreshed only when CurrentOnData reaches the next
                            // multiple of the configured BatchSize, not on every record. With
                            // BatchSize 100 it refreshes at 100, 200, 300 and so on.
                            var nextResetOnDataDescription = Tools.Configuration.BatchSize;

                            foreach (var sourceEntity in sourceResult.Entities)
                            {
                                if (tracker.CurrentOnData == nextResetOnDataDescription)
                                {
                                    tracker.DataDescription = string.Format("{0} / {1}", tracker.CurrentOnData, tracker.TotalOnData);
                                    nextResetOnDataDescription += Tools.Configuration.BatchSize;
                                }

                                // A record is skipped as already present when its own id exists in
                                // the target, or when it is mapped and its mapped target id exists
                                // there. The mapped case covers records whose target counterpart
                                // has a different id, such as the root business unit mapped above.
                                if (entityGuids.Contains(sourceEntity.Id) || (Tools.EntityMapping.ContainsKey(sourceEntity.Id) && entityGuids.Contains(Tools.EntityMapping[sourceEntity.Id].Id)))
                                {
                                    tracker.CurrentOnData++;
                                    continue;
                                }
                                changedEntity = sourceEntity;
                                Tools.TracelogWrite($"Create {sourceEntity.LogicalName} with {sourceEntity.Id} & {sourceEntity.Attributes.Count} Attributes", Tracing.Data);

                                #region specialCases
                                // Each special case either resolves the record to an existing
                                // target record and continues without creating it, or adjusts its
                                // attributes before the create below. Entries written to
                                // Tools.EntityMapping here let later references to the source id
                                // be translated.
                                switch (entityname)
                                {
                                    // A currency is matched to target currencies by ISO code. On a
                                    // match the record is skipped, and the source id is mapped to
                                    // the target currency unless that target reference is already
                                    // a mapping value; an existing entry for the source id is
                                    // overwritten rather than added a second time. A currency
                                    // without isocurrencycode, or with no match, is created.
                                    case "transactioncurrency":
                                        {
                                            Tools.TracelogWrite("Checking currency on duplicate", Tracing.Data);
                                            if (sourceEntity.Contains("isocurrencycode"))
                                            {
                                                var sourceCurrencyCode = (string)sourceEntity["isocurrencycode"];

                                                var currencyExists = changedResult.FirstOrDefault(e => e.ExtendedAttributes.ContainsKey("isocurrencycode") && (string)e.ExtendedAttributes["isocurrencycode"] == sourceCurrencyCode);
                                                if (currencyExists != null)
                                                {
                                                    if (!Tools.EntityMapping.ContainsValue(currencyExists.ItemReference))
                                                    {
                                                        Tools.TracelogWrite("Currency " + sourceCurrencyCode + " is missing in the EntityMapping and will be added.", Tracing.Data);
                                                        if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
                                                        {
                                                            Tools.EntityMapping[sourceEntity.Id] = currencyExists.ItemReference;
                                                        }
                                                        else
                                                        {
                                                            Tools.EntityMapping.Add(sourceEntity.Id, currencyExists.ItemReference);
                                                        }

                                                        Tools.TracelogWrite("Currency " + sourceCurrencyCode + " was added to the EntityMapping.", Tracing.Data);
                                                    }

                                                    Tools.TracelogWrite("Currency " + sourceCurrencyCode + " already in system, skipping", Tracing.Data);
                                                    tracker.CurrentOnData++;
                                                    continue;
                                                }
                                            }
                                            break;
                                        }
                                    // An already mapped unit is skipped here, which catches mapped
                                    // units that the id check above let through.
                                    case "businessunit":
                                        {
                                            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
                                            {
                                                tracker.CurrentOnData++;
                                                continue;
                                            }
                                            break;
                                        }
                                    // Roles already mapped are skipped. Otherwise the role's
                                    // business unit is translated through the mapping, and a
                                    // target role with the same name in that unit is taken as its
                                    // counterpart and mapped. An unmatched role that carries
                                    // parentroleid is skipped as inherited, and only the rest are
                                    // created.
                                    case "role":
                                        {
                                            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
                                            {
                                                tracker.CurrentOnData++;
                                                continue;
                                            }

                                            // businessunitid is read with the indexer and a cast,
                                            // so every role reaching this line must carry that
                                            // attribute.
                                            var businessUnit = (EntityReference)sourceEntity["businessunitid"];

                                            if (Tools.EntityMapping.ContainsKey(businessUnit.Id))
                                            {
                                                businessUnit = Tools.EntityMapping[businessUnit.Id];
                                            }

                                            var reference =
                                                changedResult.FirstOrDefault(c => c.ExtendedAttributes["name"].ToString() == sourceEntity["name"].ToString() &&
                                                                                  ((EntityReference)c.ExtendedAttributes["businessunitid"])
                                                                                  .Id == businessUnit.Id);

                                            if (reference != null)
                                            {
                                                Tools.TracelogWrite(
                                                    "Adding role to mapping on causeo of same name in same businessunit",
                                                    Tracing.Data);
                                                // The ContainsKey check at the top of this case
                                                // means this source id is not yet a key when it is
                                                // added here.
                                                Tools.EntityMapping.Add(sourceEntity.Id,
                                                    reference.ItemReference);
                                                tracker.CurrentOnData++;
                                                continue;
                                            }

                                            if (sourceEntity.Contains("parentroleid"))
                                            {
                                                Tools.TracelogWrite("Role is inherited from other businessunit", Tracing.Data);
                                                tracker.CurrentOnData++;
                                                continue;
                                            }
                                            break;
                                        }
                                    // An already mapped team is skipped without advancing
                                    // CurrentOnData. A team that SourceCrm reports as a business
                                    // unit's default team is not created. Instead it is mapped to
                                    // the receiving default team of the translated unit, and the
                                    // run stops if that team cannot be found.
                                    case "team":
                                        {
                                            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
                                            {
                                                Tools.TracelogWrite($"Team with id {sourceEntity.Id} already in Mapping, will be skipped", Tracing.Data);
                                                continue;
                                            }

                                            if (sourceEntity.Contains("name") && SourceCrm.IsDefaultTeam(sourceEntity))
                                            {
                                                Tools.TracelogWrite($"Team {sourceEntity["name"]} is Default Team of Business Unit, adding to Mapping", Tracing.Data);
                                                var teamBusinessUnit = (EntityReference)sourceEntity["businessunitid"];
                                                if (Tools.EntityMapping.ContainsKey(teamBusinessUnit.Id))
                                                {
                                                    teamBusinessUnit = Tools.EntityMapping[teamBusinessUnit.Id];
                                                }

                                                var defaultTeam = ReceivingCrm.GetDefaultTeam(teamBusinessUnit);
                                                if (defaultTeam == null)
                                                {
                                                    Tools.TracelogWrite("Team was not found in CRM", EntryType.Error, Tracing.Data);
                                                    throw new Exception("Team to Businessunit does not exist in Recieving CRM as Default Team for Businessunit");
                                                }

                                                Tools.EntityMapping[sourceEntity.Id] = defaultTeam;
                                                tracker.CurrentOnData++;
                                                continue;
                                            }
                                            break;
                                        }
                                    // Queues already mapped are skipped. A queue that SourceCrm
                                    // reports as the default queue of some record is not created.
                                    // If that record is mapped, the queue is mapped to the target
                                    // queue that GetQueueId returns for it; if not, the queue id
                                    // goes into Tools.ExcludeQueues and the queue is skipped. Any
                                    // exception during this lookup is traced, and the queue is
                                    // skipped.
                                    case "queue":
                                        {
                                            Tools.TracelogWrite("Checking Queue for relevant catches", Tracing.Data);
                                            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
                                            {
                                                Tools.TracelogWrite("Data Set already in Mapping, skipping.", Tracing.Data);
                                                tracker.CurrentOnData++;
                                                continue;
                                            }

                                            Tools.TracelogWrite("Checking if Record is default for anything", Tracing.Data);
                                            var defaultFor = SourceCrm.IsDefaultQueue(sourceEntity.ToEntityReference());
                                            if (defaultFor != null)
                                            {
                                                Tools.TracelogWrite("Data set is default queue for anything, Checking correspondig", Tracing.Data);
                                                try
                                                {
                                                    if (Tools.EntityMapping.ContainsKey(defaultFor.Id))
                                                    {
                                                        Tools.TracelogWrite("Replacing reference connected to queue", Tracing.Data);
                                                        defaultFor = Tools.EntityMapping[defaultFor.Id];
                                                    }
                                                    else
                                                    {
                                                        Tools.ExcludeQueues.Add(sourceEntity.Id);
                                                        Tools.TracelogWrite("No Matching User for user-queueId found in mapping", Tracing.Data);
                                                        tracker.CurrentOnData++;
                                                        continue;
                                                    }

                                                    Tools.TracelogWrite("Getting QueueId From Targetsystem", Tracing.Data);
                                                    Tools.EntityMapping[sourceEntity.Id] = ReceivingCrm.GetQueueId(defaultFor);
                                                    tracker.CurrentOnData++;
                                                    continue;
                                                }
                                                catch (Exception queueException)
                                                {
                                                    Tools.TracelogWrite($"Error occured while Mapping queue: {queueException.Message}", Tracing.Data);
                                                    tracker.CurrentOnData++;
                                                    continue;
                                                }
                                            }

                                            // A queue owned by a team is reassigned before create
                                            // to the receiving connection's caller, as a
                                            // systemuser reference.
                                            if (sourceEntity.Contains("ownerid") && ((EntityReference)sourceEntity["ownerid"]).LogicalName == "team")
                                            {
                                                Tools.TracelogWrite("Changing owner because is team", Tracing.Data);
                                                sourceEntity["ownerid"] = new EntityReference("systemuser", ReceivingCrm.CallerId);
                                            }
                                            break;
                                        }
                                    // A queue item whose objectid matches the objectid of a target
                                    // queue item, as judged by ReferenceComparer, is mapped to
                                    // that item and skipped. Items that go on to be created lose
                                    // objectidtypecode first.
                                    case "queueitem":
                                        {
                                            Tools.TracelogWrite("Checking queueitem", Tracing.Data);
                                            if (sourceEntity.Contains("objectid"))
                                            {
                                                var objectId = (EntityReference)sourceEntity["objectid"];
                                                var comparer = new ReferenceComparer();
                                                var matchingItem = changedResult.FirstOrDefault(t => t.ExtendedAttributes.ContainsKey("objectid") && comparer.Equals((EntityReference)t.ExtendedAttributes["objectid"], objectId));
                                                if (matchingItem != null)
                                                {
                                                    Tools.TracelogWrite("Respondign queueitem was found, begin mapping", Tracing.Data);
                                                    Tools.EntityMapping[sourceEntity.Id] = matchingItem.ItemReference;
                                                    Tools.TracelogWrite("Queueitems were linked", Tracing.Data);
                                                    tracker.CurrentOnData++;
                                                    continue;
                                                }
                                            }

                                            if (sourceEntity.Contains("objectidtypecode"))
                                            {
                                                sourceEntity.Attributes.Remove("objectidtypecode");
                                            }
                                            break;
                                        }
                                    // The base unit of a schedule is never created here. Its
                                    // schedule id is translated through the mapping, the target
                                    // base unit of that schedule is looked up, and the source unit
                                    // is mapped to it. If no target base unit is found, the run
                                    // stops. CurrentOnData is not advanced on this path.
                                    case "uom":
                                        {
                                            if (sourceEntity.Contains("isschedulebaseuom") && (bool)sourceEntity["isschedulebaseuom"])
                                            {
                                                // uomscheduleid is read with a cast, so every base
                                                // unit reaching this line must carry it.
                                                var scheduleId = ((EntityReference)sourceEntity["uomscheduleid"]).Id;
                                                if (Tools.EntityMapping.ContainsKey(scheduleId))
                                                {
                                                    scheduleId = Tools.EntityMapping[scheduleId].Id;
                                                }

                                                var baseUom = changedResult.FirstOrDefault(e => e.ExtendedAttributes.ContainsKey("isschedulebaseuom") && (bool)e.ExtendedAttributes["isschedulebaseuom"] &&
                                                                                                e.ExtendedAttributes.ContainsKey("uomscheduleid") && ((EntityReference)e.ExtendedAttributes["uomscheduleid"]).Id == scheduleId);
                                                if (baseUom == null)
                                                {
                                                    throw new Exception("Could not find target base uom for schedule");
                                                }

                                                if (!Tools.EntityMapping.ContainsKey(sourceEntity.Id))
                                                {
                                                    Tools.EntityMapping.Add(sourceEntity.Id, baseUom.ItemReference);
                                                }
                                                continue;
                                            }
                                            break;
                                        }
                                    // Mapped schedules are skipped. A schedule whose non-empty
                                    // name matches a target schedule is mapped to that schedule
                                    // and skipped. Otherwise, when baseuomname is absent, it is
                                    // filled through Tools.GetBaseUomName from the source before
                                    // the schedule is created.
                                    case "uomschedule":
                                        {
                                            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
                                            {
                                                continue;
                                            }

                                            var scheduleName = sourceEntity.Contains("name") ? (string)sourceEntity["name"] : string.Empty;
                                            if (scheduleName != string.Empty)
                                            {
                                                Tools.TracelogWrite("Checking schedule for equivalent in target", Tracing.Data);
                                                var targetSchedule = changedResult.FirstOrDefault(c => c.ExtendedAttributes.ContainsKey("name") && (string)c.ExtendedAttributes["name"] == scheduleName);
                                                if (targetSchedule != null)
                                                {
                                                    Tools.TracelogWrite($"Mapping {sourceEntity.Id} to {targetSchedule.ItemReference.Id} as schedule", Tracing.Data);
                                                    _logInformation($"Mapping uomschedule with id: {sourceEntity.Id}");
                                                    tracker.CurrentOnData++;
                                                    Tools.EntityMapping[sourceEntity.Id] = targetSchedule.ItemReference;
                                                    continue;
                                                }
                                            }

                                            if (!sourceEntity.Contains("baseuomname"))
                                            {
                                                sourceEntity["baseuomname"] = Tools.GetBaseUomName(sourceEntity.ToEntityReference(), SourceCrm);
                                            }
                                            break;
                                        }
                                    // Records of both types are created without
                                    // transactioncurrencyid.
                                    case "discount":
                                    case "discounttype":
                                        {
                                            Tools.TracelogWrite("Removing transactioncrurrency in discount", Tracing.Data);
                                            if (sourceEntity.Contains("transactioncurrencyid"))
                                            {
                                                sourceEntity.Attributes.Remove("transactioncurrencyid");
                                            }
                                            break;
                                        }
                                    // The account is created without address1_addressid and
                                    // address2_addressid when the source holds them.
                                    case "account":
                                        {
                                            if (sourceEntity.Contains("address1_addressid"))
                                            {
                                                Tools.TracelogWrite("Removing address1 - ID", Tracing.Data);
                                                sourceEntity.Attributes.Remove("address1_addressid");
                                            }

                                            if (sourceEntity.Contains("address2_addressid"))
                                            {
                                                Tools.TracelogWrite("Removing address2 ID", Tracing.Data);
                                                sourceEntity.Attributes.Remove("address2_addressid");
                                            }
                                            break;
                                        }
                                    // A recurring series whose patternenddate lies before the
                                    // local current time is not created, and its id is removed
                                    // from SourceCrm.ChangeInformation. Other series pass through
                                    // Tools.SelectArgumentsAppointmentMaster before create.
                                    case "recurringappointmentmaster":
                                        {
                                            if (sourceEntity.Attributes.Contains("patternenddate") && (DateTime)sourceEntity.Attributes["patternenddate"] < DateTime.Now)
                                            {
                                                Tools.TracelogWrite($"recurringappointment ({sourceEntity.Id}) not created -> expired", Tracing.Data);
                                                _logInformation($"recurringappointment ({sourceEntity.Id}) not created -> expired.");
                                                if (SourceCrm.ChangeInformation.Contains(sourceEntity.Id))
                                                {
                                                    SourceCrm.ChangeInformation.Delete(sourceEntity.Id);
                                                }
                                                tracker.CurrentOnData++;
                                                continue;
                                            }

                                            Tools.SelectArgumentsAppointmentMaster(sourceEntity);
                                            break;
                                        }
                                    case "activitymimeattachment":
                                        {
                                            var conflictingValues = new[] { "activitymimeattachmentidunique", "attachmentid" };
                                            // Each of the two listed attributes is removed only
                                            // when the record contains it, so records without them
                                            // pass unchanged.
                                            conflictingValues.Where(sourceEntity.Contains).ToList().ForEach(a => sourceEntity.Attributes.Remove(a));
                                            break;
                                        }
                                    case "annotation":
                                        {
                                            // Notes whose objecttypecode is 4703 are skipped,
                                            // without being created and without advancing
                                            // CurrentOnData.
                                            if (sourceEntity.Contains("objecttypecode") && (int)sourceEntity["objecttypecode"] == 4703)
                                            {
                                                Tools.TracelogWrite("Annotation is linked to a workflow. Annotation will be skipped.", Tracing.Data);
                                                continue;
                                            }
                                            break;
                                        }
                                }
                                #endregion

                                Tools.TracelogWrite("Record with ID: " + sourceEntity.Id + " does not exist in target system. Record will be created.", EntryType.Information, Tracing.ServerCalls);

                                // preCount is taken before FilterEntityReference, so any attribute
                                // it drops shows up as a smaller count. Only a record whose count
                                // is unchanged is queued, together with changedEntity. A record
                                // that lost attributes is logged as missing required fields and
                                // removed from SourceCrm.ChangeInformation, and CurrentOnData is
                                // not advanced for it.
                                var preCount = sourceEntity.Attributes.Count;
                                var transformedEntity = FilterEntityReference(sourceEntity);
                                if (preCount == transformedEntity.Attributes.Count)
                                {
                                    batchHandler.Add(ReceivingCrm.CreateRecord(transformedEntity), changedEntity);

                                    Tools.TracelogWrite("Record with ID: " + sourceEntity.Id +
                                                         " added to Batcher for Create." + Environment.NewLine,
                                                         EntryType.Information, Tracing.ServerCalls);

                                    tracker.CurrentOnData++;
                                    tracker.CreatedData++;
                                }
                                else
                                {
                                    Tools.TracelogWrite($"{sourceEntity.LogicalName} with ID: {sourceEntity.Id} not added to Batcher for Create -> 1 or more required fields are missing." +
                                                         Environment.NewLine,
                                                         EntryType.Information, Tracing.ServerCalls);
                                    _logInformation($"{sourceEntity.LogicalName} with ID: {sourceEntity.Id} not added to Batcher for Create -> 1 or more required fields are missing.");
                                    if (SourceCrm.ChangeInformation.Contains(sourceEntity.Id))
                                    {
                                        SourceCrm.ChangeInformation.Delete(sourceEntity.Id);
                                    }
                                }
                                // Pause holds the loop between records, polling every 500 ms;
                                // setting Cancel ends the wait and leads to CancelExecution. These
                                // checks run only after records that reach the create step, not
                                // after skipped ones.
                                while (Pause && !Cancel)
                                {
                                    System.Threading.Thread.Sleep(500);
                                }
                                if (Cancel)
                                {
                                    _logInformation("Prozess wird abgebrochen");
                                    CancelExecution();
                                }
                            }
                            break;
                        }
                }

                // A failure while sending the last batch counts each of its records as an error
                // toward the limit below. The entity counter is then not advanced for this type.
                var pendingCreates = batchHandler.Count;
                try
                {
                    // The label and view are refreshed before the final Finish, so the display
                    // shows this type's final count even if the flush throws.
                    tracker.DataDescription = string.Format("{0} / {1}", tracker.CurrentOnData, tracker.TotalOnData);
                    tracker.RefreshDataView();

                    // remaining batches

                    batchHandler.Finish(changedEntity);

                    tracker.CurrentOnEntity++;
                }
                catch (Exception ex)
                {
                    Tools.TracelogWrite($"Error during finish of batcher: {ex.Message}", EntryType.Error, Tracing.ServerCalls);
                    _logError($"Error during finish of batcher: {ex.Message}");
                    _continueCreate += pendingCreates;
                }

                // Logged on both outcomes of the final flush, since a failed Finish is caught
                // above and only raises the error count.
                _logInformation("Finshed Creating: " + entityname);

                switch (entityname)
                {
                    case "team":
                        {
                            // After teams are processed, the target teams are read again so
                            // ReceivingCrm.ChangeInformation covers mapped default teams as well
                            // as newly created ones. The re-read's return value is unused;
                            // SetTeamRoles works from the team entries in ChangeInformation, so
                            // the re-read has to come first.
                            _logInformation("Associating CrmToOnline Role to all Teams");

                            // update change collection to match all created default teams and custom teams
                            ReceivingCrm.GetTargetEntityWithAttributes("team", _logInformation);

                            Tools.TracelogWrite("Associting role to Teams", Tracing.Data);
                            ReceivingCrm.SetTeamRoles(ReceivingCrm.ChangeInformation.FromEntity("team").Select(t => t.ItemReference));
                            break;
                        }
                }

                // The abort check runs after the team role step, so roles are assigned even when
                // the team type exceeded its tolerance. With compareValue 6, seven counted errors
                // stop the run and six do not.
                if (_continueCreate > compareValue)
                {
                    throw new Exception("Create was aborted due to too many Errors");
                }
            }
            // Reached only when no type exceeded its tolerance and no exception ended the loop.
            Tools.TracelogWrite("Create Process Finished - Emptying Batchhandler" + Environment.NewLine, Tracing.FunctionCalls);
        }
    }
}
