/*
 * Two long-running operations that copy data from a source organization service to a target one.
 * Each operation loads a Config from the two logins, replaces Tools, and picks each service from
 * the config when its login is empty or builds it from the login otherwise. Each then checks both
 * connections with WhoAmIRequest. CreateAttachments registers two plug-in steps on email in the
 * target, finds source activitymimeattachment records not matched in the target, and queues create
 * requests for them in a BatchHandler. UpdateUser reads every source systemuser and executes an
 * update for each one directly against the target. Both log exceptions instead of rethrowing them,
 * and in their finally blocks raise the execution-ended event and finish Tools output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrmToOnlineExecutable.Properties;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable
{
    public partial class Plugin
    {
        public void CreateAttachments()
        {
            try
            {
                // Runs on the Tools instance that exists before this call; the assignment
                // below then replaces it with one built from the freshly loaded configuration.
                Tools.CreateDirectories();
                _logInformation("Loading Configuration");
                // The Config is built from the same two logins that decide below whether services
                // come from it.
                var config = new Config(_oldServiceLogin, _newServiceLogin);
                _logInformation("Configuration loaded");

                // All later trace output, including the catch block, goes through this new Tools
                // instance.
                Tools = new Tools(config);
                Tools.TracelogWrite("CreateAttachments started", Tracing.FunctionCalls);

                // An empty login means the service is taken from the configuration instead of
                // being created.
                if (_oldServiceLogin.IsEmpty)
                {
                    Tools.TracelogWrite("Saving Service Config for Source", Tracing.Data);
                    _logInformation("Getting Source Service from Config");
                    _oldService = config.SourceCrmService;
                }
                else
                {
                    _logInformation("Creating OrganizationService for Source System");
                    _oldService = Tools.CreateOrganizationService(_oldServiceLogin);
                }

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
                SourceCrm = new SourceCrmConnection(_oldService, Tools);
                // Any connection failure is replaced by an Exception with a fixed message, which
                // the outer catch then logs.
                try
                {
                    Tools.TracelogWrite("Checking Connection to SourceCrm", Tracing.ServerCalls);
                    _logInformation("Execute WhoAmIRequest for Source System");
                    SourceCrm.OrganizationService.Execute(new WhoAmIRequest());
                }
                catch (Exception)
                {
                    throw new Exception("Could not connect to Source System");
                }

                ReceivingCrm = new ReceivingCrmConnection(_newService, Tools);
                try
                {
                    Tools.TracelogWrite("Checking Connection to RecievingCrm", Tracing.ServerCalls);
                    _logInformation("Execute WhoAmIRequest for Target System");
                    // The target's WhoAmI UserId is stored as CallerId, so this call both checks
                    // the connection and records the calling user.
                    ReceivingCrm.CallerId = ((WhoAmIResponse)ReceivingCrm.OrganizationService.Execute(new WhoAmIRequest())).UserId;
                }
                catch (Exception)
                {
                    throw new Exception("Could not connect to Target System");
                }

                // These email Update steps stay registered only for the duration of the run. The
                // finally block removes them through AllStepCleanUp when ReceivingCrm is set.
                _plugInSteps = new PlugInStepCollection(ReceivingCrm, Tools, false);
                _plugInSteps.CreateStep("Torvarix.CrmToOnline.Plugin.UpdatePhase10", "email", 10, "Update",
                    PlugInStepCollection.ConfigurationString);
                _plugInSteps.CreateStep("Torvarix.CrmToOnline.Plugin.UpdatePhase20", "email", 20, "Update", "email");

                SourceCrm.Tools = Tools;
                _logInformation("Creating attachements");
                _logInformation("Retrieving Records for comparison");
                Tools.TracelogWrite("Getting targetcollection for ActivityMimeAttachments", Tracing.Data);

                // Only one entity type is processed, so the entity counters are fixed at 1 of 1.
                var tracker = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter)
                {
                    TotalOnEntity = 1,
                    CurrentOnEntity = 1,
                    EntityDescription = "Importing Activitymimeattachments"
                };
                var targetCollection = ReceivingCrm.GetTargetEntityWithAttributes("activitymimeattachment", _logInformation);
                Tools.TracelogWrite("Getting SourceCollection for attachments", Tracing.Data);
                var sourceCollection = new ChangeInformationCollection(SourceCrm.GetSourceEntityWithAttributes("activitymimeattachment", tracker).Entities);

                Tools.TracelogWrite("Setting attachments for transfer", Tracing.Data);
                // Except keeps only source items that ChangeInformationComparer finds no match for
                // in the target, and it also drops duplicates, so each remaining id is transferred
                // at most once.
                var transferAttachments = sourceCollection
                    .Except(targetCollection, new ChangeInformationComparer())
                    .Select(c => c.ItemReference.Id).ToList();

                _logInformation($"{transferAttachments.Count} attachments to transfer");
                Tools.TracelogWrite($"Writing {transferAttachments.Count} attachments", Tracing.Data);
                Tools.TracelogWrite("Invoking Batchhandler", Tracing.Data);
                var batcher = new BatchHandler(ReceivingCrm.OrganizationService, Tools);
                batcher.BatchSentEvent += HandleBatcher;

                tracker.TotalOnData = transferAttachments.Count;
                tracker.CurrentOnData = 0;
                var inc = 0;
                tracker.DataDescription = $"Attachments: {inc} / {tracker.TotalOnData}";
                // Only ids are held in memory. Full records are fetched one partition at a time,
                // using the configured BatchSize.
                foreach (var ids in transferAttachments.Partition(Tools.Configuration.BatchSize))
                {
                    var collection = SourceCrm.GetEntityWithAllAttributes("activitymimeattachment", ids);
                    foreach (var entity in collection.Entities)
                    {
                        Tools.TracelogWrite($"Checking attachment with id {entity.Id} Removing attributes", Tracing.Data);
                        // These attributes are stripped before the record is created in the
                        // target. Filtering with Contains limits removal to the attributes that
                        // are actually present.
                        new[]
                        {
                            "activitymimeattachmentidunique",
                            "attachmentid",
                            "objecttypecode",
                            "objectid"
                        }.Where(entity.Contains).ToList().ForEach(a => entity.Attributes.Remove(a));
                        Tools.TracelogWrite("Adding Set to Batcher", Tracing.Data);
                        // Progress is reported every BatchSize records. With BatchSize 100 and 250
                        // records, updates happen at 100 and 200, and the final 250 is set after
                        // the loop.
                        if (++inc % Tools.Configuration.BatchSize == 0)
                        {
                            tracker.CurrentOnData = inc;
                            tracker.DataDescription = $"Attachments: {inc} / {tracker.TotalOnData}";
                        }

                        // The attribute count is taken before FilterEntityReference so the code
                        // can detect whether the filter removed any attribute.
                        var attributeCount = entity.Attributes.Count;
                        var filteredEntity = FilterEntityReference(entity);
                        // Only unchanged records are queued for creation. A record that lost
                        // attributes is skipped, and its entry is deleted from
                        // SourceCrm.ChangeInformation.
                        if (attributeCount == filteredEntity.Attributes.Count)
                        {
                            batcher.Add(ReceivingCrm.CreateRecord(filteredEntity));
                        }
                        else
                        {
                            Tools.TracelogWrite($"Record with ID: {entity.Id} not added to Batcher for Create -> 1 or more required fields can't be created.{Environment.NewLine}", EntryType.Information, Tracing.ServerCalls);
                            _logInformation(string.Format("{0} mit ID {1} wird nicht angelegt, da mindestens 1 Pflichtfeld nicht vorhanden ist.", entity.LogicalName, entity.Id));

                            if (SourceCrm.ChangeInformation.Contains(entity.Id))
                                SourceCrm.ChangeInformation.Delete(entity.Id);
                        }
                    }
                }

                _logInformation("Finishing Batcher");
                Tools.TracelogWrite("Finishing last Batch", Tracing.Data);
                tracker.CurrentOnData = inc;
                tracker.DataDescription = $"Attachments: {inc} / {tracker.TotalOnData}";
                // Finish is called once, after every record has been added, with the progress
                // counters set to their final value first.
                batcher.Finish();

                _logInformation("Attachements were created");
                Tools.TracelogWrite("CreateAttachments finished", Tracing.FunctionCalls);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers of CreateAttachments never see
                // it. Tools?. covers a failure at the very first line, when Tools may still be
                // null.
                Tools?.TracelogWrite(
                    $"{Environment.NewLine}Fehler beim Ausführen des Tools.{Environment.NewLine}Fehlermeldung: {ex}",
                    EntryType.Error, Tracing.All);
                Tools?.WriteErrors();

                // This inner try keeps a failure in the error logging itself from escaping the
                // catch block.
                try
                {
                    _logError($"Ausführungsfehler: {ex} , {ex.StackTrace}");
                    Tools?.TracelogWrite("Tool - Ausführungsfehler", EntryType.Error, Tracing.All);
                }
                catch (Exception innerEx)
                {
                    _logError("Could not write exception: " + innerEx);
                }
            }
            finally
            {
                // Plug-in steps are cleaned up only when a target connection object exists.
                if (ReceivingCrm != null)
                {
                    _plugInSteps?.AllStepCleanUp();
                }
                // The end-of-execution event is raised before trace output is finished.
                RaiseExecutionEndedEvent();
                Tools?.FinishWrite();
            }
        }

        public void UpdateUser()
        {
            try
            {
                // The same setup sequence as CreateAttachments: config, Tools replacement, service
                // selection and WhoAmI checks, but no plug-in steps are registered.
                Tools.CreateDirectories();
                _logInformation("Loading Configuration");
                var config = new Config(_oldServiceLogin, _newServiceLogin);
                _logInformation("Configuration loaded");

                Tools = new Tools(config);
                Tools.TracelogWrite("UpdateUser started", Tracing.FunctionCalls);

                if (_oldServiceLogin.IsEmpty)
                {
                    Tools.TracelogWrite("Saving Service Config for Source", Tracing.Data);
                    _logInformation("Getting Source Service from Config");
                    _oldService = config.SourceCrmService;
                }
                else
                {
                    _logInformation("Creating OrganizationService for Source System");
                    _oldService = Tools.CreateOrganizationService(_oldServiceLogin);
                }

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

                SourceCrm = new SourceCrmConnection(_oldService, Tools);
                try
                {
                    Tools.TracelogWrite("Checking Connection to SourceCrm", Tracing.ServerCalls);
                    _logInformation("Execute WhoAmIRequest for Source System");
                    SourceCrm.OrganizationService.Execute(new WhoAmIRequest());
                }
                catch (Exception)
                {
                    throw new Exception("Could not connect to Source System");
                }

                ReceivingCrm = new ReceivingCrmConnection(_newService, Tools);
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

                SourceCrm.Tools = Tools;
                _logInformation("Updating Users");
                Tools.TracelogWrite("Getting Systemuser from source and target", Tracing.Data);

                var tracker = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);
                var userBatcher = new BatchHandler(ReceivingCrm.OrganizationService, Tools, 10);
                userBatcher.BatchSentEvent += HandleBatcher;
                // This variable is reused. During paging it holds the previous CurrentOnData, and
                // afterwards it counts updated users.
                var modifiedDateCounter = 0;
                tracker.TotalOnEntity = 1;
                tracker.CurrentOnEntity = 1;
                Tools.TracelogWrite("Retrieving User from Source", Tracing.Data);
                // The total grows by 5000 for each page that reports more records, so it is an
                // estimate while paging. It is reset to the real count below.
                var sourceUsers = SourceCrm.GetEntityAllAttributes("systemuser").ForEach(e =>
                    {
                        // The callback runs once per page as ToList enumerates. If TotalOnData
                        // starts at 0, pages of 5000, 5000 and 1200 with MoreRecords true, true
                        // and false give a total of 10000 and a current count of 11200.
                        modifiedDateCounter = tracker.CurrentOnData;
                        tracker.TotalOnData += e.MoreRecords ? 5000 : 0;
                        tracker.CurrentOnData = modifiedDateCounter + e.Entities.Count;
                        tracker.DataDescription = $"Retrieving data from Source {tracker.CurrentOnData} / {tracker.TotalOnData}";
                    })
                    .SelectMany(e => e.Entities).ToList();
                Tools.TracelogWrite($"Got {sourceUsers.Count} User", Tracing.Data);

                _logInformation("Updating Systemuser");
                Tools.TracelogWrite("Updating User", Tracing.Data);
                modifiedDateCounter = 0;
                // TotalOnData now becomes the real user count. CurrentOnData keeps the retrieval
                // count until the first update at ten users.
                tracker.TotalOnData = sourceUsers.Count;
                tracker.DataDescription = $"Updating Systemuser {tracker.CurrentOnData} / {tracker.TotalOnData}";
                foreach (var sourceUser in sourceUsers)
                {
                    Tools.TracelogWrite($"Updating User with id {sourceUser.Id}", Tracing.Data);
                    // Each user is updated with a direct Execute call. A failure on one user is
                    // logged and the loop moves on to the next.
                    try
                    {
                        // Unlike the attachment path, the filtered entity is sent without checking
                        // whether attributes were removed.
                        ReceivingCrm.OrganizationService.Execute(ReceivingCrm.UpdateRecord(FilterEntityReference(sourceUser)));
                    }
                    catch (Exception ex)
                    {
                        _logError("Error on updating systemuser: " + ex.Message);
                        Tools.TracelogWrite($"Error during Update of Systemuser {ex.Message}, {ex.StackTrace}", EntryType.Error, Tracing.Data);
                    }

                    // Progress updates every 10 users. With 23 users, the reported values are 10
                    // and 20, then 23 after the loop.
                    if (++modifiedDateCounter % 10 == 0)
                    {
                        tracker.CurrentOnData = modifiedDateCounter;
                        tracker.DataDescription = $"Updating Systemuser {tracker.CurrentOnData} / {tracker.TotalOnData}";
                    }
                }

                Tools.TracelogWrite("Finishing Systemuser batch", Tracing.Data);
                userBatcher.Finish();

                tracker.CurrentOnData = modifiedDateCounter;
                tracker.DataDescription = $"Updating Systemuser {tracker.CurrentOnData} / {tracker.TotalOnData}";
                _logInformation("Update of Users finished");
            }
            catch (Exception ex)
            {
                Tools?.TracelogWrite(
                    $"{Environment.NewLine}Fehler beim Ausführen des Tools.{Environment.NewLine}Fehlermeldung: {ex}",
                    EntryType.Error, Tracing.All);
                Tools?.WriteErrors();

                try
                {
                    _logError($"Ausführungsfehler: {ex} , {ex.StackTrace}");
                    Tools?.TracelogWrite("Tool - Ausführungsfehler", EntryType.Error, Tracing.All);
                }
                catch (Exception innerEx)
                {
                    _logError("Could not write exception: " + innerEx);
                }
            }
            finally
            {
                // No plug-in steps were registered in UpdateUser, so the finally block only
                // signals the end and finishes trace output.
                RaiseExecutionEndedEvent();
                Tools?.FinishWrite();
            }
        }

        /// <summary>
        /// Throws an Exception with a fixed message that this method does not catch, so it goes
        /// straight to the caller.
        /// </summary>
        public void CancelExecution()
        {
            throw new Exception("Execution was canceled through user interface");
        }
    }
}
