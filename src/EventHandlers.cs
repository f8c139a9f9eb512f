/*
 * Supplies the event data for one sent ExecuteMultiple batch, plus equality comparers for SDK
 * relationship metadata, entity references, change records, relationship records and access
 * entities. Each comparer derives from EqualityComparer<T>, so it can be passed wherever an
 * IEqualityComparer is accepted. All comparers keep no state except
 * ChangeInformationDateTimeComparer, which reads the shared Tools entity mapping on every call so
 * that ids on both sides of that mapping compare as the same item.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.Linq;

namespace CrmToOnlineExecutable
{
    
    /// <summary>
    /// Holds the outcome of one ExecuteMultipleRequest: the batch size, the fault flag and each
    /// returned response paired with the request it answers.
    /// </summary>
    public class SendBatchEventArgs : EventArgs
    {
        public int SentBatchSize;
        public List<ResponseTupel> Responses;

        public bool HasFault;

        public SendBatchEventArgs(ExecuteMultipleRequest request, ExecuteMultipleResponse response)
        {
            HasFault = response.IsFaulted;
            SentBatchSize = request.Requests.Count;
            // IndexOf gives each request's position, so a response with RequestIndex 2 pairs with
            // the third request; requests with no returned response get no entry, so Responses can
            // be shorter than SentBatchSize.
            Responses = response.Responses.Join(request.Requests, res => res.RequestIndex, req => request.Requests.IndexOf(req), (res, req) => new ResponseTupel(req,res)).ToList();
        }
    }

    /// <summary>
    /// Two many-to-many relationships are equal when both relationship type and schema name match.
    /// </summary>
    public class RelationshipComparer : EqualityComparer<ManyToManyRelationshipMetadata>
    {
        public override bool Equals(ManyToManyRelationshipMetadata x, ManyToManyRelationshipMetadata y)
        {
            return x.RelationshipType == y.RelationshipType &&
                   x.SchemaName == y.SchemaName;
        }

        public override int GetHashCode(ManyToManyRelationshipMetadata obj)
        {
            // A null obj yields 0, because each lifted addition becomes null and ?? turns it into
            // 0.
            return (((1483 + obj?.RelationshipType.GetHashCode()) ?? 0) * 229 + obj?.SchemaName.GetHashCode() ?? 0) *
                   229;
        }
    }

    public class OneToManyRelationshipComparer : EqualityComparer<OneToManyRelationshipMetadata>
    {
        public override bool Equals(OneToManyRelationshipMetadata x, OneToManyRelationshipMetadata y)
        {
            // Schema name alone decides equality.
            return x.SchemaName == y.SchemaName;
        }

        public override int GetHashCode(OneToManyRelationshipMetadata obj)
        {
            // ?? binds last, so the whole sum becomes 0 when obj or its SchemaName is null.
            return 1483 + obj?.SchemaName?.GetHashCode() ?? 0;
        }
    }

    public class ReferenceComparer : EqualityComparer<EntityReference>
    {
        public override bool Equals(EntityReference x, EntityReference y)
        {
            return x.Id == y.Id &&
                   x.LogicalName == y.LogicalName;
        }

        public override int GetHashCode(EntityReference obj)
        {
            // The hash uses only Id, which equal references always share; a null obj yields 0.
            return (((2417 + obj?.Id.GetHashCode()) ?? 0) * 71 + obj?.Id.GetHashCode() ?? 0) * 71;
        }
    }

    public class ChangeInformationComparer : EqualityComparer<ChangeInformation>
    {
        public override bool Equals(ChangeInformation x, ChangeInformation y)
        {
            // Matches on item id and logical name only; ModifiedOn and Status are ignored here,
            // unlike in ChangeInformationDateTimeComparer.
            return x.ItemReference.Id == y.ItemReference.Id &&
                   x.ItemReference.LogicalName == y.ItemReference.LogicalName;
        }

        public override int GetHashCode(ChangeInformation obj)
        {
            return ((653 + (obj?.ItemReference.Id.GetHashCode() ?? 0)) * 41 + obj?.ItemReference.LogicalName.GetHashCode() ?? 0) * 41;
        }
    }

    /// <summary>
    /// Treats change records as equal when they name the same item, after ids are translated
    /// through Tools.EntityMapping, and carry the same ModifiedOn and Status.
    /// </summary>
    public class ChangeInformationDateTimeComparer : EqualityComparer<ChangeInformation>
    {
        /// <summary>
        /// The mapping is read on each call, not copied, so changing it while a hashed collection
        /// built with this comparer holds items can leave them in the wrong bucket.
        /// </summary>
        private readonly Tools _tools;

        public ChangeInformationDateTimeComparer(Tools tools)
        {
            _tools = tools;
        }

        public override bool Equals(ChangeInformation x, ChangeInformation y)
        {
            if (x.ItemReference.LogicalName != y.ItemReference.LogicalName)
            {
                return false;
            }
            var xId = x.ItemReference.Id;
            var yId = y.ItemReference.Id;
            // Each id is looked up once: if x has id A mapped to B and y has B unmapped, both
            // become B and match, but a chain A to B to C is not followed.
            if (_tools.EntityMapping.ContainsKey(xId))
            {
                xId = _tools.EntityMapping[xId].Id;
            }

            if (_tools.EntityMapping.ContainsKey(yId))
            {
                yId = _tools.EntityMapping[yId].Id;
            }
            if (xId != yId)
            {
                return false;
            }

            // Two null ModifiedOn values count as equal; a value on only one side fails at the
            // next check.
            if (x.ModifiedOn != null && y.ModifiedOn != null &&
                x.ModifiedOn != y.ModifiedOn)
            {
                return false;
            }

            if ((x.ModifiedOn != null) ^ (y.ModifiedOn != null))
            {
                return false;
            }

            // Status compares by its Value; two nulls pass, and a null on one side fails at the
            // next check.
            if (x.Status != null && y.Status != null && x.Status.Value != y.Status.Value)
            {
                return false;
            }

            if ((x.Status == null) ^ (y.Status == null))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode(ChangeInformation obj)
        {
            if (obj == null)
            {
                return 1846178422;
            }
            Guid? id = obj.ItemReference.Id;
            if (_tools.EntityMapping.ContainsKey(id.Value))
            {
                id = _tools.EntityMapping[id.Value].Id;
            }
            // ?? binds last, so a null Status replaces the accumulated id and name part with 569,
            // giving (569 * 41 + ModifiedOn hash) * 41.
            return ((((653 + id.Value.GetHashCode()) * 41 + obj.ItemReference.LogicalName.GetHashCode()) * 41 + obj.Status?.GetHashCode() ?? 569) * 41 + obj.ModifiedOn.GetHashCode()) * 41;
        }
    }

    public class RelationshipInformationComparer : EqualityComparer<RelationshipInformation>
    {
        public override bool Equals(RelationshipInformation x, RelationshipInformation y)
        {
            // A record with any null reference is never equal to anything, itself included;
            // otherwise the record type's own Equals decides.
            return x.Reference1 != null && x.Reference2 != null && y.Reference1 != null && y.Reference2 != null && x.Equals(y);
        }

        public override int GetHashCode(RelationshipInformation obj)
        {
            if (obj == null)
            {
                return 19;
            }
            // Null maps to the fixed value 19; other records use their own hash.
            return obj.GetHashCode();
        }
    }

    /// <summary>
    /// Compares access entities by access mask, object type code, principal type code, object id
    /// and principal id; two nulls are equal, one null is not.
    /// </summary>
    public class PrincipalAccessComparer : EqualityComparer<Entity>
    {
        public override bool Equals(Entity x, Entity y)
        {
            if (x == null ^ y == null)
            {
                return false;
            }

            if (x == null)
            {
                return true;
            }

            // GetAttributeValue returns the type's default for a missing attribute, so an absent
            // mask compares as 0 and an absent id as Guid.Empty.
            var xAccessMask = x.GetAttributeValue<int>("accessrightsmask");
            var yAccessMask = y.GetAttributeValue<int>("accessrightsmask");
            if (xAccessMask != yAccessMask)
            {
                return false;
            }

            var xTypecode = x.GetAttributeValue<string>("objecttypecode");
            var yTypecode = y.GetAttributeValue<string>("objecttypecode");
            if (xTypecode != yTypecode)
            {
                return false;
            }

            var xPrincipalType = x.GetAttributeValue<string>("principaltypecode");
            var yPrincipalType = y.GetAttributeValue<string>("principaltypecode");
            if (xPrincipalType != yPrincipalType)
            {
                return false;
            }

            var xId = x.GetAttributeValue<Guid>("objectid");
            var yId = y.GetAttributeValue<Guid>("objectid");
            
            if (xId != yId)
            {
                return false;
            }

            var xPrincipalId = x.GetAttributeValue<Guid>("principalid");
            var yPrincipalId = y.GetAttributeValue<Guid>("principalid");

            if (xPrincipalId != yPrincipalId)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode(Entity obj)
        {
            if (obj == null)
            {
                return -43935037;
            }
            // Mixes the same five attributes that Equals checks, starting from -157 and
            // multiplying by 23 before each one is added.
            return ((((-157 + obj.GetAttributeValue<string>("objecttypecode").GetHashCode()) * 23 + obj.GetAttributeValue<string>("principaltypecode").GetHashCode()) * 23 + obj.GetAttributeValue<Guid>("objectid").GetHashCode()) * 23 + obj.GetAttributeValue<Guid>("principalid").GetHashCode()) * 23 + obj.GetAttributeValue<int>("accessrightsmask").GetHashCode();
        }
    }
}
