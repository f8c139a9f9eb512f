/*
 * Keeps a list of sdkmessageprocessingstep records for a fixed set of plug-in types in one CRM
 * organization, and creates or deletes those records there. When asked, the constructor loads the
 * existing steps of those plug-in types with one joined query. CreateStep resolves the plug-in
 * type, message and optional entity filter by FetchXML, creates a step and adds it to the list.
 * StepCleanUp deletes one step by id, and AllStepCleanUp deletes every listed step and empties the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable
{
	public class PlugInStepCollection
	{
		private readonly Tools _tools;
		private readonly CrmConnection _crmCon;

		/// <summary>
		/// Default configuration value written to each created step; a non-null configuration
		/// argument to CreateStep replaces it.
		/// </summary>
		public static string ConfigurationString = "5770C8EC-725C-E511-8A02-00155D001B38"; //CrmToOnline
		public static string[] UsedPlugins = {"Torvarix.CrmToOnline.Plugin.UpdatePhase10", "Torvarix.CrmToOnline.Plugin.UpdatePhase20", "Torvarix.CrmToOnline.Close.Plugin.CreateIncidentClose20", "Torvarix.CrmToOnline.Close.Plugin.CreateOpportunityClose20", "Torvarix.CrmToOnline.Close.Plugin.CreateOrderClose20", "Torvarix.CrmToOnline.Close.Plugin.CreateQuoteClose20", "Torvarix.CrmToOnline.Close.Plugin.UpdateEntity20"};

		/// <summary>
		/// First throws InvalidOperationException when no listed step has this id; call Contains
		/// first to avoid that.
		/// </summary>
		public PlugInStep this[Guid id]
		{
			get { return _stepIds.First(a => a.Id == id); }
		}

		/// <summary>
		/// Steps loaded at construction plus those CreateStep created successfully; AllStepCleanUp
		/// deletes these.
		/// </summary>
		private readonly List<PlugInStep> _stepIds = new List<PlugInStep>();

		public PlugInStepCollection(CrmConnection crmCon, Tools tools, bool checkForExistingSteps)
		{
			this._tools = tools;
			this._crmCon = crmCon;
			// Without the check the list starts empty, so AllStepCleanUp only removes steps
			// created through this instance.
			if (!checkForExistingSteps)
				return;
			GetAllStepsInSystem();
		}

		private void GetAllStepsInSystem()
		{
			// The inner joins keep only steps of the listed plug-in types that have a message; the
			// left join keeps steps without a filter, whose Entity then stays null.
			var fetch = new QueryExpression("sdkmessageprocessingstep")
			{
				ColumnSet = new ColumnSet("sdkmessageprocessingstepid", "name", "stage"),
				LinkEntities =
				{
					new LinkEntity("sdkmessageprocessingstep", "plugintype", "plugintypeid", "plugintypeid", JoinOperator.Inner)
					{
						// The linked columns come back as AliasedValue under alias-prefixed keys
						// such as plugin.name, which are read below.
						EntityAlias = "plugin",
						Columns = new ColumnSet("name"),
						LinkCriteria = new FilterExpression
						{
							Conditions =
							{
								new ConditionExpression("name", ConditionOperator.In, (object[])UsedPlugins)
							}
						}
					},
					new LinkEntity("sdkmessageprocessingstep", "sdkmessage", "sdkmessageid", "sdkmessageid", JoinOperator.Inner)
					{
						EntityAlias = "message",
						Columns = new ColumnSet("name")
					},
					new LinkEntity("sdkmessageprocessingstep", "sdkmessagefilter", "sdkmessagefilterid", "sdkmessagefilterid", JoinOperator.LeftOuter)
					{
						EntityAlias = "filter",
						Columns = new ColumnSet("primaryobjecttypecode")
					}
				}
			};

			var result = _crmCon.OrganizationService.RetrieveMultiple(fetch);
			// Entity holds the filter's primaryobjecttypecode as text, and a missing stage becomes
			// 0.
			_stepIds.AddRange(result.Entities.Select(e => new PlugInStep
			{
				Entity = e.GetAttributeValue<AliasedValue>("filter.primaryobjecttypecode")?.Value?.ToString(),
				Id = e.Id,
				MessageName = e.GetAttributeValue<AliasedValue>("message.name")?.Value as string,
				Stage = e.GetAttributeValue<OptionSetValue>("stage")?.Value ?? 0,
				PlugInName = e.GetAttributeValue<AliasedValue>("plugin.name")?.Value as string
			}));
		}

		public bool Contains(Guid id)
		{
			return _stepIds.Any(a => a.Id == id);
		}


		/// <summary>
		/// Creates a new step
		/// </summary>
		/// <param name="pluginName">Logical Name of the plugin</param>
		/// <param name="entityName">Logical name of the entity the Filter will apply to. If Filter is not necessary, fill with NULL</param>
		/// <param name="stageValue">Value of the pipeline stage (https://msdn.microsoft.com/en-us/library/gg334768.aspx)</param>
		/// <param name="messageName">Name of the message the step will cover</param>
		/// <param name="configuration">Configuration-String passed to plugin in the constructor</param>
		/// <returns></returns>
		public PlugInStep CreateStep(string pluginName, string entityName, int stageValue, string messageName, string configuration)
		{
			// Returned on every path; its Id stays Guid.Empty unless the create call succeeds, and
			// StepCleanUp treats Guid.Empty as nothing to delete.
			var newStep = new PlugInStep { Entity = entityName, Stage = stageValue, MessageName = messageName, PlugInName = pluginName };


			_tools.TracelogWrite("Starting CreateStep", Tracing.FunctionCalls);

			// SecurityElement.Escape keeps quotes and angle brackets in the name from breaking the
			// XML, and ordering by version descending makes FirstOrDefault pick the highest
			// version.
			string fetch = $"<fetch mapping='logical' version='1.0' ><entity name='plugintype'><attribute name='name' /><attribute name='plugintypeid' /><filter type='or' ><condition value='{SecurityElement.Escape(pluginName)}' attribute='name' operator='eq' /></filter><order attribute='version' descending='true' /></entity></fetch>";
			_tools.TracelogWrite($"Getting the Plug-In with fetch {fetch}", Tracing.ServerCalls);
			var result = _crmCon.ExecuteRetrieveMultiple(new FetchExpression(fetch)).Entities;
			var pluginId = result.FirstOrDefault()?.ToEntityReference();


			fetch = $"<fetch mapping=\"logical\" version=\"1.0\"><entity name=\"sdkmessage\" ><filter><condition attribute=\"name\" operator=\"eq\" value=\"{SecurityElement.Escape(messageName)}\" /></filter></entity></fetch>";
			result = _crmCon.ExecuteRetrieveMultiple(new FetchExpression(fetch)).Entities;
			// A null messageId skips both the filter lookup and the creation.
			var messageId = result.FirstOrDefault()?.ToEntityReference();


			EntityReference filterReference = null;

			if (entityName != null && messageId != null)
			{
				// The filter is looked up by the entity's object type code from metadata together
				// with the message id, and the first match is used.
				fetch = $"<fetch mapping='logical' version='1.0' ><entity name='sdkmessagefilter'><attribute name='sdkmessagefilterid' /><attribute name='primaryobjecttypecode' /><filter type='and' ><condition value='{_crmCon.GetEntityMetadata(entityName).ObjectTypeCode}' attribute='primaryobjecttypecode' operator='eq' /><condition attribute='sdkmessageid' operator='eq' value='{messageId.Id}'/></filter></entity></fetch>";

				_tools.TracelogWrite($"Getting all messages with fetch {fetch}", Tracing.ServerCalls);
				var res = _crmCon.ExecuteRetrieveMultiple(new FetchExpression(fetch)).Entities;
				filterReference = res.FirstOrDefault()?.ToEntityReference();
			}

			if (pluginId != null && messageId != null)
			{
				// When an entity was requested but no filter exists for it, no step is created, so
				// a step meant for an entity is never registered without a filter.
				if (entityName != null && filterReference == null)
				{
					_tools.TracelogWrite("Could not find a plug-in or filter for Plug-In Step, returning", Tracing.FunctionCalls | Tracing.ServerCalls);
					return newStep;
				}

				_tools.TracelogWrite("Found message & plug-in for Plug-In-Step", Tracing.ServerCalls);

				// The name joins plug-in and entity, so plug-in X and entity account give "XStep -
				// account", while a null entity leaves "XStep - ".
				var step = new Entity("sdkmessageprocessingstep")
				{
					["configuration"] = ConfigurationString,
					["eventhandler"] = pluginId,
					["name"] = $"{pluginName}Step - {entityName}",
					["mode"] = new OptionSetValue
					{
						//Synchronous
						Value = 0
					},
					["rank"] = 1,
					["plugintypeid"] = pluginId,
					["sdkmessageid"] = messageId,

					//"Run in User's Context"" - CrmToOnline
					["impersonatinguserid"] = null,
					["stage"] = new OptionSetValue
					{
						Value = stageValue
					},
					["supporteddeployment"] = new OptionSetValue
					{
						//"Server" on-premise
						Value = 0
					},
					//"Asynchronous System (Job) Autodelete"- CrmToOnline
					["asyncautodelete"] = false,
					["description"] = "Created with CrmToOnline"
				};

				if (filterReference != null)
				{
					step["sdkmessagefilterid"] = filterReference;
				}

				if (configuration != null)
				{
					step["configuration"] = configuration;
				}

				_tools.TracelogWrite("Creating new Step for the Plug-In", Tracing.ServerCalls | Tracing.FunctionCalls);
				try
				{
					// Only a successful create adds the step to the list; a failure is logged and
					// falls through to the final return.
					newStep.Id = _crmCon.OrganizationService.Create(step);
					_stepIds.Add(newStep);
					return newStep;
				}
				catch (Exception e)
				{
					_tools.TracelogWrite($"Could not link step sind it caused failure: {e.Message}", Tracing.Data);
				}
			}
			_tools.TracelogWrite("Could not find a plug-in or filter for Plug-In Step, returning", Tracing.FunctionCalls | Tracing.ServerCalls);
			return newStep;
		}

		/// <summary>
		/// Deletes a custom Plugin Step in the NEW instance
		/// </summary>
		public void StepCleanUp(Guid stepId)
		{
			_tools.TracelogWrite($"Starting StepCleanUp with {stepId}", Tracing.FunctionCalls);

			if (stepId == Guid.Empty)
			{
				_tools.TracelogWrite("StepId is Empty returning", Tracing.FunctionCalls);
				return;
			}

			try //Skip if step does not exist (Step was deleted before - network isssues)
			{
				_tools.TracelogWrite("Deleting Step in System", Tracing.ServerCalls);
				_crmCon.OrganizationService.Delete("sdkmessageprocessingstep", stepId);
			}
			catch (Exception e)
			{
				// The first failed delete is retried once after one second; a second failure
				// propagates to the caller.
				_tools.TracelogWrite("Step could not be deleted, wait and try again: " + e, EntryType.Error, Tracing.ServerCalls);
				Thread.Sleep(TimeSpan.FromSeconds(1));

				_tools.TracelogWrite("Deleting Step again", Tracing.ServerCalls);
				_crmCon.OrganizationService.Delete("sdkmessageprocessingstep", stepId);
			}

			_tools.TracelogWrite("StepCleanUp finished", Tracing.FunctionCalls);
		}

		public void AllStepCleanUp()
		{
			// If a delete throws, the loop stops before Clear and the list keeps every step,
			// including those already deleted.
			foreach (var plugInStep in _stepIds)
			{
				StepCleanUp(plugInStep.Id);
			}
			_stepIds.Clear();
		}
	}
}
