/*
 * Compares the schema of a source CRM organization with a target organization and builds a tree of
 * DifferenceInformation nodes: organization, then entity, then attribute and relationship groups,
 * then individual items. CompareSchema walks the source entity metadata, pairs each entity with
 * the target entity of the same SchemaName and hands the pair to CompareEntity. CompareEntity fans
 * out to the attribute, N:1 and N:N relationship comparers, which call per-item and per-type
 * comparers and attach their results as children. Structural mismatches are recorded as errors,
 * and narrower numeric ranges or precision in the target are recorded as warnings. Exclusion lists
 * and version data are read from the shared Tools instance, and progress is reported through the
 * ProgressTracker passed in by the caller.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace CrmToOnlineExecutable
{
    public partial class Plugin
    {
        public Tools Tools;
        public ReceivingCrmConnection ReceivingCrm;
        public SourceCrmConnection SourceCrm;
        public string CrmAddress;
        public string UserName;
        public string Password;
        private IOrganizationService _oldService;
        private IOrganizationService _newService;
        private ServiceLogin _oldServiceLogin;
        private ServiceLogin _newServiceLogin;
        /// <summary>
        /// Read only by CompareSchema, where it turns the finished difference tree into the
        /// continue-or-stop result.
        /// </summary>
        private readonly StoppingPoint _stoppingPoint;
        private int _continueCreate;
        private readonly bool _deleteStandardEntities;

        private readonly SetProgressDescription _changeProgressbarLabel;
        private readonly SetProgressValue _moveProgressbar;
        private readonly GetProgressValue _readCreateCounter;
        private readonly GetProgressValue _readUpdateCounter;
        /// <summary>
        /// Logging delegates supplied from outside. CompareSchema sends progress text to
        /// _logInformation and sends the rendered difference tree to _logError.
        /// </summary>
        private readonly WriteLog _logInformation;
        private readonly WriteError _logError;

        private PlugInStepCollection _plugInSteps;

        /// <summary>
        /// Public flags that other code can set on this instance. The comparison methods here never
        /// read them.
        /// </summary>
        public bool Cancel = false;
        public bool Pause = false;

        #region compare
        /// <summary>
        /// Compares every source entity and returns whether the run may go on under _stoppingPoint.
        /// Entities on excludetEntitiesList, or absent from Tools.Entities, only advance the
        /// tracker. Every other entity is compared against the target entity with the same
        /// SchemaName. The combined tree is logged as an error when it renders any text, and it is
        /// always written to a file, even when no differences were found.
        /// </summary>
        public bool CompareSchema(EntityMetadata[] sourceMetadata, EntityMetadata[] targetMetadata, ProgressTracker tracker, List<string> excludetEntitiesList)
        {
            _logInformation("Comparing Schema");
            Tools.TracelogWrite("ComparingSchema called", Tracing.FunctionCalls);
            _logInformation("Comparing Information");
            // The total counts excluded and skipped entities too, so each of the three branches
            // below must increment CurrentOnEntity exactly once.
            tracker.TotalOnEntity = sourceMetadata.Length;

            var entireSchemaDifferences = new DifferenceInformation("Organization");

            foreach (var sourceEntityMetadata in sourceMetadata)
            {
                // Entities excluded in the configuration are logged and counted like the other
                // two branches, so the counter reaches TotalOnEntity.
                if (excludetEntitiesList.Contains(sourceEntityMetadata.LogicalName))
                {
                    _logInformation("CompareSchema not compared for: " + sourceEntityMetadata.SchemaName + " because is excluted in config file");
                    Tools.TracelogWrite("CompareSchema not compared for: " + sourceEntityMetadata.SchemaName + " because is excluted in config file", Tracing.Metadata);
                    tracker.CurrentOnEntity++;
                }
                else if (!Tools.Entities.Contains(sourceEntityMetadata.LogicalName))
                {
                    tracker.CurrentOnEntity++;
                }
                else
                {
                    _logInformation("Comparing information for: " + sourceEntityMetadata.SchemaName);
                    Tools.TracelogWrite("Comparing Information for: " + sourceEntityMetadata.SchemaName, Tracing.Metadata);
                    // The counter is shown before it is incremented. With three compared entities,
                    // the first one reads "Checking X: 0 / 3" and the last one reads "2 / 3".
                    tracker.EntityDescription = string.Format("Checking {0}: {1} / {2}", sourceEntityMetadata.SchemaName, tracker.CurrentOnEntity,
                        tracker.TotalOnEntity);
                    // FirstOrDefault yields null when the target lacks the entity, and
                    // CompareEntity then records a single "not found" error for it.
                    var targetEntityMetadata = targetMetadata.FirstOrDefault(t => t.SchemaName == sourceEntityMetadata.SchemaName);
                    entireSchemaDifferences.AddChild(CompareEntity(sourceEntityMetadata, targetEntityMetadata));

                    tracker.CurrentOnEntity++;
                }
            }
            // The emptiness test relies on the rendered text of the tree, not on HasErrors or
            // HasWarnings. Whatever the tree renders goes to the error log, warnings included.
            if (!string.IsNullOrWhiteSpace(entireSchemaDifferences.ToString()))
            {
                _logError(entireSchemaDifferences.ToString());

            }
            _logInformation("Check of Metadata was successfull");

            _logInformation("Create File for Schema Differences");
            // The file is created on every run, before the stop decision, so it exists even when
            // the method returns false.
            Tools.CreateSchemaDifferencesFile(entireSchemaDifferences);
            _logInformation("File for Schema Differences has been created.");

            _logInformation("Check of Metadata completed");
            Tools.TracelogWrite("CompareSchema finished", Tracing.FunctionCalls);
            // Never always returns true. OnWarnings returns false if any error or warning exists.
            // OnErrors returns false only on errors. Any other value returns false. For example, a
            // tree holding one warning and no errors returns true under OnErrors and false under
            // OnWarnings.
            switch (_stoppingPoint)
            {
                case StoppingPoint.Never:
                    return true;
                case StoppingPoint.OnWarnings:
                    return !(entireSchemaDifferences.HasErrors() || entireSchemaDifferences.HasWarnings());
                case StoppingPoint.OnErrors:
                    return !entireSchemaDifferences.HasErrors();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds one node named after the source entity. A null target yields a single error and
        /// skips every child comparison. Otherwise the attributes, N:1 relationships, N:N
        /// relationships and, where allowed, the access team comparison are attached as children.
        /// </summary>
        public DifferenceInformation CompareEntity(EntityMetadata source, EntityMetadata target)
        {
            var entityDifferences = new DifferenceInformation(source.SchemaName);
            if (target == null)
            {
                Tools.TracelogWrite($"Entity '{source.SchemaName}' not found in Target CRM.", EntryType.Error, Tracing.Metadata);
                entityDifferences.AddError($"Entity '{source.SchemaName}' not found in Target CRM.");
                return entityDifferences;
            }
            Tools.TracelogWrite($"Comparing {source.SchemaName} with {target.SchemaName}", Tracing.Metadata);
            // When called from CompareSchema the pair was matched on equal SchemaName, so this
            // error can only arise for callers that pair entities some other way.
            if (source.SchemaName != target.SchemaName)
            {
                Tools.TracelogWrite("Schemaname of Entities is not equal", EntryType.Error, Tracing.Metadata);
                entityDifferences.AddError("Schemaname of Entities is not equal");
            }

            entityDifferences.AddChild(CompareAttributeCollection(source.Attributes, target.Attributes));
            // ManyToOneRelationships are the relationships in which this entity is the referencing
            // side. This matches CompareOneToManyRelationships, which filters on ReferencingEntity
            // and ReferencingAttribute.
            entityDifferences.AddChild(CompareOneToManyRelationships(source.ManyToOneRelationships, target.ManyToOneRelationships));
            entityDifferences.AddChild(CompareManyToManyRelationships(source.ManyToManyRelationships, target.ManyToManyRelationships));

            // The access team comparison is added only while "teamtemplate" is not among the
            // excluded entities in the configuration.
            if (!Tools.Configuration.ExcludedEntities.Contains("teamtemplate"))
            {
                entityDifferences.AddChild(CompareAccessTeam(source, target));
            }

            Tools.TracelogWrite($"Comparing of {source.SchemaName} done everything correct", Tracing.Metadata);
            return entityDifferences;
        }

        /// <summary>
        /// Checks each qualifying source attribute against the target attribute with the same
        /// SchemaName. A missing attribute or a different metadata class each add one error and
        /// skip the deeper comparison. Only matching pairs reach CompareAttributeMetadata, and its
        /// result is added as a child.
        /// </summary>
        public DifferenceInformation CompareAttributeCollection(AttributeMetadata[] source, AttributeMetadata[] target)
        {
            var attributeDifferences = new DifferenceInformation("Attributes");
            Tools.TracelogWrite("Comparing attribute metadata", Tracing.Metadata);
            // Only customizable attributes that are readable and also creatable or updatable are
            // checked. A null flag counts as false. An attribute that is readable but neither
            // creatable nor updatable is therefore never compared.
            foreach (var attributeMetadata in source.Where(a => a.IsCustomizable.Value
                && (a.IsValidForRead.GetValueOrDefault(false) && (a.IsValidForCreate.GetValueOrDefault(false) || a.IsValidForUpdate.GetValueOrDefault(false)))))
            {
                Tools.TracelogWrite($"Checking Attribute {attributeMetadata.SchemaName}", Tracing.Metadata);
                // The "*" entry lists attribute logical names excluded on every entity. The entry
                // keyed by the attribute's entity logical name adds exclusions for that entity
                // only. A match in either list skips the attribute.
                if (Tools.Configuration.ExcludedProperties != null && (Tools.Configuration.ExcludedProperties["*"].Contains(attributeMetadata.LogicalName)
                    || (Tools.Configuration.ExcludedProperties.Contains(attributeMetadata.EntityLogicalName)
                    && Tools.Configuration.ExcludedProperties[attributeMetadata.EntityLogicalName].Contains(attributeMetadata.LogicalName))))
                {
                    Tools.TracelogWrite($"Attribute {attributeMetadata.SchemaName} is on exclude-List", Tracing.Metadata);
                    continue;
                }
                // Attributes listed in VersionDifferentAttributes for their entity are skipped
                // only when the source major version is lower than the target's. With source 8 and
                // target 9 the attribute is skipped. With both at 9 it is still compared.
                if (Tools.VersionDifferentAttributes.ContainsKey(attributeMetadata.EntityLogicalName) && Tools.VersionDifferentAttributes[attributeMetadata.EntityLogicalName].Contains(attributeMetadata.LogicalName)
                    && Tools.SourceVersion.Major < Tools.TargetVersion.Major)
                {
                    Tools.TracelogWrite($"Attribute {attributeMetadata.SchemaName} was skipped due to version differences", Tracing.Metadata);
                    continue;
                }
                var targetAttribute = target.FirstOrDefault(a => a.SchemaName == attributeMetadata.SchemaName);
                if (targetAttribute == null)
                {
                    Tools.TracelogWrite($"Attribute {attributeMetadata.SchemaName} was not found in target CRM", EntryType.Error, Tracing.Metadata);
                    attributeDifferences.AddError($"Attribute {attributeMetadata.SchemaName} was not found in target CRM");
                    continue;
                }
                // This compares the runtime metadata classes, so a StringAttributeMetadata paired
                // with a MemoAttributeMetadata is an error here. Because the classes must match,
                // the casts in CompareAttributeMetadata succeed on the target whenever they
                // succeed on the source.
                if (attributeMetadata.GetType() != targetAttribute.GetType())
                {
                    Tools.TracelogWrite($"Type mismatch for Attribute {attributeMetadata.SchemaName}", Tracing.Metadata);
                    attributeDifferences.AddError($"Type mismatch for Attribute {attributeMetadata.SchemaName}");
                    continue;
                }
                attributeDifferences.AddChild(CompareAttributeMetadata(attributeMetadata, targetAttribute));
            }
            Tools.TracelogWrite("AttributeCollection compare successful", Tracing.Metadata);
            return attributeDifferences;
        }

        /// <summary>
        /// For each source relationship, either adds a "not found" error or attaches the
        /// field-by-field comparison from CompareOneToManyRelationship. A relationship is skipped
        /// when its referencing attribute is excluded globally through "*" or for its referencing
        /// entity, using the same rule as for attributes.
        /// </summary>
        public DifferenceInformation CompareOneToManyRelationships(OneToManyRelationshipMetadata[] source, OneToManyRelationshipMetadata[] target)
        {
            var relationshipDifferences = new DifferenceInformation("OneToManyRelationships");
            Tools.TracelogWrite("Comparing N:1 Relationships", Tracing.Metadata);
            foreach (var sourceRelationship in source)
            {
                Tools.TracelogWrite($"Checking for {sourceRelationship.SchemaName}", Tracing.Metadata);
                if (Tools.Configuration.ExcludedProperties != null && (Tools.Configuration.ExcludedProperties["*"].Contains(sourceRelationship.ReferencingAttribute)
                    || (Tools.Configuration.ExcludedProperties.Contains(sourceRelationship.ReferencingEntity)
                    && Tools.Configuration.ExcludedProperties[sourceRelationship.ReferencingEntity].Contains(sourceRelationship.ReferencingAttribute))))
                {
                    Tools.TracelogWrite($"Attribute {sourceRelationship.SchemaName} is on exclude-List", Tracing.Metadata);
                    continue;
                }
                var targetRelationship = target.FirstOrDefault(r => r.SchemaName == sourceRelationship.SchemaName);
                if (targetRelationship == null)
                {
                    Tools.TracelogWrite($"Relationship {sourceRelationship.SchemaName} was not found in the target CRM", EntryType.Error, Tracing.Metadata);
                    relationshipDifferences.AddError($"Relationship {sourceRelationship.SchemaName} was not found in the target CRM");
                }
                else
                {
                    relationshipDifferences.AddChild(CompareOneToManyRelationship(sourceRelationship, targetRelationship));
                }
            }
            Tools.TracelogWrite("N:1 Relationshipdata was compared", Tracing.Metadata);
            return relationshipDifferences;
        }

        /// <summary>
        /// Pairs N:N relationships by SchemaName. A relationship is skipped when its lowercased
        /// SchemaName appears in ExcludedEntities. A target missing the relationship adds one
        /// error. Matching pairs are compared by CompareManyToManyRelationship, which applies a
        /// second exclusion on the intersect entity name.
        /// </summary>
        public DifferenceInformation CompareManyToManyRelationships(ManyToManyRelationshipMetadata[] source, ManyToManyRelationshipMetadata[] target)
        {
            var relationshipDifferences = new DifferenceInformation("Many To Many relationships");
            Tools.TracelogWrite("Comparing N:N Relationships", Tracing.Metadata);
            foreach (var sourceRelationship in source)
            {
                Tools.TracelogWrite($"Checking Relationship {sourceRelationship.SchemaName}", Tracing.Metadata);              
                // The target lookup runs before the exclusion test, so excluded relationships are
                // still searched for even though the result is then discarded.
                var targetRelationship = target.FirstOrDefault(r => r.SchemaName == sourceRelationship.SchemaName);
                if (Tools.Configuration.ExcludedEntities != null && Tools.Configuration.ExcludedEntities.Contains(sourceRelationship.SchemaName.ToLower()))
                {
                    Tools.TracelogWrite($"N:N Relationships {sourceRelationship.SchemaName} is on exclude-List", Tracing.Metadata);
                    continue;
                }
                if (targetRelationship == null)
                {
                    Tools.TracelogWrite($"Relationship {sourceRelationship.SchemaName} is not in the target CRM", EntryType.Error, Tracing.Metadata);
                    relationshipDifferences.AddError($"Relationship {sourceRelationship.SchemaName} is not in the target CRM");
                    continue;
                }
                relationshipDifferences.AddChild(CompareManyToManyRelationship(sourceRelationship, targetRelationship));
            }
            Tools.TracelogWrite("Comparinson of N:N Relationships finished", Tracing.Metadata);
            return relationshipDifferences;
        }

        /// <summary>
        /// First records an error for each mismatch in the owning entity, the primary id flag and
        /// the primary name flag. Then it dispatches on the source AttributeType to a type-specific
        /// comparer and merges that result into this node. When AttributeType has no value, only
        /// the three common checks apply.
        /// </summary>
        public DifferenceInformation CompareAttributeMetadata(AttributeMetadata source, AttributeMetadata target)
        {
            var attributeDifferences = new DifferenceInformation(source.SchemaName);
            Tools.TracelogWrite($"Comparing {source.SchemaName} and {target.SchemaName}", Tracing.Metadata);
            if (source.EntityLogicalName != target.EntityLogicalName)
            {
                Tools.TracelogWrite($"Entity of Attribute {source.SchemaName} does not match for attributes: {source.EntityLogicalName} - {target.EntityLogicalName}", EntryType.Error, Tracing.Metadata);
                attributeDifferences.AddError($"Entity of Attribute {source.SchemaName} does not match for attributes: {source.EntityLogicalName} - {target.EntityLogicalName}");
            }
            if (source.IsPrimaryId != target.IsPrimaryId)
            {
                Tools.TracelogWrite("Attribute is Primary Id attribute in one system but not the other", EntryType.Error, Tracing.Metadata);
                attributeDifferences.AddError("Attribute is Primary Id attribute in one system but not the other");
            }
            if (source.IsPrimaryName != target.IsPrimaryName)
            {
                Tools.TracelogWrite("Attribute is Primary Name in one system but not the other", EntryType.Error, Tracing.Metadata);
                attributeDifferences.AddError("Attribute is Primary Name in one system but not the other");
            }
            Tools.TracelogWrite("Comparing individual attributes of attribute type", Tracing.Metadata);
            if (source.AttributeType.HasValue)
            {
                switch (source.AttributeType.GetValueOrDefault())
                {
                    // These types are only logged and given no type-specific checks. Their node
                    // can still hold errors from the three common checks above.
                    case AttributeTypeCode.Virtual:
                    case AttributeTypeCode.ManagedProperty:
                    case AttributeTypeCode.CalendarRules:
                    case AttributeTypeCode.EntityName:
                    case AttributeTypeCode.PartyList:
                    case AttributeTypeCode.Owner:
                    case AttributeTypeCode.State:
                    case AttributeTypeCode.Uniqueidentifier:
                        Tools.TracelogWrite($"Attribute {source.LogicalName} was excluded from metadata comparison for having type {source.AttributeType}", Tracing.Metadata);
                        break;
                    case AttributeTypeCode.Double:
                        // Merge returns a combined node, so the result must be assigned back.
                        // Calling it without the assignment would drop the type-specific findings.
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareDoubleAttribute((DoubleAttributeMetadata)source, (DoubleAttributeMetadata)target));
                        break;
                    case AttributeTypeCode.BigInt:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareBigIntAttribute((BigIntAttributeMetadata)source, (BigIntAttributeMetadata)target));
                        break;
                    case AttributeTypeCode.Decimal:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareDecimalAttribute((DecimalAttributeMetadata)source, (DecimalAttributeMetadata)target));
                        break;
                    case AttributeTypeCode.Integer:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareIntegerAttribute((IntegerAttributeMetadata)source, (IntegerAttributeMetadata)target));
                        break;
                    case AttributeTypeCode.Money:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareMoneyAttribute((MoneyAttributeMetadata)source, (MoneyAttributeMetadata)target));
                        break;
                    // Customer and Lookup attributes share one comparer because both are cast to
                    // LookupAttributeMetadata.
                    case AttributeTypeCode.Customer:
                    case AttributeTypeCode.Lookup:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareLookupAttribute((LookupAttributeMetadata)source, (LookupAttributeMetadata)target));
                        break;
                    // Picklist and Status both go through their common EnumAttributeMetadata base.
                    case AttributeTypeCode.Picklist:
                    case AttributeTypeCode.Status:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareOptionAttribute((EnumAttributeMetadata)source, (EnumAttributeMetadata)target));
                        break;
                    case AttributeTypeCode.Memo:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareMemoAttribute((MemoAttributeMetadata)source, (MemoAttributeMetadata)target));
                        break;
                    case AttributeTypeCode.String:
                        attributeDifferences = DifferenceInformation.Merge(attributeDifferences, CompareStringAttribute((StringAttributeMetadata)source, (StringAttributeMetadata)target));
                        break;
                    // Any type not listed, such as Boolean or DateTime, gets only the common
                    // checks.
                    default:
                        break;
                }
            }
            Tools.TracelogWrite("Attribute comparison finished", Tracing.Metadata);
            return attributeDifferences;
        }

        /// <summary>
        /// Compares the referenced entity, the referenced attribute, the referencing entity and the
        /// referencing attribute. Each mismatch adds its own error, so one relationship can produce
        /// up to four errors.
        /// </summary>
        public DifferenceInformation CompareOneToManyRelationship(OneToManyRelationshipMetadata source, OneToManyRelationshipMetadata target)
        {
            var relationshipDifferences = new DifferenceInformation(source.SchemaName);
            Tools.TracelogWrite($"Comparing {source.SchemaName} and {target.SchemaName}", Tracing.Metadata);
            if (source.ReferencedEntity != target.ReferencedEntity)
            {
                Tools.TracelogWrite($"Referenced Entity of {source.SchemaName} is different in target: {source.ReferencedEntity} - {target.ReferencedEntity}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Referenced Entity of {source.SchemaName} is different in target: {source.ReferencedEntity} - {target.ReferencedEntity}");
            }
            if (source.ReferencedAttribute != target.ReferencedAttribute)
            {
                Tools.TracelogWrite($"Referenced Attribute of {source.SchemaName} is different in target: {source.ReferencedAttribute} - {target.ReferencedAttribute}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Referenced Attribute of {source.SchemaName} is different in target: {source.ReferencedAttribute} - {target.ReferencedAttribute}");
            }
            if (source.ReferencingEntity != target.ReferencingEntity)
            {
                Tools.TracelogWrite($"Referencing Entity of {source.SchemaName} is different in target: {source.ReferencingEntity} - {target.ReferencingEntity}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Referencing Entity of {source.SchemaName} is different in target: {source.ReferencingEntity} - {target.ReferencingEntity}");
            }
            if (source.ReferencingAttribute != target.ReferencingAttribute)
            {
                Tools.TracelogWrite($"Referencing Attribute of {source.SchemaName} is different in target: {source.ReferencingAttribute} - {target.ReferencingAttribute}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Referencing Attribute of {source.SchemaName} is different in target: {source.ReferencingAttribute} - {target.ReferencingAttribute}");
            }
            Tools.TracelogWrite("Comparison of Relationship successful", Tracing.Metadata);
            return relationshipDifferences;
        }

        /// <summary>
        /// Returns an empty node when the intersect entity is excluded, before any field is
        /// compared. Otherwise it compares both entity names by position, the intersect attributes
        /// in either order, and the intersect entity name.
        /// </summary>
        public DifferenceInformation CompareManyToManyRelationship(ManyToManyRelationshipMetadata source, ManyToManyRelationshipMetadata target)
        {
            var relationshipDifferences = new DifferenceInformation(source.SchemaName);
            if (Tools.Configuration.ExcludedEntities.Contains(source.IntersectEntityName))
            {
                Tools.TracelogWrite($"{source.SchemaName} is excluded in entities", Tracing.Metadata);
                return relationshipDifferences;
            }
            Tools.TracelogWrite($"Comparing {source.SchemaName} and {target.SchemaName}", Tracing.Metadata);
            if (source.Entity1LogicalName != target.Entity1LogicalName)
            {
                Tools.TracelogWrite($"First Entity in Relationship {source.SchemaName} is different: {source.Entity1LogicalName} - {target.Entity1LogicalName}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"First Entity in Relationship {source.SchemaName} is different: {source.Entity1LogicalName} - {target.Entity1LogicalName}");
            }
            // The intersect attribute is accepted in either position. A source
            // Entity1IntersectAttribute "accountid" that equals the target's
            // Entity2IntersectAttribute raises no error. The entity logical names above and below
            // are still compared strictly by position.
            if ((source.Entity1IntersectAttribute != target.Entity1IntersectAttribute) && (source.Entity1IntersectAttribute != target.Entity2IntersectAttribute))
            {
                Tools.TracelogWrite($"Intersect attribute of first Entity in  Relationship {source.SchemaName} is different: " +
                    $"{source.Entity1IntersectAttribute} - {target.Entity1IntersectAttribute}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Intersect attribute of first Entity in  Relationship {source.SchemaName} is different: " +
                    $"{source.Entity1IntersectAttribute} - {target.Entity1IntersectAttribute}");
            }
            if (source.Entity2LogicalName != target.Entity2LogicalName)
            {
                Tools.TracelogWrite($"Second Entity in Relationship {source.SchemaName} is different: {source.Entity2LogicalName} - {target.Entity2LogicalName}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Second Entity in Relationship {source.SchemaName} is different: {source.Entity2LogicalName} - {target.Entity2LogicalName}");
            }
            // This is the mirror of the first intersect check: the source's second attribute may
            // equal either of the target's two intersect attributes.
            if ((source.Entity2IntersectAttribute != target.Entity2IntersectAttribute) && (source.Entity2IntersectAttribute != target.Entity1IntersectAttribute))
            {
                Tools.TracelogWrite($"Intersect attribute of second Entity in Relationship {source.SchemaName} is different: " +
                    $"{source.Entity2IntersectAttribute} - {target.Entity2IntersectAttribute}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Intersect attribute of second Entity in Relationship {source.SchemaName} is different: " +
                    $"{source.Entity2IntersectAttribute} - {target.Entity2IntersectAttribute}");
            }
            if (source.IntersectEntityName != target.IntersectEntityName)
            {
                Tools.TracelogWrite($"Intersect entity is different for Relationship {source.SchemaName}: {source.IntersectEntityName} - {target.IntersectEntityName}", EntryType.Error, Tracing.Metadata);
                relationshipDifferences.AddError($"Intersect entity is different for Relationship {source.SchemaName}: {source.IntersectEntityName} - {target.IntersectEntityName}");
            }

            Tools.TracelogWrite($"Comparing of relationship successful", Tracing.Metadata);
            return relationshipDifferences;
        }

        /// <summary>
        /// Produces only warnings, raised when the target's range or precision is narrower than the
        /// source's. A check is skipped when either side has no value for that bound.
        /// </summary>
        public DifferenceInformation CompareDoubleAttribute(DoubleAttributeMetadata source, DoubleAttributeMetadata target)
        {
            var differences = new DifferenceInformation("Double");
            Tools.TracelogWrite("Comparing Double Attribute", Tracing.Metadata);
            // The warning fires only when the target maximum is lower. A source maximum of 1000
            // with a target of 500 warns, while 500 against 1000 does not.
            if (source.MaxValue > target.MaxValue && source.MaxValue.HasValue && target.MaxValue.HasValue)
            {
                Tools.TracelogWrite($"Maximum is bigger in source system for attribute {source.SchemaName} in {source.EntityLogicalName} : {source.MaxValue} - {target.MaxValue}", EntryType.Warning, Tracing.Metadata);
                differences.AddWarning($"Maximum is bigger in source system for attribute {source.SchemaName} in {source.EntityLogicalName} : {source.MaxValue} - {target.MaxValue}");
            }
            // This mirrors the maximum check. A source minimum of -1000 against a target minimum
            // of 0 warns because source values below 0 would not fit.
            if (source.MinValue < target.MinValue && source.MinValue.HasValue && target.MinValue.HasValue)
            {
                Tools.TracelogWrite($"Minimum is smaller in source system for attribute {source.SchemaName} in {source.EntityLogicalName} : {source.MinValue} - {target.MinValue}", EntryType.Warning, Tracing.Metadata);
                differences.AddWarning($"Minimum is smaller in source system for attribute {source.SchemaName} in {source.EntityLogicalName} : {source.MinValue} - {target.MinValue}");
            }
            // A source precision of 4 against a target precision of 2 warns, since digits beyond
            // the second decimal place could be lost in the target.
            if (source.Precision > target.Precision && source.Precision.HasValue && target.Precision.HasValue)
            {
                Tools.TracelogWrite($"Possible Loss of Precision in target System on attribute {source.SchemaName} in {source.EntityLogicalName}", EntryType.Warning, Tracing.Metadata);
                differences.AddWarning($"Possible Loss of Precision in target System on attribute {source.SchemaName} in {source.EntityLogicalName}");
            }
            Tools.TracelogWrite("Double Attribute Comparing finished", Tracing.Metadata);
            return differences;
        }
        #endregion
    }
}
