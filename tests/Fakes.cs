using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IdentityModel.Protocols.WSTrust;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable.Tests
{
    /// <summary>
    /// In-memory organization service for the code that casts its service to
    /// OrganizationServiceProxy. It answers metadata from the entities it is given, queries through
    /// Query and other requests through Respond, and records every call.
    /// </summary>
    public class FakeProxy : OrganizationServiceProxy
    {
        public Dictionary<string, EntityMetadata> Metadata;
        public Func<QueryBase, EntityCollection> Query;
        public Func<OrganizationRequest, OrganizationResponse> Respond;
        public List<object> Calls;

        private FakeProxy() : base((Uri)null, null, null, null) { }

        /// <summary>
        /// Made without running the base constructor, which would download the service's metadata.
        /// </summary>
        public static FakeProxy Create(params EntityMetadata[] metadata)
        {
            var proxy = (FakeProxy)FormatterServices.GetUninitializedObject(typeof(FakeProxy));
            proxy.Metadata = metadata.ToDictionary(m => m.LogicalName);
            proxy.Query = q => new EntityCollection();
            proxy.Respond = r => new ExecuteMultipleResponse { Results = { ["Responses"] = new ExecuteMultipleResponseItemCollection(), ["IsFaulted"] = false } };
            proxy.Calls = new List<object>();
            return proxy;
        }

        public int Authentications;

        /// <summary>
        /// Gives the proxy a token whose lifetime has ended.
        /// </summary>
        public void ExpireToken() =>
            SecurityTokenResponse = new SecurityTokenResponse { Response = new RequestSecurityTokenResponse { Lifetime = new Lifetime(DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1)) } };

        /// <summary>
        /// Counts the authentications and ends a loop of them.
        /// </summary>
        protected override void AuthenticateCore()
        {
            if (++Authentications > 3) throw new InvalidOperationException("authenticated again and again");
        }

        protected override OrganizationResponse ExecuteCore(OrganizationRequest request)
        {
            Calls.Add(request);
            return request is RetrieveEntityRequest r
                ? new RetrieveEntityResponse { Results = { ["EntityMetadata"] = Metadata[r.LogicalName] } }
                : Respond(request);
        }

        protected override EntityCollection RetrieveMultipleCore(QueryBase query)
        {
            Calls.Add(query);
            return Query(query);
        }

        protected override void AssociateCore(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Calls.Add(relatedEntities);

        protected override void DisassociateCore(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Calls.Add(relatedEntities);
    }

    public static class Meta
    {
        /// <summary>
        /// Sets a property whose setter the SDK keeps internal.
        /// </summary>
        public static T Set<T>(this T target, string property, object value)
        {
            target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
            return target;
        }

        public static EntityMetadata Entity(string logicalName, params AttributeMetadata[] attributes) =>
            new EntityMetadata { LogicalName = logicalName, SchemaName = logicalName }
                .Set("Attributes", attributes)
                .Set("ManyToOneRelationships", new OneToManyRelationshipMetadata[0])
                .Set("ManyToManyRelationships", new ManyToManyRelationshipMetadata[0]);

        /// <summary>
        /// A customizable attribute that can be read, created and updated.
        /// </summary>
        public static T Attribute<T>(string entity, string name) where T : AttributeMetadata, new() =>
            new T { LogicalName = name, SchemaName = name, IsCustomizable = new BooleanManagedProperty(true) }.Set("EntityLogicalName", entity)
                .Set("IsValidForRead", true).Set("IsValidForCreate", true).Set("IsValidForUpdate", true)
                .Set("RequiredLevel", new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None));

        /// <summary>
        /// Writes configuration.xml with the given elements and builds the program's Tools from it, as a job does.
        /// </summary>
        public static Tools NewTools(string configuration = "")
        {
            Tools.CreateDirectories();
            File.WriteAllText(StartFormTests.ConfigXml, $"<Configuration>{configuration}</Configuration>");
            return new Tools(new Config(new ServiceLogin(), new ServiceLogin()));
        }
    }
}
