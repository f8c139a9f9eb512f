/*
 * Reads records from the source organization and pushes each retrieved page into the inherited
 * ChangeInformation. The two iterator methods return pages of 1000 lazily.
 * GetSourceEntityWithAttributes gathers pages of 5000 into one collection and reports progress.
 * The id-based method fetches all attributes in one call. The user-level variant repeats that
 * query while impersonating each system user, so that it also collects records only some users can
 * see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable
{
    public class SourceCrmConnection : CrmConnection
    {
        public SourceCrmConnection(IOrganizationService service, Tools tools)
        {
            // The service must be an OrganizationServiceProxy or the cast throws; the proxy's
            // CallerId is needed for impersonation later.
            OrganizationProxy = (OrganizationServiceProxy)service;
            Tools = tools;
        }

        /// <summary>
        /// This is an iterator, so nothing is queried until the caller enumerates it. Each page is
        /// added to ChangeInformation only when the caller reaches it, and stopping early leaves
        /// later pages unread. For example, 2500 records give pages of 1000, 1000 and 500, and the
        /// loop ends after the third page because MoreRecords is false.
        /// </summary>
        public IEnumerable<EntityCollection> GetEntityWithAttributes(string logicalName)
        {
            Tools.TracelogWrite("GettingEntityWithAttributes called", Tracing.FunctionCalls);
            var query = Tools.CreateFetchForRequiredAttributes(GetEntityMetadata(logicalName));
            
            Tools.TracelogWrite($"Fetch used is {query}",Tracing.ServerCalls);
            int page = 1;
            string pagingCookie = string.Empty;
            EntityCollection retrievedEntities;
            do
            {
                // Every page after the first sends the cookie returned by the previous page; the
                // first page sends an empty cookie.
                query.PageInfo = new PagingInfo() { Count = 1000, PageNumber = page, PagingCookie = pagingCookie };
                Tools.TracelogWrite("Using fetch for 1000: " + query, Tracing.ServerCalls);
                Tools.TracelogWrite("Retireving Data", Tracing.ServerCalls);
                retrievedEntities = ExecuteRetrieveMultiple(query);
                Tools.TracelogWrite($"Retrieve Multiple of {logicalName}", Tracing.ServerCalls);

                page++;
                pagingCookie = retrievedEntities.PagingCookie;
                Tools.TracelogWrite("Pushing found Data in ChangeInfo", Tracing.Data);
                ChangeInformation.AddRange(retrievedEntities);
                yield return retrievedEntities;
            } while (retrievedEntities.MoreRecords);
        }

        /// <summary>
        /// Calls Source to retrieve all Entities with only their required attributes
        /// </summary>
        public EntityCollection GetSourceEntityWithAttributes(string entityName, ProgressTracker tracker)
        {
            // The total is unknown while paging, so the progress text shows question marks until
            // the end.
            tracker.DataDescription = $"Get all records from Source: {tracker.CurrentOnData} / ???";

            Tools.TracelogWrite($"getAllEntities with: {entityName}", EntryType.Information, Tracing.FunctionCalls);
            Tools.TracelogWrite("Getting Fetch for Necessary Attributes", Tracing.ServerCalls);
            QueryExpression query = Tools.CreateFetchForRequiredAttributes(GetEntityMetadata(entityName));
            Tools.TracelogWrite("Fetch used is " + query, Tracing.ServerCalls);
            int page = 1;
            query.PageInfo = new PagingInfo() { Count = 5000, PageNumber = page };
            EntityCollection returnCollection = new EntityCollection();
            EntityCollection retrieved;
            do
            {
                // Progress is updated before each fetch, so it shows the records gathered so far:
                // 0, then 5000, then 10000.
                tracker.CurrentOnData = returnCollection.Entities.Count;
                tracker.DataDescription = $"Get all records from Source: {tracker.CurrentOnData} / ???";

                Tools.TracelogWrite("Retrieve Multiple in SourceCrm", Tracing.ServerCalls);
                retrieved = ExecuteRetrieveMultiple(query);
                page++; 
                query.PageInfo.PagingCookie = retrieved.PagingCookie;
                query.PageInfo.PageNumber = page;
                Tools.TracelogWrite("Pushing found Data in ChangeInfo", Tracing.Data);
                // If Tools has extended attributes for this entity, they are passed along with the
                // page.
                if (Tools.ExtendedAttributes.ContainsKey(entityName))
                {
                    ChangeInformation.AddRange(retrieved, Tools.ExtendedAttributes[entityName]);
                }
                else
                {
                    ChangeInformation.AddRange(retrieved);
                }
                returnCollection.Entities.AddRange(retrieved.Entities);
            } while (retrieved.MoreRecords);
            tracker.CurrentOnData = returnCollection.Entities.Count;
            tracker.DataDescription =
                $"Completed: Get all records from Source: {tracker.CurrentOnData} / {tracker.TotalOnData}";
            Tools.TracelogWrite($"Returning {returnCollection.Entities.Count} Collection", Tracing.FunctionCalls);
            return returnCollection;
        }

        /// <summary>
        /// One retrieve call with no paging loop; the result is whatever that single call returns.
        /// </summary>
        public EntityCollection GetEntityWithAllAttributes(string logicalName, IEnumerable<Guid> ids)
        {
            var idList = ids.ToList();
            Tools.TracelogWrite($"GettingEntityWithAllAttirbutes called of {logicalName}, {idList.Count()}", Tracing.FunctionCalls);
            QueryExpression query = Tools.CreateFetchForAllAttributes(GetEntityMetadata(logicalName), idList);

            Tools.TracelogWrite($"Getting AllAttributes of Entity {logicalName}", Tracing.ServerCalls);
            var retrievedEntities = ExecuteRetrieveMultiple(query);
            Tools.TracelogWrite("Rerieve was successfull", Tracing.ServerCalls);
            Tools.TracelogWrite($"Returning {retrievedEntities.Entities.Count} Records", Tracing.FunctionCalls);
            return retrievedEntities;
        }

        public EntityCollection GetUserLevelEntityWithAllAttributes(string logicalName, IEnumerable<Guid> ids, ProgressTracker tracker)
        {
            var idList = ids.ToList();
            Tools.TracelogWrite($"GetUserLevelEntityWithAllAttributes called of {logicalName}, {idList.Count()}", Tracing.FunctionCalls);
            // The user list comes from one unpaged call that asks only for required attributes.
            QueryExpression usersQuery = Tools.CreateFetchForRequiredAttributes(GetEntityMetadata("systemuser"));
            var users = ExecuteRetrieveMultiple(usersQuery);

            EntityCollection returnCollection = new EntityCollection();

            foreach (Entity systemUser in users.Entities)
            {
                string user;
                // The name is used only in the trace message. The domainname cast assumes that
                // attribute is present.
                if (systemUser.Contains("lastname"))
                {
                    user = (string)systemUser["lastname"];
                }
                else
                {
                    user = (string)systemUser["domainname"];
                }
                

                Tools.TracelogWrite($"Getting AllAttributes of Entity {logicalName} - User: " + user, Tracing.ServerCalls);
                QueryExpression query = Tools.CreateFetchForAllAttributes(GetEntityMetadata(logicalName), idList);
                // Setting CallerId makes the next call run as that user, so each result reflects
                // that user's access.
                OrganizationProxy.CallerId = systemUser.Id;
                EntityCollection collection = OrganizationProxy.RetrieveMultiple(query);
                // Keeps the first copy of each Id. For example, if user A sees r1 and r2 and user
                // B sees r2 and r3, the result holds r1, r2 and r3.
                returnCollection.Entities.AddRange(collection.Entities.Where(e => returnCollection.Entities.All(re => re.Id != e.Id)));
            }
            Original();
            Tools.TracelogWrite("Retrieve was successfull", Tracing.ServerCalls);
            Tools.TracelogWrite($"Returning {returnCollection.Entities.Count} Records", Tracing.FunctionCalls);
            return returnCollection;
        }

        public IEnumerable<EntityCollection> GetEntityAllAttributes(string logicalName)
        {
            // ColumnSet(true) requests every column. The post-increment means the first request
            // asks for page 1.
            QueryExpression query = new QueryExpression(logicalName) { ColumnSet = new ColumnSet(true) };
            int page = 1;
            string pagingCookie = string.Empty;
            EntityCollection collection;
            do
            {
                query.PageInfo = new PagingInfo() { Count = 1000, PageNumber = page++, PagingCookie = pagingCookie };
                collection = ExecuteRetrieveMultiple(query);

                ChangeInformation.AddRange(collection);

                yield return collection;
            } while (collection.MoreRecords);
        }

        /// <summary>
        /// Returns the isdefault value when the attribute is present and false when it is missing.
        /// A value that is not a bool makes the cast throw.
        /// </summary>
        public bool IsDefaultTeam(Entity team)
        {
            Tools.TracelogWrite($"IsDefaultTeam started with {team.Id}", Tracing.FunctionCalls);
            if (team.Contains("isdefault"))
            {
                var result = (bool)team.Attributes["isdefault"];
                Tools.TracelogWrite($"IsDefaultTeam ended with attribute value {result}", Tracing.FunctionCalls);
                return result;
            }
            Tools.TracelogWrite($"IsDefaultTeam ended", Tracing.FunctionCalls);
            return false;
        }
    }
}
