/*
 * Turns CRM SDK Entity records into small change snapshots holding each record's reference,
 * modified time, status code and optionally chosen extra attributes. ChangeInformationCollection
 * builds these from entities and is searched and edited by record Guid. Lookups match on
 * ItemReference.Id, so stored items need ItemReference set.
 */
using Microsoft.Xrm.Sdk;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CrmToOnlineExecutable
{
    #region public class ChangeInformation
    public class ChangeInformation
    {
        #region fields
        public EntityReference ItemReference;

        /// <summary>
        /// DateTime.MinValue stands for no value, so setting ModifiedOn to MinValue also reads back
        /// as null.
        /// </summary>
        private DateTime _modifiedOn = DateTime.MinValue;

        public DateTime? ModifiedOn
        {
            get
            {
                return _modifiedOn.Equals(DateTime.MinValue) ? null : (DateTime?)_modifiedOn;
            }
            set
            {
                _modifiedOn = value ?? DateTime.MinValue;
            }
        }

        public OptionSetValue Status = null;
        public Dictionary<string, object> ExtendedAttributes = new Dictionary<string, object>();
        #endregion

        #region ctors
        public ChangeInformation() { }

        public ChangeInformation(Entity entity)
        {
            ItemReference = entity.ToEntityReference();
            // A missing modifiedon keeps the sentinel, and a present value must be a DateTime or
            // the cast throws.
            _modifiedOn = entity.Contains("modifiedon") ? (DateTime)entity["modifiedon"] : DateTime.MinValue;
            Status = entity.Contains("statuscode") ? (OptionSetValue)entity["statuscode"] : null;
        }

        public ChangeInformation(Entity entity, IEnumerable<string> extendedAttributes) : this(entity)
        {
            // Replaces the empty default dictionary. Only listed names that the entity actually
            // carries are kept, so a listed name the entity lacks has no key at all.
            ExtendedAttributes = entity.Attributes.Where((n) => extendedAttributes.Contains(n.Key)).ToDictionary((n) => n.Key, (n) => n.Value);
        }
        #endregion
    }
    #endregion
    #region public class ChangeInformationCollection
    public class ChangeInformationCollection : List<ChangeInformation>
    {
        public ChangeInformationCollection(IEnumerable<ChangeInformation> list) : base(list) { }
        public ChangeInformationCollection(IEnumerable<Entity> list) : base(list.Select((l) => new ChangeInformation(l))) { }
        public ChangeInformationCollection() { }

        public bool Contains(Guid id)
        {
            return this.Any((a) => a.ItemReference.Id == id);
        }

        public void Delete(Guid id)
        {
            // Matches are copied with ToList first because removing from the list while
            // enumerating it would throw.
            foreach (var item in this.Where((a) => a.ItemReference.Id == id).ToList())
            {
                this.Remove(item);
            }
        }
        /// <summary>
        /// Returns a Collection with all elements filtered with <c>EntityReference.LogicalName</c>
        /// </summary>
        /// <param name="logicalname"><c>EntityReference.LogicalName</c></param>
        public ChangeInformationCollection FromEntity(string logicalname)
        {
            // The new collection holds the same item objects, so changes to an item show in both
            // collections.
            return new ChangeInformationCollection(this.Where((a) => a.ItemReference.LogicalName == logicalname));
        }

        public void AddRange(ChangeInformationCollection collection)
        {
            // Except skips items the comparer treats as already present and also collapses
            // duplicates within the incoming collection.
            base.AddRange(collection.Except(this, new ChangeInformationComparer()));
        }
        public void AddRange(EntityCollection entity)
        {
            AddRange(new ChangeInformationCollection(entity.Entities));
        }
        public void AddRange(EntityCollection entity, IEnumerable<string> extendedAttributes)
        {
            // Unlike the other overloads, this appends every entity without the duplicate filter.
            base.AddRange(entity.Entities.Select((a) => new ChangeInformation(a, extendedAttributes)));
        }

        public ChangeInformation this[Guid id]
        {
            get
            {
                // Throws InvalidOperationException when no item has the Guid, so check Contains
                // first.
                return this.First((a) => a.ItemReference.Id == id);
            }
        }
    }
    #endregion
}
