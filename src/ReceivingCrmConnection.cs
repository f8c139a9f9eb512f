/*
 * Turns records read from a source system into create, update, state, sharing and close requests
 * for the receiving CRM organization, and sets up that organization's team, role and privilege
 * assignments. Each request builder rewrites record ids and lookups through Tools.EntityMapping
 * and sends user lookups that have no mapping to CallerId. It also strips the attributes that
 * Tools excludes or that the entity metadata marks as not writable. Under the Demo licence, string
 * values are scrambled and timestamps are shifted by one second. MapUser relies on
 * LoadContactQueue having filled ContactList and QueueList first, and ExtendPrivileges returns the
 * privilege ids that RemovePrivileges later takes back off the same role.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CrmToOnlineExecutable
{
    public class ReceivingCrmConnection : CrmConnection
    {
        /// <summary>
        /// Role template id that GetAdminRole uses to find roles; the value is used exactly as
        /// given.
        /// </summary>
        public static readonly Guid AdminRoleTemplateGuid = new Guid("627090ff-40a3-4053-8790-584edc5be201");
        /// <summary>
        /// Id of the root security role that SetTeamRoles, RemoveTeamRoles, ExtendPrivileges and
        /// RemovePrivileges all work with; its per-business-unit copies are found through
        /// parentrootroleid in GetCrmToOnlineRoles.
        /// </summary>
        private static readonly Guid CrmToOnlineRoleGuid = new Guid("E8227664-88E4-E611-80F2-00155D00F36F");
        /// <summary>
        /// Ids of every contact already present in the target, filled by LoadContactQueue; MapUser
        /// treats a contact party whose id is missing here as absent from the target.
        /// </summary>
        public List<Guid> ContactList = new List<Guid>();
        /// <summary>
        /// Ids of every queue already present in the target, filled by LoadContactQueue and checked
        /// by MapUser in the same way as ContactList.
        /// </summary>
        public List<Guid> QueueList = new List<Guid>();
        /// <summary>
        /// Cache for IsBaseCurrency: null means not loaded yet, and an empty EntityReference means
        /// the organization returned no base currency.
        /// </summary>
        private EntityReference _baseCurrency;

        public ReceivingCrmConnection(IOrganizationService service, Tools tools)
        {
            // The cast throws InvalidCastException for any other IOrganizationService
            // implementation, so only an OrganizationServiceProxy can be passed in.
            OrganizationProxy = (Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy)service;
            Tools = tools;
        }

        public ChangeInformationCollection GetTargetEntityWithAttributes(string entityName,
            WriteLog logInformation)
        {
            Tools.TracelogWrite(string.Format("getAllEntities with: {0}", entityName), EntryType.Information,
                       Tracing.FunctionCalls);
            //Prepare Query
            Tools.TracelogWrite("Getting Fetch for Necessary Attributes", Tracing.ServerCalls);
            // The query asks only for the attributes that Tools derives from this entity's
            // metadata, not for every column.
            var query = Tools.CreateFetchForWithNecessaryAttributes(GetEntityMetadata(entityName));

            var i = 1;
            // Reads pages of up to 5000 records. Each pass carries the previous page's paging
            // cookie and the next page number, and the loop ends once MoreRecords is false, so an
            // entity with no records still costs one request.
            query.PageInfo = new PagingInfo() { Count = 5000, PageNumber = i };
            var entitys = new ChangeInformationCollection();

            EntityCollection entityCollection;
            do
            {
                Tools.TracelogWrite("Retrieve Multiple in TargetCrm", Tracing.ServerCalls);
                entityCollection = ExecuteRetrieveMultiple(query);
                i++;
                query.PageInfo.PagingCookie = entityCollection.PagingCookie;
                query.PageInfo.PageNumber = i;

                Tools.TracelogWrite("Extending DataCollection", Tracing.Data);
                // Entities with an entry in the static ExtendedAttributes table pass that
                // attribute list to AddRange; every other entity uses the plain overload.
                if (CrmToOnlineExecutable.Tools.ExtendedAttributes.ContainsKey(entityName))
                {
                    entitys.AddRange(entityCollection,
                        CrmToOnlineExecutable.Tools.ExtendedAttributes[entityName]);
                }
                else
                {
                    entitys.AddRange(entityCollection);
                }
            }
            while (entityCollection.MoreRecords);
            // Under Demo, each ModifiedOn is moved one second later, so 10:00:00 becomes 10:00:01.
            // Items without ModifiedOn pass through unchanged, and the collection is rebuilt from
            // the projected sequence.
            if (Tools.Configuration.Licence == Config.LizenzTyp.Demo)
            {
                entitys =
                    new ChangeInformationCollection(
                        entitys.Select(
                            changeInformation =>
                            {
                                if (changeInformation.ModifiedOn.HasValue)
                                {
                                    changeInformation.ModifiedOn = changeInformation.ModifiedOn.Value.AddSeconds(1);
                                }
                                return changeInformation;
                            }));
            }
            Tools.TracelogWrite("Adding current ChangeInformation to Gross in Recieving", Tracing.Data);
            // The result is also appended to ChangeInformation, so that member grows with every
            // call, while the returned collection holds only this entity's records.
            ChangeInformation.AddRange(entitys);
            Tools.TracelogWrite(String.Format("Returning {0} Collection", entitys.Count), Tracing.FunctionCalls);
            return entitys;
        }

        public EntityCollection GetCanceledCloseActivities(string entityName, string keyEntity)
        {
            Tools.TracelogWrite(String.Format("GetCanceledCloseActivities started with parameter {0}", entityName),
                       Tracing.FunctionCalls);
            // Reads only records with statuscode 3, asking for createdon, modifiedon and the
            // lookup named keyEntity plus "id"; keyEntity "incident", for example, requests
            // incidentid.
            var query = new QueryExpression(entityName)
            {
                ColumnSet = new ColumnSet("createdon", "modifiedon", string.Format("{0}id", keyEntity)),
                Criteria = new FilterExpression
                {
                    Conditions = {
                        new ConditionExpression("statuscode", ConditionOperator.Equal, 3)
                    }
                }
            };
            int i = 1;
            var pagingCookie = String.Empty;
            var retrievedEntities = new EntityCollection();
            EntityCollection res;
            // Results from every page of up to 5000 are gathered into one collection. The page
            // number goes up after each request until MoreRecords is false.
            do
            {
                query.PageInfo = new PagingInfo
                {
                    Count = 5000,
                    PageNumber = i++,
                    PagingCookie = pagingCookie
                };
                Tools.TracelogWrite("Retrieving created values for close", Tracing.ServerCalls);
                res = ExecuteRetrieveMultiple(query);
                retrievedEntities.Entities.AddRange(res.Entities);
            } while (res.MoreRecords);

            Tools.TracelogWrite("GetCanceledCloseActivities ended", Tracing.FunctionCalls);
            return retrievedEntities;
        }

        public CreateRequest CreateRecord(Entity sourceEntity)
        {
            Tools.TracelogWrite("CreateRecord called", Tracing.FunctionCalls);
            Tools.TracelogWrite("Mapping Record", Tracing.Data);

            // When the source id has a mapping, both Entity.Id and the primary id attribute switch
            // to the target id, so the create uses the mapped id instead of the source one.
            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
            {
                Tools.TracelogWrite(String.Format("A Mapping Entry exists to {0}", sourceEntity.Id), Tracing.Data);
                string primaryIdAttribute = GetEntityMetadata(sourceEntity.LogicalName).PrimaryIdAttribute;
                sourceEntity[primaryIdAttribute] = Tools.EntityMapping[sourceEntity.Id].Id;
                sourceEntity.Id = Tools.EntityMapping[sourceEntity.Id].Id;
                Tools.TracelogWrite(String.Format("New Id {0} was set", sourceEntity.Id), Tracing.Data);
            }

            //Remove Excluded Fields
            Tools.TracelogWrite("Removing excluded fields", Tracing.ServerCalls);
            // ToList fixes the list of names before any removal, so the attribute collection is
            // not changed while the Where is still reading it.
            IEnumerable<string> excludedAttributes = Tools.GetExcludedProperties(sourceEntity.LogicalName)
                .Where(sourceEntity.Contains);
            excludedAttributes.ToList().ForEach(s => sourceEntity.Attributes.Remove(s));
            // Replacement values are gathered here and written back after all three passes,
            // because assigning into Attributes while its Where query is being enumerated would
            // break that enumeration. The passes run in order into the same dictionary, so a later
            // pass overwrites an earlier one for the same key.
            var toSet = new Dictionary<string, object>();
            // Every member of each EntityCollection attribute (party lists, for example) goes
            // through MapUser.
            foreach (var s in sourceEntity.Attributes.Where(a => a.Value is EntityCollection))
            {
                toSet[s.Key] = MapUserInCollection((EntityCollection)s.Value);
            }

            //Change Userrefs to User
            foreach (var a
                in sourceEntity.Attributes.Where(
                    a => a.Value is EntityReference && ((EntityReference)a.Value).LogicalName == "systemuser"))
            {
                // Every systemuser lookup first points to CallerId. If that user's id also has a
                // mapping, the next pass replaces it, so a mapped creator ends on the mapped
                // target user and an unmapped one ends on the caller.
                toSet[a.Key] = new EntityReference("systemuser", CallerId);
            }

            //Change References to exisitng EntityReferences
            foreach (var a
                in
                sourceEntity.Attributes.Where(
                    a => a.Value is EntityReference && Tools.EntityMapping.ContainsKey(((EntityReference)a.Value).Id)))
            {
                var value = (EntityReference)a.Value;
                // The mapped EntityReference object is stored as it is, so the attribute takes
                // both its logical name and its id from the mapping.
                toSet[a.Key] = Tools.EntityMapping[value.Id];
            }

            foreach (var s in toSet)
            {
                sourceEntity[s.Key] = s.Value;
            }

            // When the status is not valid for create, both state fields are dropped and the
            // target applies its default state; otherwise a missing statecode is set to 0. For
            // example, a statuscode whose option belongs to state 1 drops both fields, while one
            // belonging to state 0 is kept and gets statecode 0.
            if (!IsStateValidForCreate(sourceEntity))
            {
                if (sourceEntity.Contains("statecode"))
                {
                    sourceEntity.Attributes.Remove("statecode");
                }
                if (sourceEntity.Contains("statuscode"))
                {
                    sourceEntity.Attributes.Remove("statuscode");
                }
            }
            else
            {
                if (!sourceEntity.Contains("statecode"))
                {
                    sourceEntity["statecode"] = new OptionSetValue(0);
                }
            }

            var createRequest = new CreateRequest { Target = sourceEntity };
            return createRequest;
        }

        /// <summary>
        /// True only when the metadata has a status attribute, the record carries statuscode, and
        /// that value matches an option whose State is 0. An unknown status value or missing
        /// metadata gives false.
        /// </summary>
        public bool IsStateValidForCreate(Entity entity)
        {
            Tools.TracelogWrite("IsStateValidForCreate started", Tracing.FunctionCalls);
            var statusAttribute =
                GetEntityMetadata(entity.LogicalName).Attributes.FirstOrDefault(a => a.LogicalName == "statuscode") as
                    StatusAttributeMetadata;
            if (statusAttribute == null)
            {
                Tools.TracelogWrite("EntityMetadata does not contain statuscode", Tracing.Data);
                Tools.TracelogWrite("IsStateValidForCreate ended", Tracing.FunctionCalls);
                return false;
            }

            if (!entity.Contains("statuscode"))
            {
                Tools.TracelogWrite("Statecode of entity was not given", Tracing.Data);
                Tools.TracelogWrite("IsStateValidForCreate ended", Tracing.FunctionCalls);
                return false;
            }
            Tools.TracelogWrite("IsStateValidForCreate ended", Tracing.FunctionCalls);
            var statusMetadata =
                (StatusOptionMetadata)
                    statusAttribute.OptionSet.Options.FirstOrDefault(
                        o => entity.GetAttributeValue<OptionSetValue>("statuscode").Value == o.Value.GetValueOrDefault());
            return null != statusMetadata && statusMetadata.State == 0;
        }

        public UpdateRequest UpdateRecord(Entity sourceEntity)
        {
            Tools.TracelogWrite("Update Record called", Tracing.FunctionCalls);
            Tools.TracelogWrite("Mapping Record", Tracing.Data);

            // Same id switch as in CreateRecord, so the update targets the mapped record.
            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
            {
                Tools.TracelogWrite(String.Format("A Mapping Entry exists to {0}", sourceEntity.Id), Tracing.Data);
                string primaryIdAttribute = GetEntityMetadata(sourceEntity.LogicalName).PrimaryIdAttribute;
                sourceEntity[primaryIdAttribute] = Tools.EntityMapping[sourceEntity.Id].Id;
                sourceEntity.Id = Tools.EntityMapping[sourceEntity.Id].Id;
                Tools.TracelogWrite(String.Format("New Id {0} was set", sourceEntity.Id), Tracing.Data);
            }

            // Except for systemuser records, the audit values are sent as a related systemuser
            // entity through the createdby relationship from CreateRelatedEntity; an empty pair
            // means nothing is attached.
            if (sourceEntity.LogicalName != "systemuser")
            {
                var entityRelated = CreateRelatedEntity(sourceEntity);
                if (entityRelated.Key != null && entityRelated.Value != null)
                {
                    var ec = new EntityCollection();
                    ec.Entities.Add(entityRelated.Value);
                    sourceEntity.RelatedEntities.Add(entityRelated.Key, ec);
                }
            }

            Tools.TracelogWrite("Changing References", Tracing.Data);

            //Change EntityCollections to new Mapping
            var toSet = new Dictionary<string, object>();
            foreach (var s in sourceEntity.Attributes.Where(a => a.Value is EntityCollection))
            {
                Tools.TracelogWrite(String.Format("EntityCollection {0} will be changed", s.Key),
                                           Tracing.Data);
                // Party collections are mapped member by member, the same way CreateRecord does
                // it.
                toSet[s.Key] = MapUserInCollection((EntityCollection)s.Value);
            }

            // Under Demo, string attributes are scrambled unless their metadata type is
            // EntityName; strings with no metadata entry are scrambled too, and values starting
            // with "<" stay unchanged.
            if (Tools.Configuration.Licence == Config.LizenzTyp.Demo)
            {
                foreach (
                    var a
                        in
                        sourceEntity.Attributes.Where(
                            a =>
                            {
                                if (a.Value as string != null)
                                {
                                    var attributeMetadata =
                                        GetEntityMetadata(sourceEntity.LogicalName)
                                            .Attributes.FirstOrDefault(am => am.LogicalName == a.Key);
                                    if (attributeMetadata == null)
                                    {
                                        return true;
                                    }
                                    if (attributeMetadata.AttributeType != AttributeTypeCode.EntityName)
                                    {
                                        return true;
                                    }
                                    return false;
                                }
                                return false;
                            }))
                {
                    if (!((string)a.Value).StartsWith("<"))
                    {
                        toSet[a.Key] = ClassExtensions.Scramble((string)a.Value);
                    }
                }
            }

            //Add Changed Values to Entity
            foreach (var s in toSet)
            {
                sourceEntity[s.Key] = s.Value;
            }

            //Change References to exisitng EntityReferences
            foreach (KeyValuePair<String, object> a in sourceEntity.Attributes)
            {
                // Lookups are changed in place through their Id: a mapped id takes the target id
                // but keeps the source logical name, an unmapped systemuser goes to CallerId, and
                // any other unmapped reference stays as it is. Changing the object is allowed here
                // because the attribute collection itself is not altered.
                EntityReference value = (a.Value as EntityReference);
                if (value != null)
                {
                    Tools.TracelogWrite("Checking " + a.Key + " for Reference", Tracing.Data);
                    if (Tools.EntityMapping.ContainsKey(value.Id))
                    {
                        Tools.TracelogWrite("Changeing reference for update", Tracing.Data);
                        value.Id = Tools.EntityMapping[value.Id].Id;
                    }
                    else if (value.LogicalName == "systemuser")
                    {
                        value.Id = CallerId;
                    }
                }
            }

            //Remove Excluded Fields
            Tools.TracelogWrite("Removing excluded fields", Tracing.Data);
            //necessary to remninimize updataccess
            IEnumerable<string> readonlyAttributes =
                GetEntityMetadata(sourceEntity.LogicalName)
                    .Attributes.Where(
                        a =>
                            a.AttributeType == AttributeTypeCode.Virtual ||
                            (a.IsValidForUpdate.HasValue && !a.IsValidForUpdate.Value)).Select(a => a.LogicalName);

            // The removal set joins the Tools exclusions, virtual attributes and attributes
            // flagged as not valid for update (a null flag counts as updatable), the per-entity
            // NotUpdateableAttributes list, and three process-tracking fields. Names the record
            // does not contain are skipped.
            IEnumerable<string> excludedAttributes = Tools.GetExcludedProperties(sourceEntity.LogicalName);
            excludedAttributes = excludedAttributes.Concat(readonlyAttributes);

            IEnumerable<string> notUpdateableAttributes = Tools.NotUpdateableAttributes.ContainsKey(sourceEntity.LogicalName) ? Tools.NotUpdateableAttributes[sourceEntity.LogicalName] : new string[0];
            excludedAttributes =
                excludedAttributes.Concat(notUpdateableAttributes);
            excludedAttributes = excludedAttributes.Concat(new[] { "traversedpathid", "processid", "processstageid" });
            excludedAttributes.Where(sourceEntity.Contains).ToList().ForEach(s => sourceEntity.Attributes.Remove(s));

            // Updates never carry state fields; a state change needs the separate SetStateRequest
            // built by SetStateRecord.
            if (sourceEntity.Contains("statecode"))
            {
                sourceEntity.Attributes.Remove("statecode");
            }
            if (sourceEntity.Contains("statuscode"))
            {
                sourceEntity.Attributes.Remove("statuscode");
            }
            return new UpdateRequest { Target = sourceEntity };
        }

        /// <summary>
        /// Must run before MapUser handles parties, or both lists stay empty and every contact or
        /// queue party counts as missing. Calling it twice appends duplicate ids.
        /// </summary>
        public void LoadContactQueue()
        {
            Tools.TracelogWrite("Read existing contacts (target)", Tracing.Data);
            ContactList.AddRange(GetRecordIds("contact"));

            Tools.TracelogWrite("Read existing queues (target)", Tracing.Data);
            QueueList.AddRange(GetRecordIds("queue"));
        }

        public List<Guid> GetRecordIds(string entityName)
        {
            var recordIds = new List<Guid>();

            // A new QueryExpression requests no columns, so each page returns only record ids;
            // paging works as in GetTargetEntityWithAttributes.
            var query = new QueryExpression(entityName);
            int pageNumber = 1;
            query.PageInfo = new PagingInfo() { Count = 5000, PageNumber = pageNumber };
            EntityCollection entityCollection;
            do
            {
                entityCollection = ExecuteRetrieveMultiple(query);

                pageNumber++;
                query.PageInfo.PagingCookie = entityCollection.PagingCookie;
                query.PageInfo.PageNumber = pageNumber;
                foreach (Entity e in entityCollection.Entities)
                    recordIds.Add(e.Id);
            } while (entityCollection.MoreRecords);
            Tools.TracelogWrite($"Record number = {recordIds.Count}", Tracing.Data);
            return recordIds;
        }

        /// <summary>
        /// Rewrites one party-like row for the target. ownerid and partyid follow the mapping
        /// first, and an unmapped systemuser party goes to CallerId. A contact or queue that is
        /// missing from ContactList or QueueList points to the configured OutlookLostContact; if
        /// none is configured, it loses partyid and keeps its display name in addressused. Any
        /// other unmapped party is left as it is. The row is changed in place and returned.
        /// </summary>
        private Entity MapUser(Entity userCheck)
        {
            Tools.TracelogWrite(String.Format("Starting MapUser {0}", userCheck.Id), Tracing.FunctionCalls);
            if (userCheck.Contains("ownerid") &&
                Tools.EntityMapping.ContainsKey(((EntityReference)userCheck["ownerid"]).Id))
            {
                Tools.TracelogWrite("Replacing ownerid", Tracing.Data);
                userCheck["ownerid"] = Tools.EntityMapping[((EntityReference)userCheck["ownerid"]).Id];
            }
            if (userCheck.Contains("partyid"))
            {
                var entityReference = (EntityReference)userCheck["partyid"];
                Tools.TracelogWrite(String.Format("Found Partyid {0}", entityReference.Id), Tracing.Data);
                if (Tools.EntityMapping.ContainsKey(entityReference.Id))
                    userCheck["partyid"] = Tools.EntityMapping[entityReference.Id];
                else if (entityReference.LogicalName == "systemuser")
                {
                    userCheck["partyid"] = new EntityReference("systemuser", CallerId);
                }
                else if ((entityReference.LogicalName == "contact" && !ContactList.Contains(entityReference.Id))
                     || (entityReference.LogicalName == "queue" && !QueueList.Contains(entityReference.Id)))
                {
                    Tools.TracelogWrite("A data record was found that does not exist in the target CRM.", EntryType.Information, Tracing.All);
                    // Guid.Empty means no fallback contact is configured; an addressused value
                    // that is already present is kept rather than overwritten.
                    if (Tools.Configuration.OutlookLostContact == Guid.Empty)
                    {
                        if (!userCheck.Contains("addressused"))
                        {
                            userCheck["addressused"] = entityReference.Name;
                        }
                        userCheck.Attributes.Remove("partyid");
                        Tools.TracelogWrite("No OutlookLostContact was found in Configration XML.",
                                           Tracing.FunctionCalls | Tracing.Data);
                    }
                    else
                    {
                        // A missing contact or queue is pointed at the configured fallback contact.
                        userCheck["partyid"] = new EntityReference("contact",
                                                                       Tools.Configuration.OutlookLostContact);

                        Tools.TracelogWrite("Using Contct from Configration XML.",
                                           Tracing.FunctionCalls | Tracing.Data);
                    }
                }
            }
            Tools.TracelogWrite("Ending MapUser", Tracing.FunctionCalls);
            return userCheck;
        }

        private EntityCollection MapUserInCollection(EntityCollection collection)
        {
            // Because MapUser changes each entity in place, the entities in the source collection
            // are changed too; only the wrapping collection is new.
            return new EntityCollection(collection.Entities.Select(MapUser).ToList());
        }

        /// <summary>
        /// Returns null when either field is missing, so callers must check before executing. The
        /// moniker uses the entity's own logical name and Id, with no mapping applied here.
        /// </summary>
        public SetStateRequest SetStateRecord(Entity sourceEntity)
        {
            Tools.TracelogWrite("SetStateRecord called", Tracing.FunctionCalls);
            if (!sourceEntity.Contains("statecode") || !sourceEntity.Contains("statuscode"))
            {
                Tools.TracelogWrite("Given record misses essential fields for SetState", EntryType.Error,
                                   Tracing.Data);
                return null;
            }
            return new SetStateRequest
            {
                EntityMoniker = sourceEntity.ToEntityReference(),
                State = (OptionSetValue)sourceEntity["statecode"],
                Status = (OptionSetValue)sourceEntity["statuscode"]
            };
        }

        /// <summary>
        /// Builds the grant from a sharing row's objecttypecode, objectid, accessrightsmask,
        /// principaltypecode and principalid. GetAttributeValue yields null, Guid.Empty or 0 for a
        /// missing attribute, so a missing mask grants no rights. No mapping is applied to the
        /// object or principal ids.
        /// </summary>
        public GrantAccessRequest GrantAccess(Entity sourceEntity)
        {
            return new GrantAccessRequest
            {
                Target =
                    new EntityReference(
                    sourceEntity.GetAttributeValue<string>("objecttypecode"),
                    sourceEntity.GetAttributeValue<Guid>("objectid")),
                PrincipalAccess = new PrincipalAccess
                {
                    AccessMask =
                        (AccessRights)sourceEntity.GetAttributeValue<int>("accessrightsmask"),
                    Principal =
                        new EntityReference(
                        sourceEntity.GetAttributeValue<string>("principaltypecode"),
                        sourceEntity.GetAttributeValue<Guid>("principalid"))
                }
            };
        }

        /// <summary>
        /// Builds the systemuser entity that carries audit values alongside a create or update,
        /// linked through the entity's createdby relationship to systemuser.
        /// </summary>
        public KeyValuePair<Relationship, Entity> CreateRelatedEntity(Entity sourceEntity)
        {
            Tools.TracelogWrite("Creating related enttiy for plug-in", Tracing.FunctionCalls);
            var createdbyrelationship = GetEntityMetadata(sourceEntity.LogicalName)
                .ManyToOneRelationships.FirstOrDefault(r => r.ReferencedEntity == "systemuser" && r.ReferencingAttribute == "createdby");

            // Returns a default pair, with null key and null value, when the entity has no such
            // relationship or is one of the four listed types; UpdateRecord checks both parts
            // before attaching anything.
            if (createdbyrelationship == null || new[] { "mailmergetemplate", "teamtemplate", "constraintbasedgroup", "resourcespec" }.Contains(sourceEntity.LogicalName))
            {
                return new KeyValuePair<Relationship, Entity>();
            }

            var relationship = new Relationship(createdbyrelationship.SchemaName);

            // The related record's Id is parsed from PlugInStepCollection.ConfigurationString, so
            // a string that is not a Guid throws FormatException here.
            var relatedEntity = new Entity(createdbyrelationship.ReferencedEntity) { Id = new Guid(PlugInStepCollection.ConfigurationString) };

            if (sourceEntity.Contains("createdon"))
            {
                // Under Demo, both timestamps move one second earlier, so 09:30:05 becomes
                // 09:30:04; the cast expects the stored value to be a DateTime.
                relatedEntity["createdon"] = Tools.Configuration.Licence == Config.LizenzTyp.Demo
                        ? ((DateTime)sourceEntity["createdon"]).AddSeconds(-1)
                        : sourceEntity["createdon"];
            }
            if (sourceEntity.Contains("modifiedon"))
            {
                relatedEntity["modifiedon"] = Tools.Configuration.Licence == Config.LizenzTyp.Demo
                        ? ((DateTime)sourceEntity["modifiedon"]).AddSeconds(-1)
                        : sourceEntity["modifiedon"];
            }
            // Creator and modifier are carried only when they have a mapping; unmapped users are
            // left out instead of being replaced by the caller.
            if (sourceEntity.Contains("createdby") && Tools.EntityMapping.ContainsKey(((EntityReference)sourceEntity["createdby"]).Id))
            {
                relatedEntity["createdby"] = Tools.EntityMapping[((EntityReference)sourceEntity["createdby"]).Id];
            }
            if (sourceEntity.Contains("modifiedby") && Tools.EntityMapping.ContainsKey(((EntityReference)sourceEntity["modifiedby"]).Id))
            {
                relatedEntity["modifiedby"] = Tools.EntityMapping[((EntityReference)sourceEntity["modifiedby"]).Id];
            }
            if (sourceEntity.LogicalName == "quote" && sourceEntity.Contains("revisionnumber"))
            {
                relatedEntity["revisionnumber"] = sourceEntity["revisionnumber"];
            }
            // On systemuser the createdby relationship points from the entity to itself, so the
            // Referenced role fixes which side the source record plays.
            if (sourceEntity.LogicalName == "systemuser")
            {
                relationship.PrimaryEntityRole = EntityRole.Referenced;
            }
            return new KeyValuePair<Relationship, Entity>(relationship, relatedEntity);
        }

        /// <summary>
        /// Finds the business unit's team with isdefault true and asks for a single record. It
        /// returns null when there is none, so callers must handle null.
        /// </summary>
        public EntityReference GetDefaultTeam(EntityReference businessUnit)
        {
            Tools.TracelogWrite("GetDefaultTeam was started", Tracing.FunctionCalls);

            var query = new QueryExpression("team");
            query.ColumnSet = new ColumnSet("teamid");
            query.PageInfo = new PagingInfo { Count = 1, PageNumber = 1 };

            // The link is an inner join on businessunitid, so a team whose business unit row
            // cannot be joined is not returned.
            query.AddLink("businessunit", "businessunitid", "businessunitid");
            query.Criteria.AddCondition("businessunitid", ConditionOperator.Equal, businessUnit.Id);
            query.Criteria.AddCondition("isdefault", ConditionOperator.Equal, true);


            Tools.TracelogWrite("Retrieving Default Team of businessUnit", Tracing.ServerCalls);
            var res = ExecuteRetrieveMultiple(query);
            Tools.TracelogWrite("Team of Businessunit retrieved", Tracing.ServerCalls);
            if (res.Entities.Count == 0)
            {
                Tools.TracelogWrite("No team was found", EntryType.Warning, Tracing.Data);
                Tools.TracelogWrite("Function returns null since no team was found",
                                   Tracing.FunctionCalls);
                return null;
            }
            Tools.TracelogWrite("Team was found and returned", Tracing.FunctionCalls);
            return res.Entities.First().ToEntityReference();
        }

        public EntityReference GetDefaultBusinessUnit()
        {
            // The root business unit is the one without parentbusinessunitid, since retrieved
            // entities leave out null attributes. If several match, the last one wins; if none is
            // among the first 5000, the result is null.
            EntityReference returnReference = null;
            String fetch =
                "<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'>" +
                  "<entity name='businessunit'>" +
                    "<attribute name='businessunitid' />" +
                    "<attribute name='parentbusinessunitid' />" +
                  "</entity>" +
                "</fetch>";

            var res = ExecuteRetrieveMultiple(new FetchExpression(fetch));
            foreach (Entity e in res.Entities)
            {
                if (!e.Contains("parentbusinessunitid"))
                {
                    returnReference = new EntityReference("businessunit", e.Id);
                }
            }
            return returnReference;
        }

        /// <summary>
        /// Keeps a team named CrmToOnlineUser whose members are the mapped target users plus
        /// CallerId. With no stored team id, the team is created in the root business unit, its id
        /// is saved, and members are associated. With a stored id, current membership is reconciled
        /// against the mapping.
        /// </summary>
        public void CreateCtoUserTeam()
        {
            Tools.TracelogWrite("CreateCtoUserTeam was called", Tracing.FunctionCalls);
            Tools.TracelogWrite("Check if team already exists", Tracing.Data);
            if (Tools.Configuration.CrmToOnlineUserTeamId == Guid.Empty)
            {
                Tools.TracelogWrite("Creating new team", Tracing.Data);
                var team = new Entity("team");
                team.Attributes["name"] = "CrmToOnlineUser";
                team.Attributes["businessunitid"] = GetDefaultBusinessUnit();
                Tools.TracelogWrite("Create CrmToOnlineUserTeam", Tracing.Data);
                // The new id is saved before any member is added, so if an association fails
                // later, the next run takes the reconcile branch instead of creating a second
                // team.
                Tools.Configuration.CrmToOnlineUserTeamId = OrganizationService.Create(team);
                Tools.SaveCrmToOnlineUserTeamId(Tools.Configuration.CrmToOnlineUserTeamId);
                // Only mapping values of type systemuser are associated, one request each.
                foreach (KeyValuePair<Guid, EntityReference> userReference in Tools.EntityMapping)
                {
                    if (userReference.Value.LogicalName != "systemuser")
                    {
                        continue;
                    }
                    Tools.TracelogWrite(
                        string.Format("Associate user '{0}' with the CrmToOnlineUserTeam '{1}'", userReference.Value.Id,
                                     Tools.Configuration.CrmToOnlineUserTeamId), Tracing.Data);

                    OrganizationService.Associate("team", Tools.Configuration.CrmToOnlineUserTeamId,
                        new Relationship("teammembership_association"),
                        new EntityReferenceCollection { userReference.Value });
                }
                // The caller joins separately when no mapping value equals a systemuser reference
                // to CallerId.
                if (!Tools.EntityMapping.ContainsValue(new EntityReference("systemuser", CallerId)))
                {
                    Tools.TracelogWrite(
                        string.Format("Associate user '{0}' with the CrmToOnlineUserTeam '{1}'", CallerId,
                                     Tools.Configuration.CrmToOnlineUserTeamId), Tracing.Data);
                    OrganizationService.Associate("team", Tools.Configuration.CrmToOnlineUserTeamId,
                        new Relationship("teammembership_association"),
                        new EntityReferenceCollection { new EntityReference("systemuser", CallerId) });
                }
            }
            else
            {
                Tools.TracelogWrite(
                    string.Format("Team already exists. ({0})", Tools.Configuration.CrmToOnlineUserTeamId), Tracing.Data);
                Tools.TracelogWrite(string.Format("Check associated user."), Tracing.Data);

                Tools.TracelogWrite(string.Format("Get all user from the CrmToOnlineUserTeam."), Tracing.Data);
                var queryUsersOfTeam =
                    String.Format("<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'>" +
                                 "<entity name='teammembership'>" + "<filter type='and'>" +
                                 "<condition attribute='teamid' operator='eq' value='{0}' />" + "</filter></entity></fetch>",
                                 Tools.Configuration.CrmToOnlineUserTeamId);
                // Only the first page of membership rows (up to 5000) is read, and each row's
                // systemuserid is cast to Guid.
                EntityCollection users = ExecuteRetrieveMultiple(new FetchExpression(queryUsersOfTeam));
                bool foundUser = false;
                List<Guid> addedUsers = new List<Guid>();
                List<Guid> removedUsers = new List<Guid>();
                foreach (KeyValuePair<Guid, EntityReference> userReference in Tools.EntityMapping)
                {
                    if (userReference.Value.LogicalName != "systemuser")
                    {
                        continue;
                    }
                    // For each mapped user, members are scanned until that user is found. Each
                    // member met that is neither mapped nor the caller is removed once, and the
                    // scan goes on.
                    foundUser = false;
                    foreach (Entity user in users.Entities)
                    {
                        Guid currentUser = (Guid)user["systemuserid"];
                        if (userReference.Value.Id == currentUser)
                        {
                            foundUser = true;
                            Tools.TracelogWrite(
                                string.Format(
                                    "User '{0}' from Mapping is already a member of the CrmToOnlineUserTeam.",
                                    userReference.Value.Id), Tracing.Data);
                            break;
                        }
                        // Mapped members and members already removed are skipped, and the caller
                        // is kept. Example with mapped users A and B and members [X, B, A]:
                        // scanning for A removes X, skips B and finds A; scanning for B skips X as
                        // removed and finds B, so nothing is added.
                        if (Tools.EntityMapping.ContainsValue(new EntityReference("systemuser", currentUser)) || removedUsers.Contains(currentUser))
                        {
                            continue;
                        }
                        if (currentUser == CallerId)
                        {
                            Tools.TracelogWrite(
                                string.Format(
                                    "User '{0}' from Team is not listed in the user mapping, but is the default user. User will not be removed from the CrmToOnlineUserTeam.",
                                    currentUser), Tracing.Data);
                            continue;
                        }
                        Tools.TracelogWrite(
                            string.Format(
                                "User '{0}' from Team is not listed in the user mapping. Remove user from the CrmToOnlineUserTeam.",
                                currentUser), Tracing.Data);

                        var removeMemberRequest = new RemoveMembersTeamRequest();
                        removeMemberRequest.TeamId = Tools.Configuration.CrmToOnlineUserTeamId;
                        removeMemberRequest.MemberIds = new[] { currentUser };
                        OrganizationService.Execute(removeMemberRequest);
                        removedUsers.Add(currentUser);
                        Tools.TracelogWrite(
                            string.Format("User '{0}' has been removed from the CrmToOnlineUserTeam.",
                                         currentUser), Tracing.Data);
                    } //Users

                    // A mapped user not met before the scan ended is added through
                    // AddMembersTeamRequest and recorded in addedUsers.
                    if (foundUser)
                    {
                        continue;
                    }
                    Tools.TracelogWrite(
                        string.Format(
                            "User '{0}' from Mapping is not a member of the CrmToOnlineUserTeam. Add user to the CrmToOnlineUserTeam.",
                            userReference.Value.Id), Tracing.Data);

                    AddMembersTeamRequest addMemberRequest = new AddMembersTeamRequest();
                    addMemberRequest.TeamId = Tools.Configuration.CrmToOnlineUserTeamId;
                    addMemberRequest.MemberIds = new[] { userReference.Value.Id };
                    OrganizationService.Execute(addMemberRequest);
                    addedUsers.Add(userReference.Value.Id);
                    Tools.TracelogWrite(
                        string.Format("User '{0}' has been added to the CrmToOnlineUserTeam.", userReference.Value.Id),
                        Tracing.Data);
                }

                // no mapping for callerId (default user target)
                if (!users.Entities.Any(u => u.Contains("systemuserid") && (Guid)u["systemuserid"] == CallerId) && !addedUsers.Contains(CallerId))
                {
                    // The caller is added only when neither the fetched members nor this run's
                    // additions include CallerId.
                    Tools.TracelogWrite(
                        string.Format("TargetDefaultUser '{0}' is not a member of the CrmToOnlineUserTeam. Add user to the CrmToOnlineUserTeam.", CallerId), Tracing.Data);

                    AddMembersTeamRequest addMemberRequest = new AddMembersTeamRequest();
                    addMemberRequest.TeamId = Tools.Configuration.CrmToOnlineUserTeamId;
                    addMemberRequest.MemberIds = new[] { CallerId };
                    OrganizationService.Execute(addMemberRequest);
                    Tools.TracelogWrite(
                        string.Format("TargetDefaultUser '{0}' has been added to the CrmToOnlineUserTeam.", CallerId), Tracing.Data);
                }
            }
        }

        /// <summary>
        /// Gives each listed team the copy of the CrmToOnline role that belongs to the team's
        /// business unit. Teams that already hold any of those role copies are skipped.
        /// </summary>
        public void SetTeamRoles(IEnumerable<EntityReference> teams)
        {
            Tools.TracelogWrite("SetTeamRoles was called", Tracing.FunctionCalls);
            Tools.TracelogWrite("Getting CrmToOnlineRole", Tracing.Data);
            var roles = GetCrmToOnlineRoles();
            var teamrefs = teams as EntityReference[] ?? teams.ToArray();
            var query = new QueryExpression("team");
            query.ColumnSet = new ColumnSet("teamid", "businessunitid", "name");

            // A left outer join to teamroles, limited to the role ids, together with the
            // teamroles.teamid null condition keeps only teams holding none of the roles. Example:
            // if T1 has a role copy and T2 has none, only T2 is returned.
            query.LinkEntities.Add(new LinkEntity("team", "teamroles", "teamid", "teamid", JoinOperator.LeftOuter)
            {
                Columns = new ColumnSet(true),
                LinkCriteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("roleid", ConditionOperator.In , roles.Entities.Select(e => e.Id.ToString()).ToArray())
                    }
                }
            });
            query.Criteria = new FilterExpression(LogicalOperator.And)
            {
                Conditions =
                {
                    new ConditionExpression("teamid", ConditionOperator.Null){ EntityName = "teamroles" },
                    new ConditionExpression("teamid", ConditionOperator.In , teamrefs.Select(r => r.Id.ToString()).ToArray())
                }
            };
            // The teamtype filter is added only when the team metadata has that attribute, so the
            // query stays valid where it does not exist.
            if (GetEntityMetadata("team").Attributes.Any(a => a.LogicalName == "teamtype"))
            {
                //only set roles for standardteams
                query.Criteria.AddCondition(new ConditionExpression("teamtype", ConditionOperator.Equal, 0));
            }
            Tools.TracelogWrite("Retrieving all connected teams to CrmToOnlineRole", Tracing.ServerCalls);
            var teamsWithoutRole = ExecuteRetrieveMultiple(query);
            Tools.TracelogWrite("Teams with CrmToOnlineRole retrieved", Tracing.ServerCalls);
            Tools.TracelogWrite("Setting CrmToOnlineRole for all teams", Tracing.Data);
            foreach (var e in teamsWithoutRole.Entities)
            {


                Tools.TracelogWrite("Businessunit of team was retrieved", Tracing.ServerCalls);
                if (e.Contains("businessunitid"))
                {
                    Tools.TracelogWrite("Team contains businessunit for CrmToOnlineRole", Tracing.Data);
                    var businessunit = (EntityReference)e["businessunitid"];
                    // Role copies exist per business unit, so the copy whose businessunitid
                    // matches the team's is chosen; a team whose business unit has no copy is left
                    // without the role.
                    var role = roles.Entities.FirstOrDefault(a =>
                    {
                        return a.Contains("businessunitid") && ((EntityReference)a["businessunitid"]).Id == businessunit.Id;
                    });

                    if (role != null)
                    {
                        Tools.TracelogWrite("CrmToOnlineRole in this BU was found", Tracing.Data);
                        Tools.TracelogWrite(string.Format("Associating {0} with the CrmToOnlineRole {1}", e.Id, role.Id), Tracing.Data | Tracing.ServerCalls);
                        OrganizationService.Associate(e.LogicalName,
                               e.Id,
                               new Relationship("teamroles_association"),
                               new EntityReferenceCollection { role.ToEntityReference() });
                    }
                }

            }
            Tools.TracelogWrite("All Teams were given the CrmToOnlineRole", Tracing.Data);
            Tools.TracelogWrite("SetTeamRoles ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Returns the roles built from AdminRoleTemplateGuid in every business unit, and throws
        /// when there are none.
        /// </summary>
        private EntityCollection GetAdminRole()
        {
            Tools.TracelogWrite("GetAdminRole was called", Tracing.FunctionCalls);
            var query = new QueryExpression
            {
                EntityName = "role",
                ColumnSet = new ColumnSet("roleid", "businessunitid"),
                Criteria =
                    new FilterExpression
                    {
                        Conditions =
                    {
                            new ConditionExpression
                            {
                                AttributeName ="roletemplateid",
                                Operator = ConditionOperator.Equal,
                                Values = { AdminRoleTemplateGuid }
                            }
                    }
                    }
            };
            Tools.TracelogWrite("Retrieving Query from CRM", Tracing.ServerCalls);
            var adminRole = ExecuteRetrieveMultiple(query);
            Tools.TracelogWrite("Role got from CRM", Tracing.ServerCalls);
            if (adminRole.Entities.Count > 0)
            {
                Tools.TracelogWrite("Admin Role was found in CRM", Tracing.Data);
                Tools.TracelogWrite("GetAdminRole ended", Tracing.FunctionCalls);
                return adminRole;
            }
            throw new Exception("No Administrator Role was found on Receiving CRM");
        }

        /// <summary>
        /// The Or filter returns the root role together with every copy whose parentrootroleid
        /// points to it. Throwing when there are none stops SetTeamRoles and RemoveTeamRoles before
        /// they touch any team.
        /// </summary>
        private EntityCollection GetCrmToOnlineRoles()
        {
            Tools.TracelogWrite("GetCrmToOnlineRole was called", Tracing.FunctionCalls);
            var query = new QueryExpression
            {
                EntityName = "role",
                ColumnSet = new ColumnSet("roleid", "businessunitid"),
                Criteria = new FilterExpression(LogicalOperator.Or)
                {
                    Conditions = {
                                     new ConditionExpression
                                        {
                                            AttributeName ="parentrootroleid",
                                            Operator = ConditionOperator.Equal,
                                            Values = { CrmToOnlineRoleGuid }
                                        },
                                     new ConditionExpression
                                     {
                                             AttributeName ="roleid",
                                             Operator = ConditionOperator.Equal,
                                             Values = { CrmToOnlineRoleGuid }
                                         }
                                 }
                }
            };
            Tools.TracelogWrite("Retrieving Query from CRM", Tracing.ServerCalls);
            var rolle = ExecuteRetrieveMultiple(query);
            Tools.TracelogWrite("Role got from CRM", Tracing.ServerCalls);
            if (rolle.Entities.Count > 0)
            {
                Tools.TracelogWrite("CrmToOnlineRole was found in CRM", Tracing.Data);
                Tools.TracelogWrite("GetCrmToOnlineRole ended", Tracing.FunctionCalls);
                return rolle;
            }
            throw new Exception("No CrmToOnlineRole was found on Receiving CRM");
        }

        public void RemoveTeamRoles(IEnumerable<EntityReference> teams)
        {
            Tools.TracelogWrite("RemoveTeamRoles started", Tracing.FunctionCalls);
            Tools.TracelogWrite("Getting CrmToOnlineRole", Tracing.Data);

            var roles = GetCrmToOnlineRoles();
            Tools.TracelogWrite("Building Query with roles & teams", Tracing.Data);

            // Reads the intersect rows that pair any given team with any role copy; teams without
            // such a link produce no rows and are left alone.
            var query = new QueryExpression("teamroles");
            query.ColumnSet = new ColumnSet("teamid", "roleid");
            query.Criteria.AddCondition("teamid", ConditionOperator.In,
               teams.Select(t => t.Id.ToString()).ToArray());

            query.Criteria.AddCondition("roleid", ConditionOperator.In,
               roles.Entities.Select(t => t.Id.ToString()).ToArray());

            Tools.TracelogWrite("Retrieving connection entity between teams and roles", Tracing.ServerCalls);
            var connExists = ExecuteRetrieveMultiple(query);
            Tools.TracelogWrite("Connection Entity retrieved", Tracing.ServerCalls);
            foreach (var e in connExists.Entities)
            {
                Tools.TracelogWrite("Checking ConnectionEntity from team & role", Tracing.Data);
                if (e.Contains("teamid") && e.Contains("roleid"))
                {
                    Tools.TracelogWrite("Connection Entity contains team & securityrole", Tracing.Data);
                    // Intersect rows hold plain Guids, so the team and role references are built
                    // by hand before the disassociate call.
                    var team = new EntityReference("team", (Guid)e["teamid"]);
                    var role = new EntityReference("role", (Guid)e["roleid"]);
                    Tools.TracelogWrite("Disassociating a team and a role", Tracing.ServerCalls);
                    OrganizationService.Disassociate(team.LogicalName, team.Id, new Relationship("teamroles_association"), new EntityReferenceCollection { role });
                    Tools.TracelogWrite("Team & Role were disassociated", Tracing.ServerCalls);
                }
            }
            Tools.TracelogWrite("RemoveTeamRoles ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// The first call reads the organization's basecurrencyid and caches it, then recurses to
        /// compare against the cache; later calls need no request. With no organization or no
        /// value, an empty reference is cached so the lookup does not repeat.
        /// </summary>
        public bool IsBaseCurrency(EntityReference currencyReference)
        {
            if (_baseCurrency != null)
            {
                return new ReferenceComparer().Equals(currencyReference, _baseCurrency);
            }
            var query = new QueryExpression("organization");
            query.ColumnSet = new ColumnSet("basecurrencyid");
            query.PageInfo = new PagingInfo { Count = 1, PageNumber = 1 };
            Entity organization = ExecuteRetrieveMultiple(query).Entities.FirstOrDefault();
            if (organization != null && organization.Contains("basecurrencyid"))
            {
                _baseCurrency = (EntityReference)organization["basecurrencyid"];
            }
            else
            {
                _baseCurrency = new EntityReference();
            }
            // The recursion ends after one step because _baseCurrency is now non-null.
            return IsBaseCurrency(currencyReference);
        }

        /// <summary>
        /// Close requests send the resolution as a new record: activityid is removed and Id is
        /// cleared before UpdateEntity maps its references. The given status is passed through
        /// unchanged.
        /// </summary>
        public CloseIncidentRequest CloseIncident(Entity sourceEntity, OptionSetValue status)
        {
            sourceEntity.Attributes.Remove("activityid");
            sourceEntity.Id = Guid.Empty;
            sourceEntity = UpdateEntity(sourceEntity);
            return new CloseIncidentRequest { IncidentResolution = sourceEntity, Status = status };
        }

        /// <summary>
        /// Same preparation as CloseIncident, with the result sent as the opportunity-close of a
        /// win request.
        /// </summary>
        public WinOpportunityRequest WinOpportunity(Entity sourceEntity, OptionSetValue status)
        {
            sourceEntity.Attributes.Remove("activityid");
            sourceEntity.Id = Guid.Empty;
            sourceEntity = UpdateEntity(sourceEntity);
            return new WinOpportunityRequest { OpportunityClose = sourceEntity, Status = status };
        }

        /// <summary>
        /// Same preparation as CloseIncident, with the result sent as the opportunity-close of a
        /// lose request.
        /// </summary>
        public LoseOpportunityRequest LoseOpportunity(Entity sourceEntity, OptionSetValue status)
        {
            sourceEntity.Attributes.Remove("activityid");
            sourceEntity.Id = Guid.Empty;
            sourceEntity = UpdateEntity(sourceEntity);
            return new LoseOpportunityRequest() { OpportunityClose = sourceEntity, Status = status };
        }

        /// <summary>
        /// Same preparation as CloseIncident, with the result sent as the quote-close of a win
        /// request.
        /// </summary>
        public WinQuoteRequest WinQuote(Entity sourceEntity, OptionSetValue status)
        {
            sourceEntity.Attributes.Remove("activityid");
            sourceEntity.Id = Guid.Empty;
            sourceEntity = UpdateEntity(sourceEntity);
            return new WinQuoteRequest { QuoteClose = sourceEntity, Status = status };
        }

        /// <summary>
        /// Same preparation, with the result sent as the quote-close of a close request.
        /// </summary>
        public CloseQuoteRequest CloseQuote(Entity sourceEntity, OptionSetValue status)
        {
            sourceEntity.Attributes.Remove("activityid");
            sourceEntity.Id = Guid.Empty;
            sourceEntity = UpdateEntity(sourceEntity);
            return new CloseQuoteRequest { QuoteClose = sourceEntity, Status = status };
        }

        /// <summary>
        /// Same preparation, with the result sent as the order-close of a fulfill request.
        /// </summary>
        public FulfillSalesOrderRequest FulfillSalesOrder(Entity sourceEntity, OptionSetValue status)
        {
            sourceEntity.Attributes.Remove("activityid");
            sourceEntity.Id = Guid.Empty;
            sourceEntity = UpdateEntity(sourceEntity);
            return new FulfillSalesOrderRequest() { OrderClose = sourceEntity, Status = status };
        }

        /// <summary>
        /// Same preparation, with the result sent as the order-close of a cancel request.
        /// </summary>
        public CancelSalesOrderRequest CancelSalesOrder(Entity sourceEntity, OptionSetValue status)
        {
            sourceEntity.Attributes.Remove("activityid");
            sourceEntity.Id = Guid.Empty;
            sourceEntity = UpdateEntity(sourceEntity);
            return new CancelSalesOrderRequest() { OrderClose = sourceEntity, Status = status };
        }

        /// <summary>
        /// Builds a minimal update that holds only the named field, plus a related systemuser
        /// entity carrying the change's ModifiedOn and, where available, a modifiedby, linked
        /// through the createdby relationship. The target is the ItemReference as given, with no
        /// mapping applied.
        /// </summary>
        public UpdateRequest TouchModifiedFields(ChangeInformation information, string fieldName,
                                                       object fieldValue)
        {
            Tools.TracelogWrite("TouchModifiedFields started", Tracing.FunctionCalls);
            var sourceEntity = new Entity(information.ItemReference.LogicalName)
            {
                Id = information.ItemReference.Id,
                [fieldName] = fieldValue
            };
            var entityRelationshipMetadata = GetEntityMetadata(sourceEntity.LogicalName).ManyToOneRelationships.FirstOrDefault(r => r.ReferencedEntity == "systemuser" && r.ReferencingAttribute == "createdby");
            var relatedEntity = new Entity("systemuser")
            {
                Id = new Guid(PlugInStepCollection.ConfigurationString),
                ["systemuserid"] = new Guid(PlugInStepCollection.ConfigurationString),
                ["modifiedon"] = information.ModifiedOn
            };

            // A mapped modifier takes the mapped reference, an unmapped non-systemuser reference
            // is kept as it is, and an unmapped systemuser leaves modifiedby unset.
            if (information.ExtendedAttributes.ContainsKey("modifiedby"))
            {
                var referencedUser = information.ExtendedAttributes["modifiedby"] as EntityReference;
                if (referencedUser != null)
                {
                    if (Tools.EntityMapping.ContainsKey(referencedUser.Id))
                    {
                        relatedEntity["modifiedby"] = Tools.EntityMapping[referencedUser.Id];
                    }
                    else if (referencedUser.LogicalName != "systemuser")
                    {
                        relatedEntity["modifiedby"] = referencedUser;
                    }
                }
            }

            sourceEntity.RelatedEntities.Add(new Relationship(entityRelationshipMetadata?.SchemaName),
                new EntityCollection { Entities = { relatedEntity } });

            return new UpdateRequest { Target = sourceEntity };
        }

        /// <summary>
        /// Shared by the close-request builders. It maps ids, party collections and lookups like
        /// UpdateRecord but keeps state fields and read-only attributes and attaches no related
        /// entity. It changes and returns the same instance.
        /// </summary>
        private Entity UpdateEntity(Entity sourceEntity)
        {
            Tools.TracelogWrite("UpdateEntity started", Tracing.FunctionCalls);
            if (Tools.EntityMapping.ContainsKey(sourceEntity.Id))
            {
                Tools.TracelogWrite(String.Format("A Mapping Entry exists to {0}", sourceEntity.Id), Tracing.Data);
                string primaryIdAttribute = GetEntityMetadata(sourceEntity.LogicalName).PrimaryIdAttribute;
                sourceEntity[primaryIdAttribute] = Tools.EntityMapping[sourceEntity.Id].Id;
                sourceEntity.Id = Tools.EntityMapping[sourceEntity.Id].Id;
                Tools.TracelogWrite(String.Format("New Id {0} was set", sourceEntity.Id), Tracing.Data);
            }

            var toSet = new Dictionary<string, object>();
            if (Tools.Configuration.Licence == Config.LizenzTyp.Demo)
            {
                foreach (var a
                    in
                    sourceEntity.Attributes.Where(
                        a =>
                        {
                            // Under Demo, string values are scrambled unless their metadata type
                            // is EntityName; unlike UpdateRecord, values starting with "<" are
                            // scrambled too.
                            if (a.Value as string != null)
                            {
                                var attributeType = GetEntityMetadata(sourceEntity.LogicalName)
                                    .Attributes.First(am => am.LogicalName == a.Key)
                                    .AttributeType;
                                if (attributeType != AttributeTypeCode.EntityName)
                                    return true;
                                return attributeType == null;
                            }
                            return false;
                        }))
                {
                    toSet[a.Key] = ClassExtensions.Scramble((string)a.Value);
                }
            }
            // Party collections go through MapUser after the Demo pass, so their entries in toSet
            // replace nothing scrambled.
            foreach (var s in sourceEntity.Attributes.Where(a => a.Value is EntityCollection))
            {
                Tools.TracelogWrite(String.Format("EntityCollection {0} will be changed", s.Key),
                                           Tracing.Data);
                toSet[s.Key] = MapUserInCollection((EntityCollection)s.Value);
            }

            foreach (var s in toSet)
            {
                sourceEntity[s.Key] = s.Value;
            }

            //Change References to exisitng EntityReferences
            Tools.TracelogWrite("Changing References", Tracing.Data);

            // Same in-place lookup mapping as UpdateRecord: a mapped id takes the target id, and
            // an unmapped systemuser goes to CallerId.
            foreach (KeyValuePair<String, object> a in sourceEntity.Attributes)
            {
                EntityReference value = (a.Value as EntityReference);
                if (value != null)
                {
                    Tools.TracelogWrite("Checking " + a.Key + " for Reference", Tracing.Data);
                    if (Tools.EntityMapping.ContainsKey(value.Id))
                    {
                        Tools.TracelogWrite("Changeing reference for update", Tracing.Data);
                        value.Id = Tools.EntityMapping[value.Id].Id;
                    }
                    else if (value.LogicalName == "systemuser")
                    {
                        value.Id = CallerId;
                    }
                }
            }

            //Remove Excluded Fields
            Tools.TracelogWrite("Removing excluded fields", Tracing.Data);
            // Only the Tools exclusions and NotUpdateableAttributes are removed here; metadata
            // read-only attributes stay on the record.
            IEnumerable<string> excludedAttributes = Tools.GetExcludedProperties(sourceEntity.LogicalName);
            excludedAttributes =
                excludedAttributes.Concat(Tools.NotUpdateableAttributes.ContainsKey(sourceEntity.LogicalName) ? Tools.NotUpdateableAttributes[sourceEntity.LogicalName] : new string[0]);
            excludedAttributes.Where(sourceEntity.Contains).ToList().ForEach(s => sourceEntity.Attributes.Remove(s));

            Tools.TracelogWrite("UpdateEntity finished", Tracing.FunctionCalls);
            return sourceEntity;
        }

        /// <summary>
        /// Finds the state that the record's statuscode belongs to in metadata and applies a rule
        /// per entity type. A record missing either state field, or an entity without a status
        /// attribute, gives false.
        /// </summary>
        public bool IsInValidState(Entity entity)
        {
            Tools.TracelogWrite(String.Format("IsInValidStateCode was called for entity: '{0}' with id [{1}]",
                entity.LogicalName, entity.Id), Tracing.FunctionCalls);
            if (!entity.Contains("statuscode") || !entity.Contains("statecode"))
            {
                Tools.TracelogWrite(String.Format("Entity does not contain statecode, so it is not valid"),
                            Tracing.Data);
                Tools.TracelogWrite(String.Format("IsValidStateCode ended"), Tracing.FunctionCalls);
                return false;
            }

            var statusCode = (OptionSetValue)entity["statuscode"];
            Tools.TracelogWrite(String.Format("Statuscode of entity is {0}", statusCode.Value),
                                Tracing.Data);

            var statusAttribute =
                    GetEntityMetadata(entity.LogicalName).Attributes.FirstOrDefault(am => am.LogicalName == "statuscode") as
                        StatusAttributeMetadata;
            if (statusAttribute == null)
            {
                Tools.TracelogWrite(String.Format("Entity does not contain metadata for a status field, so it is not valid"),
                            Tracing.Data);
                Tools.TracelogWrite(String.Format("IsValidStateCode ended"), Tracing.FunctionCalls);
                return false;
            }

            // A statuscode that matches no option counts as state 0.
            var state =
                ((StatusOptionMetadata)
                    statusAttribute.OptionSet.Options.FirstOrDefault(o => o.Value == statusCode.Value))?.State ?? 0;
            Tools.TracelogWrite(String.Format("{0} has state {1}", entity.LogicalName, state), Tracing.Data);
            switch (entity.LogicalName)
            {
                case "incident":
                    Tools.TracelogWrite(String.Format("IsValidStateCode ended"), Tracing.FunctionCalls);
                    // Incident is true only above state 1, so state 2 gives true and state 1 gives
                    // false.
                    return state > 1;
                case "opportunity":          //Cant create OpportunityClose, Closing is made by using from and passing in further parameters
                    Tools.TracelogWrite(String.Format("IsInValidStateCode ended"), Tracing.FunctionCalls);
                    return false;
                case "quote":
                    Tools.TracelogWrite(String.Format("IsValidStateCode ended"), Tracing.FunctionCalls);
                    // Quote is true only for state 1.
                    return state == 1;
                case "salesorder":
                    Tools.TracelogWrite(String.Format("IsValidStateCode ended"), Tracing.FunctionCalls);
                    // Sales order is true for any state except 0, 2 and 3, so state 1 gives true
                    // and state 3 gives false.
                    return state != 2 && state != 3 && state != 0;
                default:
                    Tools.TracelogWrite(String.Format("IsValidStateCode ended"), Tracing.FunctionCalls);
                    // Every other entity is true for any non-zero state.
                    return state != 0;
            }
        }

        /// <summary>
        /// Adds Read, Write, AppendTo and Append privileges for the given entities to the
        /// CrmToOnline role, skipping those it already holds, and returns the ids it actually
        /// added.
        /// </summary>
        public List<Guid> ExtendPrivileges(IEnumerable<String> entityNames)
        {
            Tools.TracelogWrite("ExtendPrivilegedes called", Tracing.FunctionCalls);
            if (entityNames.ToList().Count < 1)
            {
                Tools.TracelogWrite("ExtendPrivilegedes ended. No Entities found.", Tracing.FunctionCalls);
                // Empty input returns a list holding only Guid.Empty, without a server call;
                // RemovePrivileges skips Guid.Empty, so passing this list back does nothing.
                return new List<Guid>() { Guid.Empty };
            }

            Tools.TracelogWrite("Setting privileges for entities", Tracing.Data);
            var necessaryPrivileges = new[] { PrivilegeType.Read, PrivilegeType.Write, PrivilegeType.AppendTo, PrivilegeType.Append };
            // Each entity contributes one RolePrivilege of depth 0 for each of its metadata
            // privileges whose type is one of the four.
            var privilegesToAdd = entityNames.SelectMany(
                n => GetEntityMetadata(n).Privileges.Where(
                    p => necessaryPrivileges.Contains(p.PrivilegeType)).Select(
                        p => new RolePrivilege(0, p.PrivilegeId))).ToList();
            Tools.TracelogWrite(String.Format("Found {0} privileges to be added", privilegesToAdd.Count), Tracing.Data);

            // Reads which of the candidate privileges the role already holds.
            var query = new QueryExpression("roleprivileges");
            query.ColumnSet = new ColumnSet("privilegeid");
            query.Criteria = new FilterExpression(LogicalOperator.And)
            {
                Conditions =
                    {
                        new ConditionExpression("roleid", ConditionOperator.Equal, CrmToOnlineRoleGuid.ToString()),
                        new ConditionExpression("privilegeid", ConditionOperator.In,
                            privilegesToAdd.Select(rp => rp.PrivilegeId.ToString()).ToArray())
                    }
            };

            Tools.TracelogWrite("Checking for existing privileges", Tracing.Data);
            
            Tools.TracelogWrite("Getting all existing privielges from the role", Tracing.ServerCalls);
            var alreadyExistingPrivileges = OrganizationService.RetrieveMultiple(query);
            Tools.TracelogWrite(String.Format("{0} privileges found", alreadyExistingPrivileges.Entities.Count), Tracing.Data | Tracing.ServerCalls);
            var existingPrivilegeIds =
                alreadyExistingPrivileges.Entities.Where(e => e.Contains("privilegeid")).Select(
                    e => (Guid)e["privilegeid"]).ToArray();
            // Existing privileges are dropped so that the returned list names only what this call
            // added. Example: with 8 candidates and 3 already held, 5 are added and returned, and
            // RemovePrivileges later leaves the 3 in place.
            var anonymusPrivilege = privilegesToAdd.RemoveAll(rp => existingPrivilegeIds.Contains(rp.PrivilegeId));
            Tools.TracelogWrite(String.Format("Removed existing privileges new length is {0}", privilegesToAdd.Count), Tracing.Data);

            var req = new AddPrivilegesRoleRequest
            {
                RoleId = CrmToOnlineRoleGuid,
                Privileges = privilegesToAdd.ToArray()
            };

            Tools.TracelogWrite("Adding new privileges to role", Tracing.ServerCalls);
            OrganizationService.Execute(req);
            Tools.TracelogWrite("Roles were added", Tracing.ServerCalls);

            Tools.TracelogWrite("ExtendPrivilegedes ended", Tracing.FunctionCalls);
            return privilegesToAdd.Select(r => r.PrivilegeId).ToList();
        }

        /// <summary>
        /// Sends one RemovePrivilegeRoleRequest per id against the CrmToOnline role, skipping
        /// Guid.Empty.
        /// </summary>
        public void RemovePrivileges(IEnumerable<Guid> privilegeIds)
        {
            Tools.TracelogWrite("RemovePrivileges called", Tracing.FunctionCalls);

            foreach (var generalPrivilege in from privilegeId in privilegeIds
                                             where privilegeId != Guid.Empty
                                             select new RemovePrivilegeRoleRequest
                                             {
                                                 PrivilegeId = privilegeId,
                                                 RoleId = CrmToOnlineRoleGuid
                                             })
            {
                Tools.TracelogWrite(String.Format("Removing privilege with id {0}", generalPrivilege.PrivilegeId),
                    Tracing.Data);
                Tools.TracelogWrite("Removing Privilege from CtO Role", Tracing.ServerCalls);
                OrganizationService.Execute(generalPrivilege);
                Tools.TracelogWrite("Role was removed", Tracing.ServerCalls);
            }

            Tools.TracelogWrite("RemovePrivileges ended", Tracing.FunctionCalls);
        }
    }
}
