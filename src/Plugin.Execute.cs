/*
 * Runs a one-shot copy of CRM data from a source organization into a target organization. Execute
 * loads configuration, connects to both systems and runs a chain of checks: licence, user mapping,
 * and plug-in steps and admin role on the target. Any failed check returns early without throwing.
 * It then runs phases in a fixed order with target workflows switched off: create records,
 * associate relationships, update records, roles and resolutions. After that it switches workflows
 * back on. State is shared through the Tools, SourceCrm, ReceivingCrm and _plugInSteps members and
 * the logging and progress callbacks, so each step depends on the ones before it having filled
 * these in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.Threading.Tasks;
using System.Security.Policy;
using System.IO;
using System.Threading;
using System.ServiceModel;
using ThreadState = System.Threading.ThreadState;

namespace CrmToOnlineExecutable
{
    public partial class Plugin
    {
        /// <summary>
        /// Executes the Data Export/Import
        /// </summary>
        public void Execute()
        {
            // Any exception from any phase ends in the catch below, which traces it and removes
            // plug-in steps. The finally block runs on success, on error and on each early return,
            // so FinishWrite and ExecutionEndedEvent are always reached.
            try
            {
                // This runs before the configuration is loaded and before Tools is replaced with
                // the configured instance a few lines below.
                Tools.CreateDirectories();
                _logInformation("Loading Configuration");

                // Both login objects go into Config. An empty login makes the matching connection
                // come from the configuration instead of being built here.
                var config = new Config(_oldServiceLogin, _newServiceLogin);
                _logInformation("Configuration loaded");

                //load Tools object
                Tools = new Tools(config);
                // From here on, Tools is the configured instance that every later call and both
                // connection objects use.
                Tools.TracelogWrite("Execute started", Tracing.FunctionCalls);

                // An explicit source login wins over the configuration. The configured source
                // service is used only when no source login was supplied.
                if (_oldServiceLogin.IsEmpty)
                {
                    Tools.TracelogWrite("Saving Service Config for Source", Tracing.Data);

                    _logInformation("Getting Source Service from Config");
                    _oldService = config.SourceCrmService;

                    _logInformation($"Connecting to source {config.SourceCredentials.Address} with Account {config.SourceCredentials.Username}");
                }
                else
                {
                    _logInformation("Creating OrganizationService for Source System");
                    _oldService = Tools.CreateOrganizationService(_oldServiceLogin);

                    _logInformation($"Connecting to source {_oldServiceLogin.Address} with Account {_oldServiceLogin.Username}");
                }
                // Same rule for the target: the configured service is used only when no target
                // login was supplied.
                if (_newServiceLogin.IsEmpty)
                {
                    _logInformation("Getting Target Service from Config");
                    _newService = config.ReceivedOrganizationService;

                    _logInformation(
                        $"Connecting to target {config.TargetCredentials.Address} with Account {config.TargetCredentials.Username}");
                }
                else
                {
                    _logInformation("Creating OrganizationService for Target System");
                    _newService = Tools.CreateOrganizationService(_newServiceLogin);

                    _logInformation($"Connecting to target {_newServiceLogin.Address} with Account {_newServiceLogin.Username}");
                }

                SourceCrm = new SourceCrmConnection(_oldService, Tools);

                try
                {
                    Tools.TracelogWrite("Checking Connection to SourceCrm", Tracing.ServerCalls);
                    _logInformation("Execute WhoAmIRequest for Source System");
                    // The caller id read here is used later by SystemCheck and UserMappingCheck to
                    // test the running user. The source version decides whether the older-version
                    // exclusions apply.
                    SourceCrm.CallerId = ((WhoAmIResponse)SourceCrm.OrganizationService.Execute(new WhoAmIRequest())).UserId;
                    Tools.SourceVersion = new Version(((RetrieveVersionResponse)SourceCrm.OrganizationService.Execute(new RetrieveVersionRequest())).Version);
                }
                catch (Exception e)
                {
                    // The connection failure is rethrown with a "Source" prefix and the original
                    // as inner exception, so the outer catch can still log the full chain.
                    throw new Exception($"Could not connect to Source System, {e.Message}", e);
                }

                ReceivingCrm = new ReceivingCrmConnection(_newService, Tools);

                try
                {
                    Tools.TracelogWrite("Checking Connection to RecievingCrm", Tracing.ServerCalls);
                    _logInformation("Execute WhoAmIRequest for Target System");
                    // ReceivingCrm.CallerId must be set before SystemCheck and UserMappingCheck
                    // run, because both filter on it.
                    ReceivingCrm.CallerId = ((WhoAmIResponse)ReceivingCrm.OrganizationService.Execute(new WhoAmIRequest())).UserId;
                    Tools.TargetVersion = new Version(((RetrieveVersionResponse)ReceivingCrm.OrganizationService.Execute(new RetrieveVersionRequest())).Version);
                }
                catch (Exception e)
                {
                    throw new Exception($"Could not connect to Target System, {e.Message}", e);
                }


                // The step collection is created before the licence and mapping checks, so the
                // outer catch can clean up steps on any later failure. If an exception happens
                // before this line, _plugInSteps is still null and the catch skips cleanup through
                // the null-conditional call.
                _plugInSteps = new PlugInStepCollection(ReceivingCrm, Tools, Tools.Configuration.DeleteStepsOnStart);
                _plugInSteps.AllStepCleanUp();

                // This points the source connection at the current Tools instance before its
                // SourceVersion is read in the older-version check below.
                SourceCrm.Tools = Tools;

                _logInformation("Checking Licence");
                // The licence is worked out against the target service. A result of None stops the
                // run here without throwing, and only the finally block runs afterwards.
                Tools.Configuration.SetDemoMode(ReceivingCrm.OrganizationService);
                if (Tools.Configuration.Licence == Config.LizenzTyp.None)
                {
                    _logError("No Licence was found, aborting");
                    Tools.TracelogWrite("No Licence was found", EntryType.Error, Tracing.Configuration);

                    return;
                }

                _changeProgressbarLabel("Checking CRM for Import", 0);

                // filling datafields in Config
                _logInformation("Checking UserMapping");
                // Each user-mapping pair (source user id to target user id) is added to
                // EntityMapping as a systemuser reference. This lets later phases turn source user
                // references into target users. The indexer overwrites any existing entry for the
                // same source id.
                Tools.Configuration.UserMapping.ToList().ForEach(a =>
                {
                    Tools.EntityMapping[a.Key] = new EntityReference("systemuser", a.Value);
                });


                // Mapped users are validated before the target system check. Either failure aborts
                // before any data is written.
                if (!UserMappingCheck(ReceivingCrm.OrganizationService, Tools.Configuration.UserMapping))
                {
                    Tools.TracelogWrite("User mappings are invalid", Tracing.All);
                    _logError("User mappings are invalid");

                    return;
                }

                if (!SystemCheck(ReceivingCrm, ReceivingCrmConnection.AdminRoleTemplateGuid))
                {
                    Tools.TracelogWrite("System check of target failed", Tracing.All);
                    _logError("System check of target failed");

                    return;
                }
                _moveProgressbar(20, 0);

                _logInformation("Checking UserMapping completed");

                #region remove accessteams and Associations from older version
                // For a source with major version 5, four entity names are added once to the
                // exclusion list and removed from the processing list, so no phase touches them.
                if (SourceCrm.Tools.SourceVersion.Major == 5)
                {
                    var unwantedEntities = new[] { "accessteam", "teamtemplate", "productsubstitute_association", "productassociation_association" };
                    foreach (var unwantedEntity in unwantedEntities)
                    {
                        if (!Tools.Configuration.ExcludedEntities.Contains(unwantedEntity)) { Tools.Configuration.ExcludedEntities.Add(unwantedEntity); }
                        if (Tools.Entities.Contains(unwantedEntity)) { Tools.Entities.Remove(unwantedEntity); }
                    }
                }
                #endregion
                #region filling metadata

                // Empty arrays, not null, so CompareSchema never gets null. They are only filled
                // when RetrieveAllMetadata is set.
                var sourceMetadata = new EntityMetadata[0];
                var receivingMetadata = new EntityMetadata[0];
                var progressTracker = new ProgressTracker(_changeProgressbarLabel, _moveProgressbar, _readCreateCounter, _readUpdateCounter);

                if (Tools.Configuration.RetrieveAllMetadata)
                {
                    _logInformation("Retrieving Metadata from Source & Target as parallel");
                    progressTracker.EntityDescription = "Retrieving Metadata";
                    // Source and target metadata are fetched at the same time. WaitAll blocks
                    // until both finish, and a failure in either surfaces as an AggregateException
                    // that the outer catch handles.
                    var sourceTask = Task.Factory.StartNew(() => SourceCrm.RetrieveAllEntities());
                    var receivingTask = Task.Factory.StartNew(() => ReceivingCrm.RetrieveAllEntities());

                    Task.WaitAll(sourceTask, receivingTask);
                    sourceMetadata = sourceTask.Result;
                    receivingMetadata = receivingTask.Result;

                    progressTracker.DataDescription = "Metadata complete";
                    _logInformation("Metadata complete");
                }

                #endregion

                #region Extend Entitylist

                _logInformation("Extending EntityList");
                Tools.TracelogWrite("Extending EntityList", Tracing.Data);
                if (Tools.Configuration.RetrieveAllMetadata)
                {
                    // Custom entities found in the source metadata are added to both the create
                    // list and the update list, so they take part in both phases.
                    Tools.Entities.AddRange(Tools.GetCustomEntities(SourceCrm.RetrieveAllEntities()));
                    Tools.UpdateEntities.AddRange(Tools.GetCustomEntities(SourceCrm.RetrieveAllEntities()));
                }
                #endregion
                #region Remove Entities for demo

                if (Tools.Configuration.Licence == Config.LizenzTyp.Demo)
                {
                    _logInformation("Removing entities for demo");

                    // Only demo-excluded names that are actually in the entity list are removed.
                    Tools.ExcludeEntitiesInDemo.Where(es => Tools.Entities.Contains(es)).ToList().ForEach(e =>
                    {
                        Tools.Entities.Remove(e);
                    });
                }

                _logInformation("Extending EntityList completed");
                #endregion
                #region Compare Schema

                Tools.TracelogWrite(
                    "Comparing Schemas from both systems",
                    Tracing.FunctionCalls);

                // The schema comparison runs only when metadata was fetched and a schema file is
                // requested. A false result aborts the run before workflows are touched.
                if (Tools.Configuration.RetrieveAllMetadata && Tools.Configuration.CreateSchemaFile)
                {
                    if (!CompareSchema(sourceMetadata, receivingMetadata, progressTracker, config.ExcludedEntities))
                    {
                        _logError("Metadata Check stopped after evaluation");
                        Tools.TracelogWrite("Crm is not prepared", EntryType.Error, Tracing.All);

                        return;
                    }
                }

                #endregion
                // Workflows on the target are switched off before any record is written. On the
                // success path they are switched back on near the end.
                _logInformation("Deactivating Workflows");
                //deaktiviert alle Workflows
                #region Deactivate Workflow

                try { DeactivateWorkflows(ReceivingCrm.OrganizationService); }
                catch (Exception ex)
                {
                    // The original message is logged here because the exception thrown below
                    // carries only a fixed message and no inner exception.
                    Tools.TracelogWrite(
                        $"Error during deactivating of Workflows: {ex.Message}",
                        EntryType.Error, Tracing.All);
                    _logError($"Error during deactivating of Workflows: {ex.Message}");

                    throw new Exception("Error encountered during deactivating Workflows");
                }
                #endregion
                _logInformation("Deactivating Workflows completed");

                #region Delete standard entries

                // Standard records in the target are cleared only when this flag is set, before
                // the create phase fills the target.
                if (_deleteStandardEntities)
                {
                    _logInformation("Deleting standard records already in the system to replace");
                    DeleteStandardRecords(ReceivingCrm);
                    _logInformation("Deleting finished");
                }

                #endregion
                _logInformation("Setting CrmToOnline Role for Teams");
                // Existing target teams get the role here for the duration of the import. The role
                // is removed again from the teams recorded in ChangeInformation after resolutions
                // are created.
                ReceivingCrm.SetTeamRoles(ReceivingCrm
                    .GetTargetEntityWithAttributes("team", _logInformation)
                    .Select(t => t.ItemReference));


                _changeProgressbarLabel("Creating records", 0);
                // Progress moves in fixed steps: 20 after checks, 40 before creation, 60 before
                // association, 80 before updates and 100 at the end.
                _moveProgressbar(40, 0);

                #region creating entities

                Tools.TracelogWrite("Creating Entities", Tracing.All);
                // Creation fills SourceCrm.ChangeInformation, whose count is reported next. The
                // mapping is then saved, and saved again after the update phase.
                CreateEntities();

                Tools.TracelogWrite($"Entities in Source System: {SourceCrm.ChangeInformation.Count}", Tracing.All);
                _logInformation($"Entities in Source System: {SourceCrm.ChangeInformation.Count}");
               

                #region Write mapping
                _logInformation("Writing Mapping in File");

                Tools.SaveConfiguration();
                #endregion
                #endregion

                // The contact queue is loaded after records are created and before relationships
                // are associated.
                ReceivingCrm.LoadContactQueue();
                _changeProgressbarLabel("Connecting imported data", 0);
                _moveProgressbar(60, 0);


                #region Associate Relationships
                _logInformation("Associating Relationships");
                // Association runs after creation so both ends of each relationship already exist
                // in the target.
                AssociateRelationShips();
                #endregion

                _changeProgressbarLabel("Updating created records", 0);
                _moveProgressbar(80, 0);

                #region updating entities
                Tools.TracelogWrite("Updating Entities", Tracing.All);

                #region Queue enhancements
                Tools.TracelogWrite("Setting queueitem in new Position", Tracing.Data);
                // This moves queueitem directly before task in the processing order. Example:
                // [account, task, email, queueitem] becomes [account, task, email] after the
                // remove. Task then sits at index 1, and the insert gives [account, queueitem,
                // task, email]. Nothing changes unless both names are present.
                if (Tools.Entities.Contains("queueitem") && Tools.Entities.Contains("task"))
                {
                    Tools.Entities.Remove("queueitem");
                    Tools.Entities.Insert(Tools.Entities.IndexOf("task"), "queueitem");
                }
                #endregion

                // The update phase uses the reordered entity list.
                UpdateEntities();

                _logInformation("Clean up finished");
                Tools.TracelogWrite("Clean up finished", Tracing.All);
                #endregion

                GrantAllAccess();
                #region Update Roles
                // Missing roles are added only when role is among the processed entities.
                if (Tools.Entities.Contains("role"))
                {
                    Tools.TracelogWrite("Adding Roles from different security roles", Tracing.Data);
                    AddMissingRoles();
                }
                #endregion
                #region Write mapping

                _logInformation("Writing Mapping in File");

                // The mapping is written again so that it includes changes made during updates and
                // role handling.
                Tools.SaveConfiguration();
                #endregion
                _logInformation("Creating Resolutions");
                // Resolutions are created only under a Standard licence or when SetStateDemo is
                // enabled.
                if (Tools.Configuration.Licence == Config.LizenzTyp.Standard || Tools.Configuration.SetStateDemo)
                {
                    CreateResolutions();
                }


                _logInformation("Removing Admin Role from teams");
                // Teams to strip are taken from the target's ChangeInformation, not re-queried the
                // way they were when the role was granted.
                ReceivingCrm.RemoveTeamRoles(ReceivingCrm.ChangeInformation.FromEntity("team").Select(t => t.ItemReference));

                _logInformation("Reactivating the Workflows");
                //aktiviert alle Workflows
                ReactivateWorkflows(ReceivingCrm.OrganizationService);
                _changeProgressbarLabel("Import finished", 0);
                _moveProgressbar(100, 0);
                // Errors collected during the run are written out before the final log line.
                Tools.WriteErrors();
                _logInformation("======== Import finished ========");
            }
            catch (Exception e)
            {
                // Tools may still be null if the failure happened before it was assigned, so every
                // call here is null-conditional.
                Tools?.TracelogWrite(
                    $"{Environment.NewLine}Fehler beim Ausführen des Tools.{Environment.NewLine}Fehlermeldung: {e}",
                    EntryType.Error,
                    Tracing.All);
                Tools?.WriteErrors();
                // Logging the error goes through a callback. If that callback itself throws, the
                // failure is traced instead of escaping the catch block.
                try
                {
                    _logError($"Execution error: {e.Message}");
                    Tools?.TracelogWrite("Tool - Execution error", EntryType.Error, Tracing.All);
                }
                catch (Exception ex)
                {
                    Tools?.TracelogWrite($"Could not Write Exception: {ex}", EntryType.Error,
                                         Tracing.All);
                }
                #region Delete Plug-ins after error
                Tools?.TracelogWrite("Delete Plug-In Steps after error", Tracing.ServerCalls);
                // After an error, plug-in steps are removed again. This is skipped if the
                // collection was never created.
                _plugInSteps?.AllStepCleanUp();
                #endregion
            }
            finally
            {
                // This runs on every exit path, including early returns, so the trace output is
                // always finished and listeners always learn the run has ended.
                Tools?.FinishWrite();
                RaiseExecutionEndedEvent();
            }

        }


        /// <summary>
        /// Checks Connection for right Version and System Administrator Role
        /// </summary>
        /// <returns></returns>
        public bool SystemCheck(CrmConnection crmCon, Guid adminRoleTemplate)
        {
            // Returns false instead of throwing, both for a failed check and for any exception.
            // The exception message goes only to the trace, not to the error log.
            Tools.TracelogWrite("SystemCheck was called", Tracing.FunctionCalls);
            _logInformation("Starting SystemCheck of target");

            #region Check active steps
            #region Retrieve Steps
            Tools.TracelogWrite("Starting System Check", Tracing.ServerCalls);
            // The step query returns customizable plug-in steps with a non-zero rank, leaving out
            // any ids listed in Tools.StepGuids.
            try
            {
                #region Retrieve Steps

                //retrieve all plugin steps
                var steps = new QueryExpression("sdkmessageprocessingstep")
                {
                    ColumnSet = new ColumnSet("name", "rank", "statecode", "statuscode"),
                    Criteria = new FilterExpression(LogicalOperator.And)
                    {
                        Conditions =
                        {
                            new ConditionExpression("rank", ConditionOperator.NotEqual, 0),
                            new ConditionExpression("iscustomizable", ConditionOperator.Equal, true),
                            new ConditionExpression("sdkmessageprocessingstepid", ConditionOperator.NotIn,
                                Tools.StepGuids)

                        }
                    }
                };


                Tools.TracelogWrite("Retrieving all Plug-In steps", Tracing.ServerCalls);
                // Every returned step is checked, so all offending steps are logged before the
                // method returns false.
                var optOutPlugins = crmCon.ExecuteRetrieveMultiple(steps);

                //check if is plugins are active
                Tools.TracelogWrite("Checking Steps", Tracing.ServerCalls);
                var result = false;
                _logInformation("Checking steps for active ones");
                foreach (var e in optOutPlugins.Entities)
                {
                    // A statuscode other than 2 is reported as a step that is not deactivated and
                    // fails the check.
                    if (((OptionSetValue)e.Attributes["statuscode"]).Value != 2)
                    {
                        _logError($"PluginStep \"{e.Attributes["name"]}\" is not deactivated");
                        Tools.TracelogWrite($"PluginStep \"{e.Attributes["name"]}\" is not deactivated",
                            EntryType.Error, Tracing.Data);
                        result = true;
                    }

                }
                #endregion

                //if a task is active, you cancel the operation
                if (result)
                    return false;

                #region check administrator role

                //get the administrator role
                Tools.TracelogWrite("Retrieving Sys Admin role", Tracing.ServerCalls);
                // The same variable is reused for the role query, which finds roles built from the
                // given admin role template.
                steps = new QueryExpression
                {
                    EntityName = "role",
                    ColumnSet = new ColumnSet("roleid"),
                    Criteria = new FilterExpression
                    {
                        Conditions = { new ConditionExpression { AttributeName = "roletemplateid", Operator = ConditionOperator.Equal, Values = { adminRoleTemplate } } }
                    }
                };

                // If no role matches the template, the user check is skipped and the method
                // returns true.
                var adminRoles = crmCon.ExecuteRetrieveMultiple(steps);

                //check if role exists
                if (adminRoles.Entities.Count > 0)
                {
                    //query related systemuser
                    steps = new QueryExpression("systemuser")
                    {
                        ColumnSet = new ColumnSet("systemuserid", "domainname"),
                        LinkEntities =
                        {
                            new LinkEntity("systemuser", "systemuserroles", "systemuserid", "systemuserid",
                                JoinOperator.LeftOuter)
                            {
                                // The join is left outer, with its criteria limited to the admin
                                // role ids. A user row therefore carries role.roleid only when the
                                // user holds one of those roles, and comes back without that alias
                                // otherwise.
                                Columns = new ColumnSet("roleid"),
                                EntityAlias = "role",
                                LinkCriteria = new FilterExpression(LogicalOperator.And)
                                {
                                    Conditions =
                                    {
                                        new ConditionExpression("roleid", ConditionOperator.In, adminRoles.Entities.Select(r => r.Id.ToString()).ToArray())
                                    }
                                }
                            }
                        },
                        Criteria = new FilterExpression(LogicalOperator.And)
                        {
                            Conditions =
                            {
                                    new ConditionExpression("domainname", ConditionOperator.NotEqual, ""),
                                    new ConditionExpression("systemuserid", ConditionOperator.Equal, ReceivingCrm.CallerId),
                            }
                        }
                    };

                    // The user filter keeps only the target caller (ReceivingCrm.CallerId) with a
                    // non-empty domain name, whatever connection was passed in. If no row comes
                    // back, no error is flagged and the check passes.
                    Tools.TracelogWrite("Retrieving user from system", Tracing.ServerCalls);
                    var user = crmCon.ExecuteRetrieveMultiple(steps);
                    Tools.TracelogWrite("User was retrieved", Tracing.ServerCalls);

                    Tools.TracelogWrite("Checking initiating user for Sys Admin", Tracing.Data);
                    _logInformation("Checking initiating user for Sys Admin Role");
                    //Log all User and roles
                    foreach (var se in user.Entities.Where(a => a.Contains("domainname") && a.Contains("role.roleid")))
                    {
                        // Matched rows are only traced. The aliased role id is unwrapped from
                        // AliasedValue for the message.
                        Tools.TracelogWrite($"User {se["domainname"]} has a connection to sysadmin role {((AliasedValue)se["role.roleid"]).Value}", Tracing.Data);
                    }

                    //Log errors everyone
                    var hasError = false;
                    // A row with a domain name but no role.roleid means the caller holds none of
                    // the admin roles. It is logged to both trace and error log.
                    foreach (var se in user.Entities.Where(a => a.Contains("domainname") && !a.Contains("role.roleid")))
                    {
                        Tools.TracelogWrite($"Systemuser {se["domainname"]} does not have a connection to  an admin role", EntryType.Error, Tracing.Data);
                        _logError($"Systemuser {se["domainname"]} does not have a connection to  an admin role");
                        hasError = true;
                    }


                    // The caller lacking the admin role fails the whole check.
                    if (hasError)
                    {
                        Tools.TracelogWrite("Initiating user has no admin role", EntryType.Error, Tracing.Configuration);
                        return false;
                    }
                }
                else
                {
                    Tools.TracelogWrite("No roles found", Tracing.Data | Tracing.ServerCalls);
                }
                #endregion
            }
            catch (Exception e)
            {
                Tools.TracelogWrite(e.Message, EntryType.Error, Tracing.Data | Tracing.ServerCalls);
                return false;
            }

            #endregion
            #endregion
            // This is reached only when no active steps were found and the caller either has an
            // admin role or no admin role exists.
            return true;
        }

        /// <summary>
        /// Checks all assinged users in the user map if they are valid
        /// </summary>
        /// <param name="service"></param>
        /// <param name="userMapping"></param>
        /// <returns></returns>
        public bool UserMappingCheck(IOrganizationService service, Dictionary<Guid, Guid> userMapping)
        {
            // Returns false when any checked target user cannot be used, and also when the query
            // throws.
            Tools.TracelogWrite("UserMappingCheck was called", Tracing.FunctionCalls);
            _logInformation("Starting UserMappingCheck of target");

            #region Retrieve User

            Tools.TracelogWrite("Starting UserMappingCheck", Tracing.ServerCalls);
            try
            {

                //retrieve all users
                var query = new QueryExpression("systemuser")
                {
                    ColumnSet = new ColumnSet("fullname", "lastname", "domainname", "accessmode", "isdisabled"),
                    Criteria = new FilterExpression(LogicalOperator.And)
                    {
                        Filters =
                        {
                            new FilterExpression(LogicalOperator.And)
                            {
                                // Checked ids are every mapped target user plus the target caller.
                                // Example: two mapped users plus the caller give an In list of
                                // three ids. Users with last name SYSTEM or INTEGRATION are left
                                // out.
                                Conditions =
                                {
                                    new ConditionExpression("lastname", ConditionOperator.NotIn, "SYSTEM", "INTEGRATION"),
                                    new ConditionExpression("systemuserid", ConditionOperator.In, userMapping.Values.Concat(new[] { ReceivingCrm.CallerId }).Select(g => g.ToString()).ToArray())
                                }
                            },
                            new FilterExpression(LogicalOperator.Or)
                            {
                                Conditions =
                                {
                                    new ConditionExpression("accessmode", ConditionOperator.NotEqual, 0),
                                    new ConditionExpression("isdisabled", ConditionOperator.NotEqual, false),
                                }
                            }
                        }
                    }
                };

                // The query returns only users whose access mode is not 0 or who are disabled, so
                // any row returned is an invalid user.
                var invalidUsers = service.RetrieveMultiple(query);

                //check if any users with access mode read were found or disabled
                if (invalidUsers.Entities.Count > 0)
                {
                    // All invalid users are logged before returning, so one run reports every bad
                    // mapping at once.
                    foreach (var u in invalidUsers.Entities)
                    {
                        Tools.TracelogWrite($"Access mode of systemuser {u["fullname"]} with id {u["systemuserid"]} is not Read-Write or disabled", EntryType.Error, Tracing.Data);
                        _logError($"Access mode of systemuser {u["fullname"]} with id {u["systemuserid"]} is not Read-Write or disabled");
                    }


                    return false;
                }
                #endregion
            }
            catch (Exception e)
            {
                // Query failures are written to both trace and error log and treated as a failed
                // check.
                Tools.TracelogWrite(e.Message, EntryType.Error, Tracing.Data | Tracing.ServerCalls);
                _logError(e.Message);
                return false;
            }

            //true if everything checks out
            return true;
        }

        /// <summary>
        /// Deletes all Entities that are important in the target system
        /// </summary>
        /// <param name="crmCon"></param>
        public void DeleteStandardRecords(CrmConnection crmCon)
        {
            // Records are deleted one by one. An exception from any retrieve or delete propagates
            // and stops the remaining entity types.
            Tools.TracelogWrite("DeletStandardEntites started", Tracing.ServerCalls);
            foreach (var entityname in Tools.DefaultEntitiesForDelete)
            {
                Tools.TracelogWrite($"Deleting {entityname}", Tracing.ServerCalls);
                // All columns are requested, but only the logical name and id of each record are
                // used for the delete.
                var query = new QueryExpression(entityname) { ColumnSet = new ColumnSet(true) };
                Tools.TracelogWrite($"Retrieving {entityname}", Tracing.ServerCalls);
                // Every record of this entity type returned by the query is deleted, with no
                // filter on which records qualify.
                var entities = crmCon.ExecuteRetrieveMultiple(query);
                Tools.TracelogWrite($"Got {entities.Entities.Count} records", Tracing.ServerCalls);
                foreach (var entity in entities.Entities)
                {
                    Tools.TracelogWrite($"Deleting {entity.Id}", Tracing.ServerCalls);
                    crmCon.OrganizationService.Delete(entity.LogicalName, entity.Id);
                }
            }
        }

        #region events
        /// <summary>
        /// Event for when plugin execution has ended
        /// </summary>
        public void RaiseExecutionEndedEvent()
        {
            // The null-conditional call makes raising safe when nobody has subscribed. The plugin
            // itself is passed as the argument.
            ExecutionEndedEvent?.Invoke(this);
        }

        #endregion
    }
}
