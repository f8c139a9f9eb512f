/*
 * Holds one link of a many-to-many relationship between two records and turns it into an SDK
 * request: a plain associate, a campaign add-item or a campaign activity add-item. A link is built
 * either from a row of the relationship's intersect entity plus its metadata, or from two
 * references and a relationship name. Equals and GetHashCode go by the two references' logical
 * names and ids, so set operations such as Except can drop repeated links.
 */
using System;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable
{
    public class RelationshipInformation
    {
        public EntityReference Reference1;
        public EntityReference Reference2;

        public Dictionary<string, object> ExtendedAttributes;

        private readonly string _relationshipName;
        private readonly bool _reflexive;

        /// <summary>
        /// Constructor of RelationshipInformation collects simple reference between two entities and the relationship name 
        /// </summary>
        public RelationshipInformation(Entity relationshipEntity, ManyToManyRelationshipMetadata metadata)
        {
            // Rejects rows of any other intersect entity, so a row from the wrong relationship
            // fails here rather than being sent later.
            if (relationshipEntity.LogicalName != metadata.IntersectEntityName)
                throw new Exception("Entity was not for this Relationship");

            if (relationshipEntity.Contains(metadata.Entity1IntersectAttribute))
            {
                // The intersect attribute may hold an EntityReference or a bare Guid. A Guid is
                // wrapped with the metadata's first entity name. Any other value type makes the
                // cast throw.
                Reference1 = relationshipEntity[metadata.Entity1IntersectAttribute] as EntityReference ??
                             new EntityReference(metadata.Entity1LogicalName,
                                 (Guid)relationshipEntity[metadata.Entity1IntersectAttribute]);
            }
            else
                throw new Exception($"Relationship Entity does not contain appropriate field {metadata.Entity1IntersectAttribute}");

            if (relationshipEntity.Contains(metadata.Entity2IntersectAttribute))
            {
                Reference2 = relationshipEntity[metadata.Entity2IntersectAttribute] as EntityReference ??
                             new EntityReference(metadata.Entity2LogicalName,
                                 (Guid)relationshipEntity[metadata.Entity2IntersectAttribute]);
            }
            else
                throw new Exception($"Relationship Entity does not contain appropriate field {metadata.Entity2IntersectAttribute}");

            _relationshipName = metadata.SchemaName;
            // A reflexive link joins two records of the same entity type; ToRequest uses this flag
            // to set a role.
            if (metadata.Entity1LogicalName == metadata.Entity2LogicalName)
                _reflexive = true;
        }

        /// <summary>
        /// The reflexive flag comes from the two references' logical names, so a null reference
        /// throws a NullReferenceException here.
        /// </summary>
        public RelationshipInformation(EntityReference item1, EntityReference item2, string name)
        {
            Reference1 = item1;
            Reference2 = item2;
            _relationshipName = name;
            if (item1.LogicalName == item2.LogicalName)
            {
                _reflexive = true;
            }
        }

        /// <summary>
        /// Order matters: a link from A to B does not equal a link from B to A. The relationship
        /// name and the reflexive flag are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            RelationshipInformation other = obj as RelationshipInformation;
            if (other == null) return false;
            return Reference1.LogicalName == other.Reference1.LogicalName &&
                   Reference2.LogicalName == other.Reference2.LogicalName &&
                   Reference1.Id == other.Reference1.Id &&
                   Reference2.Id == other.Reference2.Id;
        }

        /// <summary>
        /// Combines the same four values that Equals compares, so links that are equal also hash
        /// the same.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                int hash = 5839;
                hash = (hash + Reference1?.LogicalName.GetHashCode() ?? 0) * 179;
                hash = (hash + Reference2?.LogicalName.GetHashCode() ?? 0) * 179;
                hash = (hash + Reference1?.Id.GetHashCode() ?? 0) * 179;
                hash = (hash + Reference2?.Id.GetHashCode() ?? 0) * 179;
                return hash;
            }
        }

        /// <summary>
        /// Generates an associate Request from reference 1 and 2
        /// </summary>
        public AssociateRequest ToRequest()
        {
            AssociateRequest request = new AssociateRequest
            {
                Relationship = new Relationship(_relationshipName)
            };

            // For a self-referencing relationship the SDK cannot tell which side the Target plays,
            // so the Target is marked as the referenced side.
            if (_reflexive)
                request.Relationship.PrimaryEntityRole = EntityRole.Referenced;

            // Reference1 always becomes the Target, and Reference2 becomes the single related
            // entity.
            request.Target = Reference1;
            request.RelatedEntities = new EntityReferenceCollection { Reference2 };

            return request;
        }

        /// <summary>
        /// Finds the campaign side of the link. If neither side is a campaign but one is a campaign
        /// activity, the activity's regardingobjectid supplies the campaign id. When no case
        /// matches, or regardingobjectid is missing, the request comes back with its fields unset.
        /// Reference1 is checked first, so if both sides are campaigns, Reference1 is used as the
        /// campaign.
        /// </summary>
        public AddItemCampaignRequest ToCampaignRequest(IOrganizationService service)
        {
            AddItemCampaignRequest request = new AddItemCampaignRequest();
            if (Reference1.LogicalName == "campaign")
            {
                request.CampaignId = Reference1.Id;
                request.EntityId = Reference2.Id;
                request.EntityName = Reference2.LogicalName;
            }
            else if (Reference2.LogicalName == "campaign")
            {
                request.CampaignId = Reference2.Id;
                request.EntityId = Reference1.Id;
                request.EntityName = Reference1.LogicalName;
            }
            else if (Reference1.LogicalName == "campaignactivity")
            {
                // This is one server read for each link that is handled this way. The cast below
                // throws if regardingobjectid is not an EntityReference.
                var retrieve = service.Retrieve(Reference1.LogicalName, Reference1.Id,
                    new ColumnSet("regardingobjectid"));
                if (retrieve.Attributes.Contains("regardingobjectid"))
                {
                    request.CampaignId = ((EntityReference)retrieve.Attributes["regardingobjectid"]).Id;
                    request.EntityId = Reference2.Id;
                    request.EntityName = Reference2.LogicalName;
                }
            }
            else if (Reference2.LogicalName == "campaignactivity")
            {
                var retrieve = service.Retrieve(Reference2.LogicalName, Reference2.Id,
                    new ColumnSet("regardingobjectid"));
                if (retrieve.Attributes.Contains("regardingobjectid"))
                {
                    request.CampaignId = ((EntityReference)retrieve.Attributes["regardingobjectid"]).Id;
                    request.EntityId = Reference1.Id;
                    request.EntityName = Reference1.LogicalName;
                }
            }
            return request;
        }

        /// <summary>
        /// Puts the campaign activity side into CampaignActivityId and the other side into the
        /// item. If neither side is a campaign activity, an empty request is returned.
        /// </summary>
        public AddItemCampaignActivityRequest ToCampaignActivityRequest()
        {
            AddItemCampaignActivityRequest activityRequest = new AddItemCampaignActivityRequest();
            if (Reference1.LogicalName == "campaignactivity")
            {
                activityRequest.CampaignActivityId = Reference1.Id;
                activityRequest.ItemId = Reference2.Id;
                activityRequest.EntityName = Reference2.LogicalName;

            }
            else if (Reference2.LogicalName == "campaignactivity")
            {
                activityRequest.CampaignActivityId = Reference2.Id;
                activityRequest.ItemId = Reference1.Id;
                activityRequest.EntityName = Reference1.LogicalName;
            }
            return activityRequest;
        }
    }
}
