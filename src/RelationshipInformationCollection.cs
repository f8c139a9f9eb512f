/*
 * A list of links for one many-to-many relationship. It keeps that relationship's metadata so that
 * raw intersect rows can be converted into links. Converting a row throws if the row does not
 * belong to the relationship.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnlineExecutable
{
    public class RelationshipInformationCollection : List<RelationshipInformation>
    {
        private readonly ManyToManyRelationshipMetadata _metadata;

        public string RelationshipName => _metadata.SchemaName;

        public RelationshipInformationCollection(ManyToManyRelationshipMetadata metadata) : base()
        {
            _metadata = metadata;
        }

        public RelationshipInformationCollection(IEnumerable<RelationshipInformation> infoCollection,
            ManyToManyRelationshipMetadata metadata)
        {
            _metadata = metadata;
            // Uses List.AddRange, so links passed in here are not checked for duplicates.
            AddRange(infoCollection);
        }

        /// <summary>
        /// Constructor for a RelationShipCollection works on EntityCollection of the RelationshipEntity
        /// </summary>
        public RelationshipInformationCollection(EntityCollection entities, ManyToManyRelationshipMetadata metadata)
            : this(metadata)
        {
            // Resolves to the EntityCollection overload below, so duplicates are removed.
            AddRange(entities);
        }

        public void AddRange(EntityCollection entities)
        {
            // Except drops links that the comparer matches against ones already in the list.
            // Except also yields each distinct element only once, so repeats within the batch are
            // dropped too.
            AddRange(entities.Entities.Select(a => new RelationshipInformation(a, _metadata))
                .Except(this, new RelationshipInformationComparer()));
        }

        public void Add(Entity entity)
        {
            // Adds without checking for duplicates, unlike AddRange.
            Add(new RelationshipInformation(entity, _metadata));
        }
    }
}
