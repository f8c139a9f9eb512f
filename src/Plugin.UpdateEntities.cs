/*
 * Copies changed records from the source CRM into the receiving CRM, one entity at a time.
 * UpdateEntities registers two plug-in steps. For each configured entity it compares change
 * information on both sides and fetches the differing source records in partitions. It then strips
 * or adjusts attributes for each entity type, passes the records through FilterEntityReference and
 * queues update requests, plus SetState requests where needed, on a BatchHandler whose
 * BatchSentEvent reports to HandleBatcher. Pause and Cancel are checked after each partition, and
 * ReceiveCreateBatchResult is a separate handler for create batches that counts faults into
 * _continueCreate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Discovery;

namespace CrmToOnlineExecutable
{
	public partial class Plugin
	{
		/// <summary>
		/// Handles the result of a create batch. Every faulted response is logged with its chain of
		/// inner faults and added to Tools.Errors, and each one raises _continueCreate except a
		/// queueitem fault carrying the single error code checked below. A batch without faults
		/// only writes trace lines.
		/// </summary>
		public void ReceiveCreateBatchResult(BatchHandler b, SendBatchEventArgs e)
		{
			Tools.TracelogWrite("RecieveCreateBatch answered", Tracing.FunctionCalls);
			Tools.TracelogWrite($"Batch executed: {e.SentBatchSize}", Tracing.ServerCalls);

			if (e.HasFault)
			{
				Tools.TracelogWrite("Errors occured during create", Tracing.ServerCalls);

				_logInformation("Errors occured during create aborting");

				foreach (var r in e.Responses.Where(r => r.Fault != null))
				{
					_logError($@"Error during {r.RequestName} of {r.ItemReference.LogicalName} with id {r.ItemReference.Id}: {r.Fault.Message}");
					Tools.TracelogWrite($@"Error during {r.RequestName} of {r.ItemReference.LogicalName} with id {r.ItemReference.Id}: {r.Fault.Message}{Environment.NewLine}	TraceText: {r.Fault.TraceText}", EntryType.Error, Tracing.All);

					// Follows InnerFault until it is null, so nested server errors of any depth
					// reach the trace.
					for (var fault = r.Fault.InnerFault; fault != null; fault = fault.InnerFault)
						Tools.TracelogWrite($@"Innerfault: {fault.Message}{Environment.NewLine}  TraceText: {fault.TraceText}", EntryType.Error, Tracing.ServerCalls);
					Tools.Errors.Add(r);
					// A queueitem response with exactly this ErrorCode is still logged and stored
					// in Tools.Errors, but it does not increase _continueCreate.
					if (r.ItemReference.LogicalName == "queueitem")
					{
						if (r.Fault?.ErrorCode == -2147220186)
							continue;
					}
					_continueCreate++;
				}
			}
			Tools.TracelogWrite("Batch created", Tracing.FunctionCalls | Tracing.ServerCalls);
		}
		/// <summary>
		/// Loads users on both systems and builds the entity list from Tools.UpdateEntities minus
		/// the configured exclusions. It registers the plug-in steps, updates each entity in turn
		/// and removes the steps once the loop ends. For each entity it picks a batch handler,
		/// diffs the change information, queues updates partition by partition, then calls Finish
		/// once more for the entity.
		/// </summary>
		public void UpdateEntities()
		{
			// Entities in this array are left out of the phase 20 step's entity list, but they are
			// still updated by the loop below.
			var cannotAssignStep = new[] { "resourcespec", "constraintbasedgroup", "teamtemplate" };

			_logInformation("======== Updating entities ========");
			Tools.TracelogWrite("Begin update of entities", Tracing.FunctionCalls);

			SourceCrm.RetrieveUsers();
			ReceivingCrm.RetrieveUsers();

			var progressTracker = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);
			// Excluded entities are dropped here, so neither the step registration nor the loop
			// sees them, and TotalOnEntity counts only what remains.
			var entities = Tools.UpdateEntities.Where(s => !Tools.Configuration.ExcludedEntities.Contains(s)).ToList();
			progressTracker.TotalOnEntity = entities.Count;

			Tools.TracelogWrite("Creating Steps for all Entities", Tracing.ServerCalls);
			// Phase 10 is registered with PlugInStepCollection.ConfigurationString and phase 20
			// with a comma-joined list of entity names, such as "account,contact" for those two;
			// both steps are for the Update message.
			_plugInSteps.CreateStep("Torvarix.CrmToOnline.Plugin.UpdatePhase10",
				null, 10, "Update", PlugInStepCollection.ConfigurationString);
			_plugInSteps.CreateStep("Torvarix.CrmToOnline.Plugin.UpdatePhase20",
				null, 20, "Update", String.Join(",", entities.Where(e => !cannotAssignStep.Contains(e))));
			Tools.TracelogWrite("Steps for Entities were created", Tracing.ServerCalls);
			_logInformation("Plug-In Steps created");
			foreach (string entity in entities)
			{

				// Only entities whose target metadata passes Tools.HasModifiedOn add to
				// UpdatedData for each record they queue.
				bool isModifiedEntity = Tools.HasModifiedOn(ReceivingCrm.GetEntityMetadata(entity));

				BatchHandler batchHandler;
				// systemuser and incidentresolution skip the update here but still count as one
				// finished entity; email only gets a contact check and then goes on to the normal
				// update.
				switch (entity)
				{
					case "systemuser":
						_logInformation(entity + " will be updated later");
						progressTracker.CurrentOnEntity++;
						continue;
					case "incidentresolution":
						_logInformation(entity + " will be set later");
						progressTracker.CurrentOnEntity++;
						continue;
					case "email":
						_logInformation("Entity: " + entity + " - Check OutlookLostContact in Target CRM");
						Tools.TracelogWrite("Check OutlookLostContact in Target CRM", Tracing.FunctionCalls | Tracing.Data);

						string fetchContactExists = "<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'>" +
													"<entity name='contact'>" +
													"<attribute name='contactid' />" +
													"<filter type='and'>" +
													"<condition attribute='contactid' operator='eq' value='" + Tools.Configuration.OutlookLostContact + "' />" +
													"</filter>" +
													"</entity>" +
													"</fetch>";
						// Looks for the configured OutlookLostContact id among the target
						// contacts; a missing contact only writes a trace warning and does not
						// stop the email update.
						if (ReceivingCrm.ExecuteRetrieveMultiple(new FetchExpression(fetchContactExists)).Entities.Count < 1)
						{
							Tools.TracelogWrite("Warning - OutlookLostContact with Guid: " + Tools.Configuration.OutlookLostContact + " not found in Target CRM!", Tracing.FunctionCalls | Tracing.Data);
						}
						else
						{
							_logInformation("OutlookLostContact with Guid: " + Tools.Configuration.OutlookLostContact + " found in Target CRM.");
							Tools.TracelogWrite("OutlookLostContact with Guid: " + Tools.Configuration.OutlookLostContact + " found in Target CRM.", Tracing.FunctionCalls | Tracing.Data);
						}
						break;
				}
				// annotation and email get a BatchHandler built with the extra argument 10, and
				// every other entity uses the two-argument constructor. A new handler is made for
				// each entity, so its queued requests never mix entities.
				batchHandler = (entity == "systemuser" || entity == "annotation" || entity == "email")
					? new BatchHandler(ReceivingCrm.OrganizationService, Tools, 10)
					: new BatchHandler(ReceivingCrm.OrganizationService, Tools);
				batchHandler.BatchSentEvent += HandleBatcher;
				_logInformation("Start Updating: " + entity);
				Tools.TracelogWrite("====================================", Tracing.FunctionCalls | Tracing.Data);
				Tools.TracelogWrite("Updating " + entity, Tracing.FunctionCalls | Tracing.Data);

				progressTracker.EntityDescription = "Updating " + entity;

				var sourceEntityCollection = SourceCrm.ChangeInformation.FromEntity(entity).ToList();
				Tools.TracelogWrite($"SourceEntityCollection was set: {sourceEntityCollection.Count}", Tracing.Data);

				var targetEntityCollection = ReceivingCrm.ChangeInformation.FromEntity(entity).ToList();
				Tools.TracelogWrite($"TargetEntityCollection was set: {targetEntityCollection.Count}", Tracing.Data);

				// Except keeps the source entries for which ChangeInformationDateTimeComparer
				// finds no equal entry in the target list, and as a set operation it also drops
				// duplicates; only the ids are kept. For example, 500 source entries of which 480
				// match the target leave 20 ids to update.
				var recordsToUpdate = sourceEntityCollection.Except(targetEntityCollection, new ChangeInformationDateTimeComparer(Tools))
					.Select(a => a.ItemReference.Id).ToList();
				progressTracker.TotalOnData = recordsToUpdate.Count;
				_logInformation(progressTracker.TotalOnData + " records found in source CRM.");

				Tools.TracelogWrite(progressTracker.TotalOnData + " records found in source CRM.", Tracing.Data);

				var nextResetOnDataDescription = Tools.Configuration.BatchSize;
				// Ids are handled in partitions sized by Configuration.BatchSize, and Pause and
				// Cancel are honoured after each partition.
				foreach (var partition in recordsToUpdate.Partition(Tools.Configuration.BatchSize))
				{
					// These three entities are fetched through the user-level retrieval and
					// written under their owners' identities, so they bypass the attribute
					// adjustments further down.
					if (entity == "userquery" || entity == "userqueryvisualization" || entity == "userform")
					{
						var sourceRecords = SourceCrm.GetUserLevelEntityWithAllAttributes(entity, partition, progressTracker);

						Tools.TracelogWrite("Completed retrieving source records (max: 1000) for entity: " + entity, Tracing.Data | Tracing.ServerCalls);

						// Records without an owner fall into the Guid.Empty group.
						var groupedEntities = sourceRecords.Entities.GroupBy(e => e.GetAttributeValue<EntityReference>("ownerid")?.Id ?? Guid.Empty);
						foreach (var grp in groupedEntities)
						{
							// An owner found in UserMapping is impersonated on the receiving side
							// as the mapped user; any other owner, including Guid.Empty unless it
							// is mapped, runs under the original identity.
							if (Tools.Configuration.UserMapping.ContainsKey(grp.Key))
							{
								ReceivingCrm.Impersonate(Tools.Configuration.UserMapping[grp.Key]);
							}
							else
							{
								ReceivingCrm.Original();
							}
							foreach (var userqueryform in grp)
							{
								progressTracker.DataDescription = String.Format("{0} / {1}",
									progressTracker.CurrentOnData, progressTracker.TotalOnData);
								Tools.TracelogWrite("Adding Record with ID: " + userqueryform.Id + " to the Batch for Update.", EntryType.Information, Tracing.ServerCalls);
								try
								{

									// This Add also passes the source record itself, which the
									// generic path below does not.
									batchHandler.Add(ReceivingCrm.UpdateRecord(FilterEntityReference(userqueryform)), userqueryform);
									if (isModifiedEntity)
									{
										progressTracker.UpdatedData++;
									}
								}
								catch (Exception ex)
								{
									_logError("Exception during update of Batcher: " + ex);
									Tools.TracelogWrite(@"Exception during update of Batcher: " + ex, EntryType.Warning, Tracing.ServerCalls);
									// A failed Add still advances CurrentOnData, so the counter
									// covers every record of the group.
									progressTracker.CurrentOnData++;
									continue;
								}

								Tools.TracelogWrite("Record with ID: " + userqueryform.Id + " added to Batcher for Update." + Environment.NewLine, EntryType.Information, Tracing.ServerCalls);
								progressTracker.CurrentOnData++;
							}
							progressTracker.DataDescription = String.Format("{0} / {1}",
								progressTracker.CurrentOnData, progressTracker.TotalOnData);
							// Finish is called once per owner group, before the next group
							// switches the identity, so that group's queued updates are flushed
							// while its identity is still set.
							batchHandler.Finish();
						}
						// Restores the original identity after the last group, so the next
						// partition or entity does not run impersonated; continue then skips the
						// generic retrieval.
						ReceivingCrm.Original();
						continue;
					}
					var entityCollection = SourceCrm.GetEntityWithAllAttributes(entity, partition);

					Tools.TracelogWrite("Completed retrieving source records (max: 1000) for entity: " + entity, Tracing.Data | Tracing.ServerCalls);

					foreach (var sourceEntity in entityCollection.Entities)
					{
						// nextResetOnDataDescription steps forward by BatchSize, so the label also
						// refreshes whenever the counter reaches a whole multiple of it. For
						// example, with BatchSize 1000 that happens at 1000, 2000 and 3000.
						if (progressTracker.CurrentOnData == nextResetOnDataDescription)
						{
							progressTracker.DataDescription = String.Format("{0} / {1}", progressTracker.CurrentOnData, progressTracker.TotalOnData);
							nextResetOnDataDescription += Tools.Configuration.BatchSize;
						}
						try
						{
							// Adjusts attributes for each entity type before the update, and
							// removed attributes are simply not sent. A continue inside a case
							// leaves the switch and skips the whole record, after CurrentOnData
							// has been advanced.
							switch (entity)
							{
								case "transactioncurrency":
									{
										// The base-currency check uses the mapped target reference
										// when Tools.EntityMapping holds the source id, and the
										// source reference otherwise. A target base currency loses
										// exchangerate from the update.
										if (sourceEntity.Contains("exchangerate") && ReceivingCrm.IsBaseCurrency(Tools.EntityMapping.ContainsKey(sourceEntity.Id)
												   ? Tools.EntityMapping[sourceEntity.Id]
												   : sourceEntity.ToEntityReference()))
										{
											Tools.TracelogWrite($"Entity with id  {sourceEntity.Id} is basecurrency in target, removing exchange rate", Tracing.Data);
											sourceEntity.Attributes.Remove("exchangerate");
										}
										break;
									}
								case "businessunit":
									{
										Tools.TracelogWrite("Checking BU", Tracing.Data);
										if (sourceEntity.Contains("organizationid"))
											sourceEntity.Attributes.Remove("organizationid");
										break;
									}
								case "systemuser":
									{
										if (sourceEntity.Contains("domainname"))
										{
											Tools.TracelogWrite("Removing domainname from systemuser", Tracing.Data);
											sourceEntity.Attributes.Remove("domainname");
										}
										if (sourceEntity.Contains("calendarid"))
										{
											Tools.TracelogWrite("Removing calendarid from systemuser", Tracing.Data);
											sourceEntity.Attributes.Remove("calendarid");
										}
										if (sourceEntity.Contains("queueid"))
										{
											Tools.TracelogWrite("Removing queueid from systemuser", Tracing.Data);
											sourceEntity.Attributes.Remove("queueid");
										}

										if (sourceEntity.Contains("defaultmailbox"))
										{
											Tools.TracelogWrite("Removing defaultmailbox from systemuser", Tracing.Data);
											sourceEntity.Attributes.Remove("defaultmailbox");
										}
										if (sourceEntity.Contains("organizationid"))
										{
											Tools.TracelogWrite("Removing organizationid from systemuser", Tracing.Data);
											sourceEntity.Attributes.Remove("organizationid");
										}
										break;
									}
								case "team":
									{
										Tools.TracelogWrite("Checking Team", Tracing.Data);
										// Removes whichever of these four attributes the record
										// actually has.
										new [] { "organizationid", "businessunitid", "queueid", "isdefault" }.Where(sourceEntity.Contains).ToList().ForEach(a => sourceEntity.Attributes.Remove(a));
										break;
									}
								case "recurringappointmentmaster":
									{
										Tools.SelectArgumentsAppointmentMaster(sourceEntity);
										break;
									}
								case "activitymimeattachment":
									{
										new[] { "activitymimeattachmentidunique", "attachmentid" }.Where(sourceEntity.Contains).ToList().ForEach(a => sourceEntity.Attributes.Remove(a));
										break;
									}
								case "role":
									{
										// A role with a parentroleid is counted and skipped
										// without an update.
										if (sourceEntity.Contains("parentroleid"))
										{
											Tools.TracelogWrite("Role is inherited, skipping", Tracing.Data);
											progressTracker.CurrentOnData++;
											continue;
										}
										break;
									}
								case "queue":
									{
										// Queues listed in Tools.ExcludeQueues are reported
										// through _logError and skipped.
										if (Tools.ExcludeQueues.Contains(sourceEntity.Id))
										{
											Tools.TracelogWrite($"Warning: Source Queue {sourceEntity.Id} not upddated.", Tracing.Data);
											_logError($"Warning: Source Queue {sourceEntity.Id} not upddated.");
											progressTracker.CurrentOnData++;
											continue;
										}
										break;
									}
								// Both entities share one case that strips the creation and
								// modification fields.
								case "resourcespec":
								case "constraintbasedgroup":
									{
										if (sourceEntity.Contains("createdon"))
										{
											Tools.TracelogWrite("Removing createdon", Tracing.Data);
											sourceEntity.Attributes.Remove("createdon");
										}
										if (sourceEntity.Contains("createdby"))
										{
											Tools.TracelogWrite("Removing createdby", Tracing.Data);
											sourceEntity.Attributes.Remove("createdby");
										}
										if (sourceEntity.Contains("modifiedon"))
										{
											Tools.TracelogWrite("Removing modifiedon", Tracing.Data);
											sourceEntity.Attributes.Remove("modifiedon");
										}
										if (sourceEntity.Contains("modifiedby"))
										{
											Tools.TracelogWrite("Removing modifiedby", Tracing.Data);
											sourceEntity.Attributes.Remove("modifiedby");
										}
										break;
									}
							}
						}
						catch (Exception ex)
						{
							// An exception from these adjustments skips the record but keeps the
							// progress count moving.
							_logError("Error trying to Update an Entity: " + ex);
							Tools.TracelogWrite("Error trying to Update: " + ex, EntryType.Warning, Tracing.Data);
							progressTracker.CurrentOnData++;
							continue;
						}

						Tools.TracelogWrite("Adding Record with ID: " + sourceEntity.Id + " to the Batch for Update.", EntryType.Information, Tracing.ServerCalls);
						try
						{

							// The SetStateRequest takes the state before the update strips it, and
							// the record's id after the update has mapped it; it is added after the
							// update, so the target receives the field update first and the state
							// change second, in the same batch.
							SetStateRequest setStateRequest = null;

							// IsInValidState decides whether a state change must follow the
							// update; SetStateRecord builds that request from the still-unfiltered
							// source record.
							if (ReceivingCrm.IsInValidState(sourceEntity))
							{
								Tools.TracelogWrite("Record is not in its right state, adding SetStateRequest", Tracing.ServerCalls);
								setStateRequest = ReceivingCrm.SetStateRecord(sourceEntity);
							}
							batchHandler.Add(ReceivingCrm.UpdateRecord(FilterEntityReference(sourceEntity)));
							if (setStateRequest != null)
							{
								setStateRequest.EntityMoniker = sourceEntity.ToEntityReference();
								batchHandler.Add(setStateRequest);
							}
							if (isModifiedEntity)
							{
								progressTracker.UpdatedData++;
							}
						}
						catch (Exception ex)
						{
							// Any exception while building or adding the requests skips the rest
							// of this record. A request already added for it stays queued.
							_logError("Exception during update of Batcher: " + ex);
							Tools.TracelogWrite("Exception during update of Batcher: " + ex, EntryType.Warning, Tracing.ServerCalls);
							progressTracker.CurrentOnData++;
							continue;
						}

						Tools.TracelogWrite("Record with ID: " + sourceEntity.Id + " added to Batcher for Update." + Environment.NewLine,
							EntryType.Information, Tracing.ServerCalls);
						progressTracker.CurrentOnData++;
						progressTracker.DataDescription = String.Format("{0} / {1}",
							progressTracker.CurrentOnData, progressTracker.TotalOnData);
					}
					// While paused, the thread checks every 500 ms, and a cancel request ends the
					// wait at once.
					while (Pause && !Cancel)
					{
						System.Threading.Thread.Sleep(500);
					}
					if (Cancel)
					{
						_logInformation("Prozess wird abgebrochen");
						Tools.TracelogWrite("Prozess wird abgebrochen", Tracing.FunctionCalls);
						CancelExecution();
					}
				}
				// If Finish throws, the error is reported and CurrentOnEntity is not increased
				// for this entity; the loop goes on with the next entity.
				try
				{
					// Finish runs once more after all partitions; for the user-level entities it
					// comes after their per-group calls.
					progressTracker.DataDescription = String.Format("{0} / {1}",
					progressTracker.CurrentOnData, progressTracker.TotalOnData);
					progressTracker.RefreshDataView();
					batchHandler.Finish();
					progressTracker.CurrentOnEntity++;
				}
				catch (Exception ex)
				{
					Tools.TracelogWrite("Error during finish of batcher: " + ex.Message, EntryType.Error, Tracing.ServerCalls);
					_logError("Error during finish of batcher: " + ex.Message);
				}
				_logInformation("Finished Updating: " + entity);
			}
			// Runs after the entity loop and removes the plug-in steps registered at the start.
			_plugInSteps.AllStepCleanUp();
			_logInformation("Plug-In Steps removed");
			Tools.TracelogWrite("Update Process Finished - Emptying Batchhandler" + Environment.NewLine, Tracing.FunctionCalls | Tracing.Data);
		}

		/// <summary>
		/// Attached to each update BatchHandler's BatchSentEvent. It logs every faulted response
		/// with its inner faults and stores it in Tools.Errors; unlike ReceiveCreateBatchResult it
		/// has no skip rule and changes no counter.
		/// </summary>
		public void HandleBatcher(BatchHandler b, SendBatchEventArgs e)
		{
			Tools.TracelogWrite("Batchhandler was started", Tracing.FunctionCalls);
			Tools.TracelogWrite("Batch was sent", Tracing.Data);

			if (e.HasFault)
			{
				foreach (var r in e.Responses.Where(r => r.Fault != null))
				{
					Tools.TracelogWrite($@"Error during {r.RequestName} of {r.ItemReference.LogicalName} with id {r.ItemReference.Id}: {r.Fault.Message}{Environment.NewLine}	Tracetext: {r.Fault.TraceText}", EntryType.Error, Tracing.ServerCalls);
					_logError($@"Error during {r.RequestName} of {r.ItemReference.LogicalName} with id {r.ItemReference.Id}: {r.Fault.Message}");

					for (var fault = r.Fault.InnerFault; fault != null; fault = fault.InnerFault)
						Tools.TracelogWrite($@"Innerfault: {fault.Message}{Environment.NewLine}	TraceText: {fault.TraceText}",
							EntryType.Error, Tracing.ServerCalls);
					Tools.Errors.Add(r);
				}
			}
			else { Tools.TracelogWrite("All were completed", Tracing.FunctionCalls | Tracing.ServerCalls); }

			Tools.TracelogWrite("BatchHandler ended", Tracing.FunctionCalls);
		}

		/// <summary>
		/// Removes every lookup attribute whose target entity is in neither Tools.Entities nor
		/// Tools.AllowedLookupEntities and logs each removal. It returns the same instance it was
		/// given, so the caller's record is changed too. Lookups with a null LogicalName and
		/// non-lookup values are kept. For example, a parentaccountid lookup to account is removed
		/// when account is in neither list and is logged with "-&gt; account".
		/// </summary>
		public Entity FilterEntityReference(Entity record)
		{
			var removeReferences = new List<string>();
			var nameValuePairs = new Dictionary<string, string>();
			foreach (var attr in record.Attributes)
			{
				if (attr.Value is EntityReference)
				{
					var entRef = (EntityReference)attr.Value;
					if (entRef.LogicalName != null && !Tools.Entities.Contains(entRef.LogicalName) && !Tools.AllowedLookupEntities.Contains(entRef.LogicalName))
					{
						removeReferences.Add(attr.Key);
						nameValuePairs.Add(attr.Key, entRef.LogicalName);
					}
				}
			}
			// Keys are collected first and removed in this second loop, because removing entries
			// from Attributes while enumerating it would throw.
			foreach (var attr in removeReferences)
			{
				record.Attributes.Remove(attr);
				Tools.TracelogWrite($@"Attribute {attr} removed from {record.LogicalName} ({record.Id}) -> {nameValuePairs[attr]}", Tracing.Data);
				_logInformation($@"Attribute {attr} removed from {record.LogicalName} ({record.Id}) -> {nameValuePairs[attr]}");
			}
			return record;
		}
	}
}
