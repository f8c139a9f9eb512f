/*
 * Wraps a CRM organization service proxy and pages queries through it. It caches entity metadata
 * and collects the records to be migrated into ChangeInformation. Most reads go through
 * ExecuteRetrieveMultiple. On an expired token it re-authenticates once; on other failures it
 * counts them, sleeps in HandleWaiting and retries, and rethrows once a configured count is
 * reached. The OrganizationService getter refreshes the token on a timer before returning the
 * proxy, but ExecuteRetrieveMultiple uses the proxy directly. RetrieveAllEntities and
 * GetEntityMetadata share one metadata array, and impersonation is state on the proxy that
 * Impersonate sets and Original clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable
{
    /// <summary>
    /// Keeps all per-connection state in unlocked instance fields: the metadata cache, the paging
    /// position of GetEntityWithStateCodes, the error count and the re-authentication flag. Every
    /// method logs through Tools, so Tools must be assigned before any member is called.
    /// </summary>
    public abstract class CrmConnection
    {


        /// <summary>
        /// Target System OrganizationService
        /// </summary>
        protected ServiceLogin ServiceLogin;

        /// <summary>
        /// Org Service of Target System
        /// </summary>
        protected OrganizationServiceProxy OrganizationProxy;



        public IOrganizationService OrganizationService
        {
            get
            {
                // && binds tighter than ||, so this reads (token present and expiring within 5
                // minutes) or (last authentication more than 30 minutes ago). Example: ValidTo
                // 10:03 UTC at 10:00 UTC renews because 10:03 < 10:05. With no token response,
                // only the 30-minute rule can trigger.
                if (OrganizationProxy.SecurityTokenResponse != null && OrganizationProxy.SecurityTokenResponse.Token.ValidTo < DateTime.UtcNow.AddMinutes(5) || DateTime.Now.AddMinutes(-30) > LastAuthTime)
                {
                    Tools.TracelogWrite($"Token expired on {OrganizationProxy.SecurityTokenResponse?.Token.ValidTo.ToString("s") ?? "n/a"} - Authenticating", Tracing.ServerCalls);
                    OrganizationProxy.Authenticate();
                    // Restarting the clock here makes the 30-minute rule count from this
                    // authentication, not from construction.
                    LastAuthTime = DateTime.Now;
                    Tools.TracelogWrite($"Authenticated - new Expiration is {OrganizationProxy.SecurityTokenResponse?.Token.ValidTo.ToString("s") ?? "n/a"}", Tracing.ServerCalls);
                }
                else
                {
                    Tools.TracelogWrite($"Token was not renewed expires on {OrganizationProxy.SecurityTokenResponse?.Token.ValidTo.ToString("s") ?? "n/a"}", Tracing.ServerCalls);
                }
                // Always returns the same proxy object; renewal happens in place on it.
                return OrganizationProxy;
            }
        }

        /// <summary>
        /// The Caller you are impersonating 
        /// </summary>
        public Guid CallerId;

        /// <summary>
        /// Starts empty rather than null, so Concat in GetEntityMetadata needs no null handling.
        /// </summary>
        protected EntityMetadata[] EntityMetadata = new EntityMetadata[0];

        /// <summary>
        /// Set only by RetrieveAllEntities. After that it keeps later calls from repeating the full
        /// retrieve, although GetEntityMetadata still appends entities it fails to find in the
        /// cache.
        /// </summary>
        private bool _allEntitiesRetrieved;

        /// <summary>
        /// All information which need to be migrated or written into the Target System Excecutable will have this data be gathered from source
        /// And then write into target 
        /// Target System Executable will have empty dataCollection
        /// </summary>
        public ChangeInformationCollection ChangeInformation = new ChangeInformationCollection();

        /// <summary>
        /// Supplies logging, the fetch builders, Configuration and ExtendedAttributes for every
        /// method below.
        /// </summary>
        public Tools Tools;

        /// <summary>
        /// LastAuth time when the user authenticates 
        /// </summary>
        protected DateTime LastAuthTime = System.DateTime.Now;

        /// <summary>
        /// Fetches metadata for every entity once, including all filters and using the published
        /// state only, then serves the cached array on later calls.
        /// </summary>
        public EntityMetadata[] RetrieveAllEntities()
        {
            Tools.TracelogWrite("RetrieveAllEntities started", Tracing.FunctionCalls);
            // The full retrieve runs once; entities that GetEntityMetadata cached before it
            // don't stand in for all entities.
            if (!_allEntitiesRetrieved)
            {
                var req = new RetrieveAllEntitiesRequest
                {
                    EntityFilters = EntityFilters.All,
                    RetrieveAsIfPublished = false
                };

                var resp = (RetrieveAllEntitiesResponse)OrganizationService.Execute(req);
                // Replaces the whole array, so entries added earlier by GetEntityMetadata are
                // dropped in favour of the full result.
                EntityMetadata = resp.EntityMetadata;
                _allEntitiesRetrieved = true;
            }

            Tools.TracelogWrite("RetrieveAllEntities ended", Tracing.FunctionCalls);
            return EntityMetadata;
        }

        /// <summary>
        /// Looks up one entity's metadata by exact logical name in the shared cache and, on a miss,
        /// retrieves it from the server and appends it. Returns null on any retrieval failure.
        /// </summary>
        public EntityMetadata GetEntityMetadata(string logicalName)
        {
            Tools.TracelogWrite("GetEntityMetadata called", Tracing.FunctionCalls);
            var cached = EntityMetadata?.FirstOrDefault(s => s.LogicalName == logicalName);
            if (cached != null)
            {
                Tools.TracelogWrite("Returning Metadata from Cache", Tracing.FunctionCalls);
                return cached;
            }

            var req = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.All,
                LogicalName = logicalName
            };

            try
            {
                Tools.TracelogWrite("Retrieving Metadata from CRM", Tracing.ServerCalls);

                var resp = (RetrieveEntityResponse)OrganizationService.Execute(req);
                // Concat builds a new array each time, so cache growth costs a copy per newly
                // fetched entity.
                EntityMetadata = EntityMetadata.Concat(new[] { resp.EntityMetadata }).ToArray();

                Tools.TracelogWrite("Metadata Call complete", Tracing.ServerCalls);
                Tools.TracelogWrite("Returning Metadata from CRM", Tracing.FunctionCalls);
                return resp.EntityMetadata;
            }
            catch (Exception ex)
            {
                Tools.TracelogWrite(
                    "Error at RetrieveTargetEntity! Requested LogicalEntityName: " + logicalName + Environment.NewLine,
                    EntryType.Information,
                    Tracing.ServerCalls);
                Tools.TracelogWrite(ex.ToString(), EntryType.Error, Tracing.ServerCalls);
                // Failures are logged and turned into null rather than thrown, so callers receive
                // null for an unknown or unreadable entity.
                return null;
            }
        }

        /// <summary>
        /// Retrieves Users from source crm
        /// </summary>
        public void RetrieveUsers()
        {
            Tools.TracelogWrite("RetrieveUser called", Tracing.FunctionCalls);
            // The query comes from Tools with the systemuser metadata, so building it can itself
            // trigger a metadata server call.
            var query = Tools.CreateFetchForWithNecessaryAttributes(GetEntityMetadata("systemuser"));
            var page = 1;
            var cookie = string.Empty;

            EntityCollection moreRecords;

            do
            {
                Tools.TracelogWrite($"Getting Page {page} of Users", Tracing.Data);

                // Pages of 5000 rows; the paging cookie from each response is passed into the next
                // request.
                var pageInfo = new PagingInfo
                {
                    Count = 5000,
                    PageNumber = page,
                    PagingCookie = cookie
                };

                query.PageInfo = pageInfo;

                Tools.TracelogWrite("Retrieving Users", Tracing.ServerCalls);
                moreRecords = ExecuteRetrieveMultiple(query);
                Tools.TracelogWrite("RetrieveMultiple of Users complete", Tracing.ServerCalls);

                page++;
                cookie = moreRecords.PagingCookie;
                // Each page is added to ChangeInformation as it arrives rather than collected
                // first.
                ChangeInformation.AddRange(moreRecords);
            } while (moreRecords.MoreRecords);

            Tools.TracelogWrite("RetrieveUsers complete", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Reads every record of the entity, keeping only state, status and modified date, and
        /// reports progress through the tracker after each page. The tracker's TotalOnData is only
        /// read here, never set.
        /// </summary>
        public EntityCollection GetEntityWithStateCodesTarget(string entityname, WriteLog logInformation, ProgressTracker tracker)
        {
            Tools.TracelogWrite($"Retrieve status from {entityname} type", Tracing.FunctionCalls);
            tracker.DataDescription = $"Retrieve all records with status from Target: {tracker.CurrentOnData} / {tracker.TotalOnData}";

            ColumnSet columnset = new ColumnSet("statecode", "statuscode", "modifiedon");
            var pageNum = 1;
            var pageCookie = string.Empty;

            List<Entity> recordCollection = new List<Entity>();

            EntityCollection returnCollection;

            do
            {
                // CurrentOnData is the count gathered before this page, so the first description
                // shows 0.
                tracker.CurrentOnData = recordCollection.Count;
                tracker.DataDescription = $"Retrieve all records with status from Target: {tracker.CurrentOnData} / {tracker.TotalOnData}";
                var query = new QueryExpression(entityname)
                {
                    ColumnSet = columnset,
                    PageInfo = new PagingInfo
                    {
                        Count = 5000,
                        PageNumber = pageNum,
                        PagingCookie = pageCookie
                    }
                };
                returnCollection = ExecuteRetrieveMultiple(query);

                recordCollection.AddRange(returnCollection.Entities);
                pageNum += 1;

                pageCookie = query.PageInfo.PagingCookie;

            } while (returnCollection.MoreRecords);
            // Final update so the tracker shows the full count after the last page.
            tracker.CurrentOnData = recordCollection.Count;
            tracker.DataDescription = $"Completed: Retrieve all records with status from Target: {tracker.CurrentOnData} / {tracker.TotalOnData}";
            return new EntityCollection(recordCollection);
        }

        /// <summary>
        /// Returns one page of 1000 records per call and remembers its position in _pageNumber and
        /// _pageCookie between calls. Callers loop until the returned collection has MoreRecords
        /// false. The position is not tied to entityname, so one entity's pages must be finished
        /// before another entity is started.
        /// </summary>
        public EntityCollection GetEntityWithStateCodes(string entityname)
        {
            Tools.TracelogWrite($"GetEntityWithStateCodes from {entityname} type", Tracing.FunctionCalls);
            int pageNum = 1;

            if (_pageNumber != 1) {
                pageNum = _pageNumber;
            }

            var pageCookie = string.Empty;

            if(_pageCookie != string.Empty) {
                pageCookie = _pageCookie;
            }

            ColumnSet columnset = new ColumnSet("statecode", "statuscode", "modifiedon");

            QueryExpression query = new QueryExpression
            {
                EntityName = entityname,
                ColumnSet = columnset,
                PageInfo = new PagingInfo()
                {
                    Count = 1000,
                    PageNumber = pageNum,
                    PagingCookie = pageCookie                    
                }
            };
            EntityCollection returnCollection = ExecuteRetrieveMultiple(query);

            // Example: the first call reads page 1 and, if more rows exist, leaves _pageNumber at
            // 2 for the next call. The call that returns the last page resets both fields so the
            // next entity starts at page 1.
            if(returnCollection.MoreRecords == true) {               
                _pageNumber += 1;
                _pageCookie = query.PageInfo.PagingCookie;
                return returnCollection;
            }
            else {
                _pageNumber = 1;
                _pageCookie = String.Empty;
                return returnCollection;
            }
        }

        public EntityCollection GetPrincipalObjectAccess()
        {
            // Builds the query from the required attributes of principalobjectaccess, fetching
            // that metadata first if it isn't cached.
            var query = Tools.CreateFetchForRequiredAttributes(GetEntityMetadata("principalobjectaccess"));

            EntityCollection records;
            EntityCollection results = new EntityCollection();

            var pageNumber = 1;
            var cookie = string.Empty;

            do
            {
                var pageInfo = new PagingInfo()
                {
                    PageNumber = pageNumber++,
                    PagingCookie = cookie,
                    Count = 5000
                };
                query.PageInfo = pageInfo;

                // Calls RetrieveMultiple directly on OrganizationService, so this loop gets the
                // getter's timed token refresh but not the retry-and-wait handling of
                // ExecuteRetrieveMultiple.
                records = OrganizationService.RetrieveMultiple(query);

                results.Entities.AddRange(records.Entities);
                cookie = records.PagingCookie;

            } while (records.MoreRecords);

            return results;
        }

        /// <summary>
        /// Gets a RelationshipInformation ICollection from an M:N relationship
        /// </summary>
        /// <param name="metadata">Instance of the CrmSchema</param>
        /// <returns>RelationshipInformation containing the records of the given relationship</returns>
        public RelationshipInformationCollection GetRelationshipEntries(ManyToManyRelationshipMetadata metadata)
        {
            Tools.TracelogWrite("GetRelationshipEntries called", Tracing.FunctionCalls);
            Tools.TracelogWrite($"Getting Entries from Intersect Entity {metadata.IntersectEntityName}", Tracing.Data);
            // The flag passed to the fetch builder says whether the team entity has a teamtype
            // attribute. It needs team metadata, which may trigger a server call.
            var query = Tools.CreateFetchForRelationship(metadata, GetEntityMetadata("team").Attributes.Any(a => a.LogicalName == "teamtype"));

            var page = 1;
            var cookie = string.Empty;

            // The collection carries the relationship metadata, and each page of intersect rows is
            // added to it in turn.
            var returnCollection = new RelationshipInformationCollection(metadata);
            EntityCollection moreRecords;

            do
            {
                query.PageInfo = new PagingInfo()
                {
                    Count = 5000,
                    PageNumber = page++,
                    PagingCookie = cookie
                };
                Tools.TracelogWrite($"Getting records of entity {metadata.IntersectEntityName} for retrieve of Relationship",
                    Tracing.ServerCalls);
                moreRecords = ExecuteRetrieveMultiple(query);
                cookie = moreRecords.PagingCookie;
                returnCollection.AddRange(moreRecords);
            } while (moreRecords.MoreRecords);

            return returnCollection;
        }

        /// <summary>
        /// Returns user-to-record links that exist through team membership, each tagged
        /// "teamaccess" and carrying the team template. When the team entity has no teamtype
        /// attribute, it returns an empty collection without querying.
        /// </summary>
        public RelationshipInformationCollection GetAccessTeamConnections()
        {
            Tools.TracelogWrite("GetAccessTeamConnections called", Tracing.FunctionCalls);
            if (!GetEntityMetadata("team").Attributes.Any(a => a.LogicalName == "teamtype"))
            {
                return new RelationshipInformationCollection(null);
            }

            // Inner-joins teammembership to team, keeping only teams with a regarding record and
            // teamtype equal to 1. Only the member's systemuserid and the team's template and
            // regarding record are read.
            var query = new QueryExpression("teammembership")
            {
                ColumnSet = new ColumnSet("systemuserid"),
                LinkEntities =
                {
                    new LinkEntity("teammembership", "team", "teamid", "teamid", JoinOperator.Inner)
                    {
                        // The alias makes the joined columns come back as AliasedValue entries
                        // keyed "t.regardingobjectid" and "t.teamtemplateid", which the mapping
                        // below unwraps.
                        EntityAlias = "t",
                        Columns = new ColumnSet("teamtemplateid", "regardingobjectid"),
                        LinkCriteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("regardingobjectid", ConditionOperator.NotNull),
                                new ConditionExpression("teamtype", ConditionOperator.Equal, 1)
                            }
                        }
                    }
                }
            };

            var returnCollection = new RelationshipInformationCollection(null);

            var page = 1;
            var cookie = string.Empty;

            EntityCollection moreRecords;
            do
            {
                query.PageInfo = new PagingInfo
                {
                    Count = 5000,
                    PageNumber = page++,
                    PagingCookie = cookie
                };
                Tools.TracelogWrite("Getting connections through teams from CRM", Tracing.ServerCalls);
                moreRecords = OrganizationService.RetrieveMultiple(query);

                // Each row becomes a link from the member user to the team's regarding record,
                // with the team template stored under ExtendedAttributes["teamtemplateid"].
                returnCollection.AddRange(moreRecords.Entities.Select(e => new RelationshipInformation(
                                                    new EntityReference("systemuser", (Guid)e["systemuserid"]),
                                                    (EntityReference)((AliasedValue)e["t.regardingobjectid"]).Value, "teamaccess")
                {
                    ExtendedAttributes = new Dictionary<string, object>{
                                        {"teamtemplateid", (EntityReference)((AliasedValue)e["t.teamtemplateid"]).Value }
                                    }
                }));

                cookie = moreRecords.PagingCookie;
            } while (moreRecords.MoreRecords);

            Tools.TracelogWrite($"{returnCollection.Count} realtions retrieved", Tracing.Data);
            Tools.TracelogWrite("GetAccessTeamConnections ended", Tracing.FunctionCalls);
            return returnCollection;
        }

        /// <summary>
        /// Finds the business unit with no parent. Returns the first match, or null if none matches
        /// or the query fails.
        /// </summary>
        public Entity GetRootBusinessUnit()
        {
            var query = new QueryExpression("businessunit");
            query.Criteria.AddCondition(new ConditionExpression("parentbusinessunitid", ConditionOperator.Null));
            EntityCollection retrieved;
            try
            {
                retrieved = ExecuteRetrieveMultiple(query);
            }
            catch (Exception ex)
            {
                Tools.TracelogWrite("Error at GetRootBusinessUnit!" + Environment.NewLine,
                    EntryType.Information, Tracing.ServerCalls);
                Tools.TracelogWrite(ex.ToString(), EntryType.Error, Tracing.ServerCalls);
                return null;
            }
            // FirstOrDefault returns null when no business unit matches, just as the error path
            // does.
            return retrieved.Entities.FirstOrDefault();


        }

        /// <summary>
        /// Looks for a user, then a team, whose queueid equals the given queue, and returns a
        /// reference to the first match found. Returns null when neither has it, so a non-null
        /// result means the queue is that owner's own queue.
        /// </summary>
        public EntityReference IsDefaultQueue(EntityReference queue)
        {
            Tools.TracelogWrite("IsDefaultQueue started", Tracing.FunctionCalls);
            var query = new QueryExpression
            {
                ColumnSet = new ColumnSet("queueid"),
                Criteria = new FilterExpression
                {
                    Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = "queueid",
                                        Operator = ConditionOperator.Equal,
                                        Values = {queue.Id}
                                    }
                                }
                }
            };

            // The same query object is reused with only EntityName swapped. Users are checked
            // first, so a user match is returned even if a team also points at the queue.
            foreach (var entityName in new[] { "systemuser", "team" })
            {
                Tools.TracelogWrite($"Checking {entityName} for queue and if it is default", Tracing.Data);
                query.EntityName = entityName;

                Tools.TracelogWrite($"Getting {entityName} entity in check for appended queue", Tracing.ServerCalls);
                var entityCollection = ExecuteRetrieveMultiple(query);
                Tools.TracelogWrite("Entities with this que as query recieved", Tracing.ServerCalls);
                var entity = entityCollection.Entities.FirstOrDefault();
                // The Contains check skips a row that came back without a queueid value.
                if (entity != null && entity.Contains("queueid"))
                {
                    Tools.TracelogWrite("Queue is default queue returning associated data set", Tracing.Data);
                    Tools.TracelogWrite("IsDefaultQueue ended", Tracing.ServerCalls);
                    return entity.ToEntityReference();
                }
                Tools.TracelogWrite($"{entityName} entity does not conatin a data set with this queue as default queue", Tracing.Data);
            }
            Tools.TracelogWrite("No data set with this default queue was found", Tracing.Data);
            Tools.TracelogWrite("IsDefaultQueue ended", Tracing.FunctionCalls);
            return null;
        }

        /// <summary>
        /// Reads the queue lookup value from the given record. Example: an entity with a lookup
        /// whose Targets are exactly ["queue"] qualifies; a lookup targeting ["queue","team"] does
        /// not.
        /// </summary>
        public EntityReference GetQueueId(EntityReference overheadData)
        {
            Tools.TracelogWrite("GetQueueId started", Tracing.FunctionCalls);
            Tools.TracelogWrite("Getting queue attribute from this containing entity", Tracing.Data);
            // Picks the first lookup whose only target is queue. If none exists there is no queue
            // to read, and null is returned.
            var queryAttribute = GetEntityMetadata(overheadData.LogicalName).Attributes.FirstOrDefault(a => a is LookupAttributeMetadata && ((LookupAttributeMetadata)a).Targets.Contains("queue") && ((LookupAttributeMetadata)a).Targets.Length == 1)?.LogicalName;
            Tools.TracelogWrite($"Attributeame {queryAttribute} was found", Tracing.Data);
            if (queryAttribute == null)
            {
                return null;
            }

            Tools.TracelogWrite("Getting QueueReference from overarching Record", Tracing.ServerCalls);
            // Retrieves only that one column, so the server returns the lookup value or omits it
            // when it is empty.
            var queueEntity = OrganizationService.Retrieve(overheadData.LogicalName, overheadData.Id, new ColumnSet(queryAttribute));
            Tools.TracelogWrite("Entity with queue was retrieved", Tracing.Data);
            if (queueEntity.Contains(queryAttribute))
            {
                Tools.TracelogWrite("Entity contains queue", Tracing.Data);
                Tools.TracelogWrite("GetQueueId ended", Tracing.ServerCalls);
                // An empty lookup is absent from the entity, so the null return below covers
                // records whose queue is not set.
                return (EntityReference)queueEntity[queryAttribute];
            }

            Tools.TracelogWrite("GetQueueId ended", Tracing.FunctionCalls);
            return null;
        }

        /// <summary>
        /// Collects the records of an entity that are visible to mapped users. It impersonates each
        /// relevant system user in turn, merges their results without duplicate Ids, adds them to
        /// ChangeInformation and then clears impersonation.
        /// </summary>
        public EntityCollection GetUserLevelEntity(string entityname)
        {
            Tools.TracelogWrite($"GetUserQueryTarget with: {entityname}", EntryType.Information, Tracing.FunctionCalls);
            Tools.TracelogWrite("Getting all Systemuser for checking queryOwner", Tracing.ServerCalls);
            var query = Tools.CreateFetchForRequiredAttributes(GetEntityMetadata("systemuser"));
            // This is a single ExecuteRetrieveMultiple call with no paging loop, so only the users
            // in that one response are checked.
            var systemUsers = ExecuteRetrieveMultiple(query);

            var returnCollection = new EntityCollection();

            var queryReq = Tools.CreateFetchForRequiredAttributes(GetEntityMetadata(entityname));
            // Both sides of UserMapping plus CallerId make up the set of users to impersonate; any
            // other user is skipped.
            var usermappingKeys = Tools.Configuration.UserMapping.Select(k => k.Key).Concat(Tools.Configuration.UserMapping.Select(k => k.Value)).Concat(new[] { CallerId }).ToList();
            foreach (var systemUser in systemUsers.Entities)
            {
                if (!usermappingKeys.Contains(systemUser.Id))
                {
                    Tools.TracelogWrite($"Systemuser {systemUser.Id} is not caller or in entitymapping, will be skipped", Tracing.Data);
                    continue;
                }
                Tools.TracelogWrite($"Getting Fetch for Necessary Attributes", Tracing.ServerCalls);

                // Impersonation stays set on the proxy until Original runs at the end, so every
                // query in this loop runs as the current user.
                Impersonate(systemUser.Id);

                Tools.TracelogWrite("Retrieve Multiple in TargetCrm", Tracing.ServerCalls);
                EntityCollection records;
                try
                {
                    records = OrganizationService.RetrieveMultiple(queryReq);
                }
                catch (Exception ex)
                {
                    // A failure for one user is logged and that user is skipped, so the rest still
                    // contribute records.
                    Tools.TracelogWrite($"{entityname}s for systemuser {systemUser.Id} could not be retrieved: {ex}", EntryType.Error, Tracing.ServerCalls);
                    continue;
                }
                // Keeps only records whose Id is not already collected, so a record visible to
                // several users is added once. Each check scans the whole collection.
                returnCollection.Entities.AddRange(records.Entities.Where(e => returnCollection.Entities.All(re => re.Id != e.Id)));
            }

            // Entities with configured extended attributes pass that configuration to
            // ChangeInformation along with the records.
            if (Tools.ExtendedAttributes.ContainsKey(entityname))
            {
                ChangeInformation.AddRange(returnCollection, Tools.ExtendedAttributes[entityname]);
            }
            else
            {
                ChangeInformation.AddRange(returnCollection);
            }
            Tools.TracelogWrite("GetuserQueryTarget ended", Tracing.FunctionCalls);
            // Clears impersonation so later calls run as the authenticated user again.
            Original();
            return returnCollection;
        }

        /// <summary>
        /// Sets the caller on the shared proxy, so every later request on this connection runs as
        /// that user until Original is called. The public CallerId field is not changed.
        /// </summary>
        public void Impersonate(Guid callerId)
        {
            Tools.TracelogWrite("Impersonate started", Tracing.FunctionCalls);
            OrganizationProxy.CallerId = callerId;
            Tools.TracelogWrite($"Impersonation began for Systemuser: {CallerId}", Tracing.ServerCalls);
            Tools.TracelogWrite("Impersonate ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Guid.Empty on the proxy means requests run as the authenticated user.
        /// </summary>
        public void Original()
        {
            Tools.TracelogWrite("Original started", Tracing.FunctionCalls);
            OrganizationProxy.CallerId = Guid.Empty;
            Tools.TracelogWrite("CallerId was reverted to original caller", Tracing.ServerCalls);
            Tools.TracelogWrite("Original ended", Tracing.FunctionCalls);
        }



        /// <summary>
        /// Paging position that GetEntityWithStateCodes keeps between calls; page 1 and an empty
        /// cookie mean no pages have been read yet.
        /// </summary>
        private int _pageNumber = 1;
        private string _pageCookie = string.Empty;

        /// <summary>
        ///  Here in Execute Retrieve Multiple we are checking for Expiration and if Expired refreshing token
        /// </summary>
        /// <param name="queryExpression"></param>
        /// <returns></returns>
        public EntityCollection ExecuteRetrieveMultiple(QueryBase queryExpression)
        {
            EntityCollection entityCollection;
            try
            {
                // Uses the proxy directly, bypassing the OrganizationService getter's timed
                // refresh, so only an actual failure triggers re-authentication here.
                entityCollection = OrganizationProxy.RetrieveMultiple(queryExpression);
            }
            catch (Exception ex)
            {
                // A failure with an expired or expiry-less token re-authenticates and retries
                // without counting, once per run of failures; a token that stays expired after
                // Authenticate then goes through the counted wait and the rethrow.
                if (!_reauthenticated && OrganizationProxy.SecurityTokenResponse != null && (OrganizationProxy.SecurityTokenResponse.Response.Lifetime.Expires == null || OrganizationProxy.SecurityTokenResponse.Response.Lifetime.Expires <= DateTime.UtcNow))
                {
                    Tools.TracelogWrite("Token expired - Authenticating (execute multiple)", Tracing.ServerCalls);
                    OrganizationProxy.Authenticate();
                    _reauthenticated = true;
                    Tools.TracelogWrite("Authenticated (execute multiple)", Tracing.ServerCalls);
                }
                else
                {
                    // Counts failures across the recursive retries. The count is reset only by a
                    // success or by HandleWaiting when it gives up.
                    _errorCount++;

                    if (!HandleWaiting(ex))
                    {
                        _reauthenticated = false;
                        // The rethrow leaves the catch block, so it passes out through the
                        // enclosing recursive calls without being caught again and reaches the
                        // original caller.
                        throw;
                    }
                }
                // Retries by recursion. Each retry adds a stack frame, and the depth is bounded by
                // the limit in HandleWaiting plus one re-authentication.
                entityCollection = ExecuteRetrieveMultiple(queryExpression);
            }

            // A success clears both the failure count and the re-authentication flag, so the next
            // failure starts a fresh run.
            _errorCount = 0;
            _reauthenticated = false;
            return entityCollection;
        }

        /// <summary>
        /// Number of failed attempts in the current run of failures, compared against the limit in
        /// HandleWaiting.
        /// </summary>
        private int _errorCount;
        /// <summary>
        /// Ensures only one re-authentication-and-retry per run of failures before failures start
        /// being counted.
        /// </summary>
        private bool _reauthenticated;

        /// <summary>
        /// Wait x minuets if Retrive multiple failed 3 times within y hours
        /// x = brakeTime
        /// y = exceptionBreak
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public bool HandleWaiting(Exception ex)
        {
            // BreakTime is in minutes; a value of 5 gives 300000 ms.
            var milliseconds = TimeSpan.FromMinutes(Tools.Configuration.BreakTime).TotalMilliseconds;
            // The limit is ExceptionBreak times 3 counted failures; no clock is involved. Example:
            // ExceptionBreak 1 gives 3, so failures 1 and 2 sleep and retry and the third returns
            // false. With ExceptionBreak 0, the first counted failure returns false without
            // sleeping.
            var exceptioncycle = Tools.Configuration.ExceptionBreak * 3;
            if (_errorCount >= exceptioncycle)
            {
                Tools.TracelogWrite($@"The same QueryExpression failed {_errorCount} times within {
                        Tools.Configuration.ExceptionBreak}h.", EntryType.Error, Tracing.ServerCalls);
                // Resetting here lets the next query after the rethrow start counting from zero.
                _errorCount = 0;
                return false;
            }
            Tools.TracelogWrite("Error while executing the QueryExpression.", EntryType.Error, Tracing.ServerCalls);
            // Logs the message, stack trace and type of the exception and of each inner exception
            // in turn.
            while (ex != null)
            {
                Tools.TracelogWrite("Error message: " + ex.Message, EntryType.Error, Tracing.ServerCalls);
                Tools.TracelogWrite($"Stacktrace: {ex.StackTrace}", EntryType.Error, Tracing.ServerCalls);
                Tools.TracelogWrite($"Type: {ex.GetType()}", EntryType.Error, Tracing.ServerCalls);
                ex = ex.InnerException;
            }

            Tools.TracelogWrite("Error count: " + _errorCount, EntryType.Error, Tracing.ServerCalls);
            Tools.TracelogWrite(
                $"Application will sleep for {Tools.Configuration.BreakTime} min and then execute the QueryExpression again.",
                EntryType.Error, Tracing.ServerCalls);
            // Blocks the calling thread for the whole break; the caller retries only after this
            // returns true.
            System.Threading.Thread.Sleep((int)milliseconds);
            return true;
        }
    }
}
