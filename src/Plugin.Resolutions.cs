/*
 * Replays the close activities of incidents, sales orders, quotes and opportunities from SourceCrm
 * into ReceivingCrm by queuing the matching close, win, lose, cancel or fulfil requests against
 * each parent record. CreateResolutions handles one close type at a time. For each type it
 * registers plug-in steps on the target, loads and sorts the source closes, queues requests
 * through a BatchHandler for every close not yet in the target, and flushes the batch. The
 * parent's recorded status and modifiedon come from SourceCrm.ChangeInformation; they decide the
 * end state and are written back afterwards. The registered plug-in steps are removed after each
 * close type and again in the finally block.
 */
namespace CrmToOnlineExecutable
{
    using System;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;



    public partial class Plugin
{


        #region Create Closes on incidents, opportunities and orders

        /// <summary>
        /// Runs the close types in the array's order: incident, order, quote, then opportunity. Any
        /// exception is traced, logged and rethrown, and the finally block removes the plug-in
        /// steps either way.
        /// </summary>
        void CreateResolutions()
        {
            Tools.TracelogWrite("CreateResolutions started", Tracing.FunctionCalls);

            _logInformation("======== Creating Resolutions ========");

            try
            {
                // Each tuple pairs a close activity entity with the parent it closes and the name
                // passed to the create step. The parent's lookup on the close is read as the
                // parent name plus "id", e.g. incidentid.
                var closes = new (string Close, string KeyEntity, string ParameterName)[] { ("incidentresolution", "incident", "IncidentResolution"),
                                                                                            ("orderclose", "salesorder", "OrderClose"),
                                                                                            ("quoteclose", "quote", "QuoteClose"),
                                                                                            ("opportunityclose", "opportunity", "OpportunityClose")       };


                foreach (var close in closes )
                {

                    // A close type is processed only when its parent entity is in the configured
                    // entity list; otherwise no steps are registered and nothing is queued.
                    if (Tools.Entities.Contains(close.KeyEntity) == false)
                    {
                        Tools.TracelogWrite($"Closing of Entity {close.KeyEntity} skipped. Not in Entity list", Tracing.Data);
                        continue;
                    }

                    // A new tracker and batcher are built for each close type, so each type's
                    // requests are flushed by its own Finish calls. HandleBatcher receives the
                    // batcher's sent events.
                    var tracker = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);

                    var batcher = new BatchHandler(ReceivingCrm.OrganizationService, Tools);
                    batcher.BatchSentEvent += HandleBatcher;

                    // The entity-level bar shows a single step for each close type.
                    tracker.TotalOnEntity = 1;
                    tracker.CurrentOnEntity = 1;
                    tracker.EntityDescription = $"Creating {close.Close}";

                    Tools.TracelogWrite($"Getting all {close.Close}s from target", Tracing.Data);

                    // These are the closes already present in the target. Their ids are compared
                    // with the source ids below, so a rerun skips records created earlier.
                    var targetInformation = ReceivingCrm.GetTargetEntityWithAttributes(close.Close, _logInformation);

                    Tools.TracelogWrite("Creating Plug-In steps", Tracing.ServerCalls);

                    // The step name swaps "Resolution" for "Close" in the parameter name, e.g.
                    // IncidentResolution gives ...CreateIncidentClose20, while OrderClose,
                    // QuoteClose and OpportunityClose stay as they are. The step runs at stage 20
                    // on create of the close entity.
                    _plugInSteps.CreateStep($"Torvarix.CrmToOnline.Close.Plugin.Create{close.ParameterName.Replace("Resolution", "Close")}20", close.Close, 20, "Create", close.ParameterName);
                    _plugInSteps.CreateStep("Torvarix.CrmToOnline.Plugin.UpdatePhase10", null, 10, "Update", PlugInStepCollection.ConfigurationString);
                    // Both update steps are registered without an entity name, at stages 10 and
                    // 20. The stage-20 step receives the parent and close names, e.g. "incident,
                    // incidentresolution".
                    _plugInSteps.CreateStep("Torvarix.CrmToOnline.Plugin.UpdatePhase20", null, 20, "Update", $"{close.KeyEntity}, {close.Close}");

                    Tools.TracelogWrite("Plug-In steps created", Tracing.ServerCalls);

                    // This gives the data bar a provisional total while the source is read; the
                    // real count overwrites it further down.
                    tracker.TotalOnData = 5000;

                    Tools.TracelogWrite("Getting records from source", Tracing.Data);

                    // GetEntityAllAttributes yields pages. Each page's size is logged, and then
                    // all pages are flattened into one list.
                    var sourceEntities = SourceCrm.GetEntityAllAttributes(close.Close).ForEach(e => _logInformation($"Getting {e.Entities.Count} entities from {close.Close}")).SelectMany(e => e.Entities).ToList();

                    Tools.TracelogWrite("Sorting source for insert", Tracing.Data);

                    // Sorts oldest change first, so closes are replayed in the order they happened
                    // in the source. The After look-ahead in the incident and sales order branches
                    // depends on this order. The cast requires every source close to carry
                    // modifiedon.
                    sourceEntities.Sort((a, b) => ((DateTime)a["modifiedon"]).CompareTo((DateTime)b["modifiedon"]));

                    Tools.TracelogWrite("Entities were sorted", Tracing.Data);

                    _logInformation($"Creating {close.Close}s");
                    

                    tracker.TotalOnData = sourceEntities.Count;

                    tracker.DataDescription = $"{tracker.CurrentOnData} / {tracker.TotalOnData}";

                    int counter = 0;

                    foreach (var sourceEntity in sourceEntities)
                    {

                        // Progress is refreshed once per BatchSize records, e.g. with a batch size
                        // of 100 at counter 0, 100 and 200. The counter only grows for closes that
                        // were handled or already present.
                        if (counter % Tools.Configuration.BatchSize == 0)
                        {
                            tracker.CurrentOnData = counter;
                            tracker.DataDescription = $"{tracker.CurrentOnData} / {tracker.TotalOnData}";
                        }
                        Tools.TracelogWrite($"Checking {close.Close} with id {sourceEntity.Id}", Tracing.Data);
                        Tools.TracelogWrite($"Retrieving {close.KeyEntity} id from {close.Close}", Tracing.Data);


                        ChangeInformation keyEntity = null;

                        // The parent is resolved through the source change information, keyed by
                        // the lookup's id. If the lookup is absent or the parent was not recorded,
                        // keyEntity stays null and the close is reported as an error below.
                        if(sourceEntity.Contains($"{close.KeyEntity}id") && SourceCrm.ChangeInformation.Contains( ((EntityReference)sourceEntity[$"{close.KeyEntity}id"]).Id) )
                        {
                            keyEntity = SourceCrm.ChangeInformation[((EntityReference)sourceEntity[$"{close.KeyEntity}id"]).Id];
                        }


                        if (keyEntity != null)
                        {
                            Tools.TracelogWrite($"Keyentity {close.KeyEntity} found with id {keyEntity.ItemReference.Id}", EntryType.Information, Tracing.Data);

                            // A target close with the same id was created earlier. It is counted,
                            // but no request is queued and the parent's modifiedon is not touched.
                            if (targetInformation.Any(e => e.ItemReference.Id == sourceEntity.Id))
                            {
                                //the resolution already exisits 
                                counter++;
                                Tools.TracelogWrite($"{sourceEntity.Id} (Source )", Tracing.Data);
                            }
                            else
                            {
                                switch (close.KeyEntity)
                                {
                                    case "incident":
                                        if (((OptionSetValue)sourceEntity["statuscode"]).Value == 3)
                                        {
                                            //Resolution is already set as canceled -> close the case and set it back to its state
                                            Tools.TracelogWrite($"Resulution is canceled, closing underlying incdient and reopening", Tracing.Data);
                                            // The parent's recorded status is mapped to its state
                                            // through the target's statuscode metadata. If the
                                            // attribute or the option is missing, the state falls
                                            // back to 0. The quote, sales order and other
                                            // opportunity branches repeat the same lookup.
                                            var stateMetadataTarget = (StatusAttributeMetadata)ReceivingCrm.GetEntityMetadata(close.KeyEntity).Attributes.FirstOrDefault(o => o.LogicalName == "statuscode");
                                            var attributeState = ((StatusOptionMetadata)stateMetadataTarget?.OptionSet.Options.FirstOrDefault(o => o.Value == keyEntity.Status.Value))?.State;
                                            int targetEndState = (attributeState == null) ? 0 : (int)attributeState;

                                            // Built here but queued only after the close request,
                                            // so the reopen reaches the case after it has been
                                            // closed.
                                            var updateTrigger = new Entity("incident")
                                            {
                                                Id = keyEntity.ItemReference.Id
                                            };

                                            // Closes the case with status 5 whatever its recorded
                                            // status is. The recorded status is used only by the
                                            // updates that follow.
                                            batcher.Add(ReceivingCrm.CloseIncident(sourceEntity, new OptionSetValue(5)));
                                            Tools.TracelogWrite("Incident was closed", Tracing.Data);


                                            //if we add additional state itmes, ensure that triggers are fired
                                            if (targetEndState > 0)
                                            {
                                                // A parent whose recorded state is not active is
                                                // reopened to state 0 with status 1, e.g. recorded
                                                // state 2 gives 0/1 here.
                                                updateTrigger["statecode"] = new OptionSetValue(0);
                                                updateTrigger["statuscode"] = new OptionSetValue(1);
                                            }
                                            else
                                            {
                                                // Reached only when the recorded state is 0, so the
                                                // case goes back to state 0 with its recorded
                                                // status.
                                                updateTrigger["statecode"] = new OptionSetValue(targetEndState);
                                                updateTrigger["statuscode"] = keyEntity.Status;
                                            }

                                            batcher.Add(new UpdateRequest() { Target = updateTrigger });

                                            // The case is put back into its recorded closed state
                                            // only when that state is above 1 and no later close
                                            // in the sorted list, of any case, has a status other
                                            // than 3. For example, with state 2 and only canceled
                                            // closes after this one, a third update sets state 2;
                                            // with state 1 the case stays reopened.
                                            if (targetEndState > 1 && sourceEntities.After(sourceEntity).Any(e => ((OptionSetValue)e["statuscode"]).Value != 3) == false)
                                            {
                                                Tools.TracelogWrite($"Incident with id {keyEntity.ItemReference.Id} will be canceled to fullfil", Tracing.Data);

                                                var entity = new Entity("incident") { Id = keyEntity.ItemReference.Id, ["statecode"] = new OptionSetValue(targetEndState), ["statuscode"] = keyEntity.Status };
                                                batcher.Add(new UpdateRequest() { Target = entity });
                                            }

                                            Tools.TracelogWrite("Incident was reopened", Tracing.Data);
                                        }
                                        else
                                        {
                                            Tools.TracelogWrite($"Adding close of incident with incidentresolution to batcher", Tracing.Data);

                                            // A resolution that is not canceled closes the case
                                            // directly with the parent's recorded status.
                                            batcher.Add(ReceivingCrm.CloseIncident(sourceEntity, keyEntity.Status));
                                        }
                                        break;
                                    case "opportunity":
                                        if (((OptionSetValue)sourceEntity["statuscode"]).Value == 3)
                                        {
                                            Tools.TracelogWrite($"Close was canceled, closing underlying opportunity and reopening", Tracing.Data);

                                            // A canceled opportunity close is replayed as a loss
                                            // with status 4, followed by an update. Unlike
                                            // incidents, no later update restores the recorded
                                            // closed state.
                                            batcher.Add(ReceivingCrm.LoseOpportunity(sourceEntity, new OptionSetValue(4)));

                                            var entity = new Entity(close.KeyEntity) { Id = keyEntity.ItemReference.Id };

                                            var stateMetadataTarget = (StatusAttributeMetadata)ReceivingCrm.GetEntityMetadata(close.KeyEntity).Attributes.FirstOrDefault(o => o.LogicalName == "statuscode");
                                            var attributeState = ((StatusOptionMetadata)stateMetadataTarget?.OptionSet.Options.FirstOrDefault(o => o.Value == keyEntity.Status.Value))?.State;
                                            int targetEndState = (attributeState == null) ? 0 : (int)attributeState;

                                            if (targetEndState > 0)
                                            {
                                                // Same rule as for incidents: a recorded state above
                                                // 0 reopens to 0/1, and state 0 restores the
                                                // recorded status.
                                                entity["statecode"] = new OptionSetValue(0);
                                                entity["statuscode"] = new OptionSetValue(1);
                                            }
                                            else
                                            {
                                                entity["statecode"] = new OptionSetValue(targetEndState);
                                                entity["statuscode"] = keyEntity.Status;
                                            }

                                            batcher.Add(new UpdateRequest() { Target = entity });
                                        }
                                        else
                                        {
                                            var stateMetadataTarget = (StatusAttributeMetadata)ReceivingCrm.GetEntityMetadata(close.KeyEntity).Attributes.FirstOrDefault(o => o.LogicalName == "statuscode");
                                            var attributeState = ((StatusOptionMetadata)stateMetadataTarget?.OptionSet.Options.FirstOrDefault(o => o.Value == keyEntity.Status.Value))?.State;

                                            int targetEndState = (attributeState == null) ? 0 : (int)attributeState;

                                            Tools.TracelogWrite($"Statecode {targetEndState} was found when examing opportuntiy", Tracing.Data);
                                            Tools.TracelogWrite($"Closing opportunity with win or loss", Tracing.Data);

                                            // Recorded state 1 is replayed as a win and state 2 as
                                            // a loss, each with the recorded status. Any other
                                            // state queues no close request, though modifiedon is
                                            // still touched below and the record is counted.
                                            switch (targetEndState) 
                                            {
                                                case 1: batcher.Add(ReceivingCrm.WinOpportunity(sourceEntity, keyEntity.Status)); break;
                                                case 2: batcher.Add(ReceivingCrm.LoseOpportunity(sourceEntity, keyEntity.Status)); break;
                                                default: 
                                                    Tools.TracelogWrite($"Warning: no statecode was found",EntryType.Warning, Tracing.Data);
                                                    break;
                                            }
                                        }
                                        break;

                                    case "quote":
                                        // Quotes have no canceled branch. Their path depends only
                                        // on the recorded state of the parent quote.
                                        var stateMetadataTargetQuote = (StatusAttributeMetadata)ReceivingCrm.GetEntityMetadata(close.KeyEntity).Attributes.FirstOrDefault(o => o.LogicalName == "statuscode");
                                        var attributeStateQuote = ((StatusOptionMetadata)stateMetadataTargetQuote?.OptionSet.Options.FirstOrDefault(o => o.Value == keyEntity.Status.Value))?.State;

                                        int targetEndStateQuote = (attributeStateQuote == null) ? 0 : (int)attributeStateQuote;

                                        // States 2 and 3 first move the quote to state 1 with
                                        // status 3. For example, recorded state 3 queues this
                                        // update and then CloseQuote.
                                        if (targetEndStateQuote > 1)
                                        {
                                            //to be able to send quote as won it must be sent and activated first
                                            var quoteToSend = new Entity(close.KeyEntity) { Id = keyEntity.ItemReference.Id, ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(3) };

                                            batcher.Add(new UpdateRequest() { Target = quoteToSend });
                                        }

                                        // State 2 closes the quote as won and state 3 as closed;
                                        // states 0 and 1 only produce a warning and no close
                                        // request.
                                        switch (targetEndStateQuote)
                                        {
                                            case 2:
                                                {
                                                    Tools.TracelogWrite($"Closing Quote as won", Tracing.Data);
                                                    batcher.Add(ReceivingCrm.WinQuote(sourceEntity, keyEntity.Status));
                                                    break;
                                                }
                                            case 3:
                                                {
                                                    Tools.TracelogWrite($"Closing Quote as closed", Tracing.Data);
                                                    batcher.Add(ReceivingCrm.CloseQuote(sourceEntity, keyEntity.Status));
                                                    break;
                                                }
                                            default:
                                                {
                                                    Tools.TracelogWrite($"No valid state {targetEndStateQuote} on entity {keyEntity.ItemReference.Id}", EntryType.Warning, Tracing.Data);
                                                    break;
                                                }
                                        }

                                        break;

                                    case "salesorder":
                                        var stateMetadataTargetSO = (StatusAttributeMetadata)ReceivingCrm.GetEntityMetadata(close.KeyEntity).Attributes.FirstOrDefault(o => o.LogicalName == "statuscode");
                                        var attributeStateSo = ((StatusOptionMetadata)stateMetadataTargetSO?.OptionSet.Options.FirstOrDefault(o => o.Value == keyEntity.Status.Value))?.State;
                                        int targetEndStateSo = (attributeStateSo == null) ? 0 : (int)attributeStateSo;


                                        // If any later close in the sorted list, for any order,
                                        // has status 100001, this order is fulfilled with status
                                        // 100002 instead of following its recorded state.
                                        if (sourceEntities.After(sourceEntity).Any(e => ((OptionSetValue)e["statuscode"]).Value == 100001))
                                        {
                                            //100001 = "Fulfilled"

                                            Tools.TracelogWrite($"Order will be fullfilled before being cancelled", Tracing.Data);
                                            batcher.Add( ReceivingCrm.FulfillSalesOrder(sourceEntity, new OptionSetValue(100002)) );
                                        }
                                        else
                                        {
                                            // Otherwise recorded state 2 cancels the order and
                                            // state 3 fulfils it, each with the recorded status;
                                            // other states only warn.
                                            switch (targetEndStateSo)
                                            {
                                                case 2:
                                                    {

                                                        Tools.TracelogWrite($"Closing salesorder as canceled", Tracing.Data);
                                                        batcher.Add(ReceivingCrm.CancelSalesOrder(sourceEntity, keyEntity.Status));
                                                        break;
                                                    }
                                                case 3:
                                                    {
                                                        Tools.TracelogWrite($"Closing salesorder as fulfilled", Tracing.Data);
                                                        batcher.Add(ReceivingCrm.FulfillSalesOrder(sourceEntity, keyEntity.Status));
                                                        break;
                                                    }
                                                default:
                                                    {
                                                        Tools.TracelogWrite($"No valid state {targetEndStateSo} on entity {keyEntity.ItemReference.Id}", EntryType.Warning, Tracing.Data);
                                                        break;
                                                    }
                                            }
                                        }

                                        break;

                                }


                                //touch modifed and modifiedby because after the closing of the incidents they are set to the time of the close, avoid this
                                batcher.Add(ReceivingCrm.TouchModifiedFields(keyEntity, "modifiedon" ,keyEntity.ModifiedOn));

                                // Counted for every close that reached the switch, whether or not
                                // a close request was queued for it.
                                counter++;
                            }

                        }
                        else
                        {
                            // Closes without a known parent are logged as errors and not counted,
                            // so the final count can stay below the total.
                            _logError($"No corresponding {close.KeyEntity} was found. {sourceEntity.Id}");
                        }
                    }

                    // Sets the final progress here, because the loop only updates on batch
                    // boundaries.
                    tracker.CurrentOnData = counter;
                    tracker.DataDescription = $"{tracker.CurrentOnData} / {tracker.TotalOnData}";

                    Tools.TracelogWrite("Finishing Batcher", Tracing.Data);
                    
                    tracker.RefreshDataView();

                    // Sends the requests still queued before the canceled closes are read back
                    // from the target below, so that query runs after these requests have been
                    // sent.
                    batcher.Finish();

                    // Only incident resolutions and opportunity closes have a canceled branch
                    // above, so only these two types get this second pass.
                    if (close.Close == "incidentresolution" || close.Close == "opportunityclose")
                    {
                        Tools.TracelogWrite("Setting Modifiedon and by for canceled activities", Tracing.Data);
                        _logInformation($"Setting canceled {close.Close}");
                        //Update also canceled records, which were skipped because of canceletd setting
                        Tools.TracelogWrite("Retrieving canceled records", Tracing.Data);
                        _logInformation($"Getting canceled {close.Close} records from target");
                        // Reads the canceled close activities of this type that are now in the
                        // target.
                        var canceledRecords = ReceivingCrm.GetCanceledCloseActivities(close.Close, close.KeyEntity);
                        Tools.TracelogWrite($"{canceledRecords.Entities.Count} records got in the target system", Tracing.Data);
                        _logInformation($"{canceledRecords.Entities.Count} records were retrieved from Target system");

                        tracker.TotalOnData = canceledRecords.Entities.Count;
                        tracker.DataDescription = $"Modifying canceled {close.Close}s: {tracker.CurrentOnData} / {tracker.TotalOnData}";
                        tracker.RefreshDataView();

                        // This is the same parent lookup name used to read the source closes.
                        var lookUpAttributeName = $"{close.KeyEntity}id";
                        if (lookUpAttributeName == null)
                        {
                            throw new Exception($"Could not find attribute name for lookup to {close.KeyEntity} from entity {close.Close}");
                        }
                        Tools.TracelogWrite($"Lookupattribute in entity {close.Close} is {lookUpAttributeName}", Tracing.Data);

                        foreach (var targetResolution in canceledRecords.Entities)
                        {
                            Tools.TracelogWrite($"Checking {close.Close} with id {targetResolution.Id}", Tracing.Data);

                            tracker.DataDescription = $"Modifying canceled {close.Close}s: {tracker.CurrentOnData} / {tracker.TotalOnData}";

                            //the modifiedon for the canceled close activities, was touched again
                            var resolution = sourceEntities.FirstOrDefault(e => e.GetAttributeValue<DateTime>("createdon") == targetResolution.GetAttributeValue<DateTime>("createdon") && e.GetAttributeValue<EntityReference>(lookUpAttributeName)?.Id == targetResolution.GetAttributeValue<EntityReference>(lookUpAttributeName)?.Id);

                            // The source close is matched on equal createdon and the same parent
                            // id rather than on record id, and the first match in the sorted list
                            // is used. A canceled record with no match is traced, counted and
                            // skipped.
                            if (resolution == null)
                            {
                                Tools.TracelogWrite($"No record was found in sourc efor record with id {targetResolution.Id}", EntryType.Error, Tracing.Data);
                                tracker.CurrentOnData++;
                                continue;
                            }
                            // A record whose modifiedon already equals the source value is
                            // skipped, so a rerun does not queue the same update again.
                            if (resolution.GetAttributeValue<DateTime>("modifiedon") == targetResolution.GetAttributeValue<DateTime>("modifiedon"))
                            {
                                Tools.TracelogWrite($"Canceled activity already has correct modifiedon", Tracing.Data);
                                tracker.CurrentOnData++;
                                continue;
                            }
                            // Only modifiedon and modifiedby are sent, both taken from the matched
                            // source close.
                            var updateModifiedInformation = new Entity(targetResolution.LogicalName)
                            {
                                Id = targetResolution.Id,
                                ["modifiedon"] = resolution["modifiedon"],
                            };
                            // The source modifier is handed over as it stands: TouchModifiedFields
                            // replaces a mapped id, leaves out an unmapped system user so that the
                            // target keeps its own value, and copies other types such as a team.
                            updateModifiedInformation["modifiedby"] = resolution.GetAttributeValue<EntityReference>("modifiedby");

                            // The ChangeInformation names the two fields to write. The request is
                            // queued on the same batcher and sent by the Finish call below.
                            batcher.Add(ReceivingCrm.TouchModifiedFields(new ChangeInformation(updateModifiedInformation, new string[] { "modifiedon", "modifiedby" }), "owneridtype", null));
                            // Each canceled record advances progress exactly once, whichever path
                            // it takes.
                            tracker.CurrentOnData++;
                        }

                        Tools.TracelogWrite($"Update of modfied attributes on canceled {close.Close}s finished", Tracing.Data);
                        tracker.DataDescription = $"Modifying canceled {close.Close}s: {tracker.CurrentOnData} / {tracker.TotalOnData}";
                        tracker.RefreshDataView();

                        batcher.Finish();
                        _logInformation($"Finished setting of {close.Close}");
                    }

                    _logInformation("Resolutions were created");

                    Tools.TracelogWrite("Removing Steps from Plug-Ins", Tracing.Data);
                    // Steps are removed after each close type, so the next type registers its own
                    // set.
                    _plugInSteps.AllStepCleanUp();
                }

            }
            catch (Exception ex)
            {
                // The message and stack trace go to both the trace and the error log before the
                // exception is rethrown unchanged.
                Tools.TracelogWrite($"Exception during create of resolutions: {ex.Message} , {ex.StackTrace}", EntryType.Error, Tracing.All);
                _logError($"Exception during create of resolutions: {ex.Message} , {ex.StackTrace}");
                throw;
            }
            finally
            {
                // Runs on success as well, so the steps are cleaned up again on the normal path
                // and also when an exception ends the loop early.
                _plugInSteps.AllStepCleanUp();
            }


            Tools.TracelogWrite("CreateResolution finished", Tracing.FunctionCalls);
        }

        #endregion



    }
}
