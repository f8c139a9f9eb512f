/*
 * Compares Dynamics CRM attribute and entity metadata between a source system and a target system,
 * and holds the constructor that stores the two logins and the progress and logging callbacks.
 * Each Compare method creates a DifferenceInformation labelled with the attribute kind, writes
 * trace entries, and adds a warning or an error wherever a source value might not fit into the
 * target. Range and precision gaps become warnings. Shorter lengths, lookup targets the target
 * system lacks, and missing option values become errors. CompareOptionAttribute nests the result
 * of CompareOptionSet as a child, so option-level findings appear under the attribute's node.
 */
#region

using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Reflection;
using Microsoft.Crm.Sdk.Messages;

#endregion

namespace CrmToOnlineExecutable
{
    public partial class Plugin
    {
        #region Comparison


        /// <summary>
        /// Warns when the source allows a wider range than the target. Each finding is written to
        /// the trace log and added to the result with the same message text, so both copies must be
        /// kept in sync when editing.
        /// </summary>
        public DifferenceInformation CompareBigIntAttribute(BigIntAttributeMetadata source, BigIntAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("BigInt");

            Tools.TracelogWrite("Comparing Big Int Attribute", Tracing.Metadata);

            // MaxValue is nullable, and a lifted comparison is false when either side is null, so
            // a null on either system means the maximum is never reported. Example: source
            // 9000000000 and target 5000000000 gives one warning.
            if (source.MaxValue > target.MaxValue && source.MaxValue != null && target.MaxValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MaxValue, target.MaxValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MaxValue, target.MaxValue));
            }

            // Mirrors the maximum check in the other direction. A source minimum of -100 against a
            // target minimum of 0 warns, because negative source values below 0 would not fit.
            if (source.MinValue < target.MinValue && source.MinValue != null && target.MinValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MinValue, target.MinValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MinValue, target.MinValue));
            }

            Tools.TracelogWrite("Big Int comparison finished", Tracing.Metadata);
            return diffs;
        }

        /// <summary>
        /// Works like CompareBigIntAttribute but also checks precision, since a decimal range can
        /// match while the number of decimal places differs.
        /// </summary>
        public DifferenceInformation CompareDecimalAttribute(DecimalAttributeMetadata source, DecimalAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("Decimal");

            Tools.TracelogWrite("Comparing Decimal Attribute", Tracing.Metadata);

            if (source.MaxValue > target.MaxValue && source.MaxValue != null && target.MaxValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MaxValue, target.MaxValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MaxValue, target.MaxValue));
            }

            if (source.MinValue < target.MinValue && source.MinValue != null && target.MinValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MinValue, target.MinValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MinValue, target.MinValue));
            }

            // Precision is the number of decimal places. A source precision of 4 against a target
            // precision of 2 warns, because values such as 1.2345 could be rounded in the target.
            // Only the direction where the source has more places is reported.
            if (source.Precision > target.Precision && source.Precision != null && target.Precision != null)
            {
                Tools.TracelogWrite(String.Format("Possible Loss of Precision in target System on attribute {0} in {1}", source.SchemaName, source.EntityLogicalName), EntryType.Warning, Tracing.Metadata);
                diffs.AddWarning(string.Format("Possible Loss of Precision in target System on attribute {0} in {1}", source.SchemaName, source.EntityLogicalName));
            }

            Tools.TracelogWrite("Comparison of Decimal finished", Tracing.Metadata);
            return diffs;
        }

        /// <summary>
        /// The same range checks as for big integers, applied to whole-number attributes. A null
        /// range on either side skips that check, as the lifted comparison yields false.
        /// </summary>
        public DifferenceInformation CompareIntegerAttribute(IntegerAttributeMetadata source, IntegerAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("Integer");

            Tools.TracelogWrite("Comparing Integer Attribute", Tracing.Metadata);

            if (source.MaxValue > target.MaxValue && source.MaxValue != null && target.MaxValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MaxValue, target.MaxValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MaxValue, target.MaxValue));
            }

            if (source.MinValue < target.MinValue && source.MinValue != null && target.MinValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MinValue, target.MinValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MinValue, target.MinValue));
            }

            Tools.TracelogWrite("Integer comparison finished", Tracing.Metadata);
            return diffs;
        }

        /// <summary>
        /// Money gets the range checks plus the precision check, the same as decimals. All three
        /// findings are warnings and never errors, so a money mismatch alone does not add an error
        /// to the result.
        /// </summary>
        public DifferenceInformation CompareMoneyAttribute(MoneyAttributeMetadata source, MoneyAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("Money");

            Tools.TracelogWrite("Comparing Money attribute", Tracing.Metadata);

            if (source.MaxValue > target.MaxValue && source.MaxValue != null && target.MaxValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MaxValue, target.MaxValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Maximum is bigger in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MaxValue, target.MaxValue));
            }

            if (source.MinValue < target.MinValue && source.MinValue != null && target.MinValue != null)
            {
                Tools.TracelogWrite(
                    string.Format(
                        "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                        source.EntityLogicalName, source.MinValue, target.MinValue), EntryType.Warning,
                    Tracing.Metadata);
                diffs.AddWarning(string.Format(
                    "Minimum is smaller in source system for attribute {0} in {1} : {2} - {3}", source.SchemaName,
                    source.EntityLogicalName, source.MinValue, target.MinValue));
            }

            if (source.Precision > target.Precision && source.Precision != null && target.Precision != null)
            {
                Tools.TracelogWrite(String.Format("Possible Loss of Precision in target System on attribute {0} in {1}", source.SchemaName, source.EntityLogicalName), EntryType.Warning, Tracing.Metadata);
                diffs.AddWarning(String.Format("Possible Loss of Precision in target System on attribute {0} in {1}", source.SchemaName, source.EntityLogicalName));
            }

            Tools.TracelogWrite("Money Comparison finished", Tracing.Metadata);
            return diffs;
        }

        /// <summary>
        /// Reports an error for each entity the source lookup may point to that the target lookup
        /// does not accept. Entities the target accepts beyond the source's are ignored.
        /// </summary>
        public DifferenceInformation CompareLookupAttribute(LookupAttributeMetadata source, LookupAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("Lookup");

            Tools.TracelogWrite("Comparing Lookup attribute", Tracing.Metadata);
            foreach (var t in source.Targets)
            {
                // Targets holds entity logical names, and this match is an exact, case-sensitive
                // string comparison. Example: source {account, contact} against target {account}
                // gives one error for contact, listing "account" as the valid option.
                if (!target.Targets.Contains(t))
                {
                    Tools.TracelogWrite(String.Format("Lookup is not eligable for Entity {0} valid options are {1}", t, String.Join(", ", target.Targets)), EntryType.Error, Tracing.Metadata);
                    diffs.AddError(String.Format("Lookup is not eligable for Entity {0} valid options are {1}", t, String.Join(", ", target.Targets)));
                }
            }

            Tools.TracelogWrite("Comparison of Lookup finished", Tracing.Metadata);
            return diffs;
        }

        /// <summary>
        /// Handles attributes whose values come from an option set, such as picklist, state and
        /// status attributes. It checks the default form value itself and delegates the option list
        /// to CompareOptionSet.
        /// </summary>
        public DifferenceInformation CompareOptionAttribute(EnumAttributeMetadata source, EnumAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("Optionset");

            Tools.TracelogWrite("Comparing Attribute with Options", Tracing.Metadata);

            // DefaultFormValue is nullable, so a null on one side and a number on the other counts
            // as different and warns. Nulls on both sides count as equal.
            if (source.DefaultFormValue != target.DefaultFormValue)
            {
                Tools.TracelogWrite(String.Format("Default Form Value for {0} in {1} is different: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.DefaultFormValue, target.DefaultFormValue), EntryType.Warning, Tracing.Metadata);
                diffs.AddWarning(String.Format("Default Form Value for {0} in {1} is different: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.DefaultFormValue, target.DefaultFormValue));
            }

            // Adds the option set result as a child node even when it holds no findings, so the
            // tree shape is the same for every option attribute.
            diffs.AddChild(CompareOptionSet(source.OptionSet, target.OptionSet));

            Tools.TracelogWrite("Comparison of Option Attribute finished", Tracing.Metadata);
            return diffs;
        }

        /// <summary>
        /// Compares the text length and format of multi-line text attributes.
        /// </summary>
        public DifferenceInformation CompareMemoAttribute(MemoAttributeMetadata source, MemoAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("Memo");

            Tools.TracelogWrite("Comparing Memo Attribute", Tracing.Metadata);

            // A source MaxLength of 2000 against a target MaxLength of 1000 is an error, since
            // longer existing text could not be stored. A null length on either side skips the
            // check.
            if (source.MaxLength > target.MaxLength)
            {
                Tools.TracelogWrite(String.Format("Length in target system is lower than in source crm on {0} in {1}: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.MaxLength, target.MaxLength), EntryType.Error, Tracing.Metadata);
                diffs.AddError(String.Format("Length in target system is lower than in source crm on {0} in {1}: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.MaxLength, target.MaxLength));
            }

            // A format difference is only written to the trace log as a warning. The returned
            // DifferenceInformation does not record it.
            if (source.Format != target.Format)
            {
                Tools.TracelogWrite(String.Format("Source and target have different format on attribute {0} in {1}: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.Format, target.Format), EntryType.Warning, Tracing.Metadata);
            }

            Tools.TracelogWrite("Memo comparison finished", Tracing.Metadata);
            return diffs;
        }

        /// <summary>
        /// Checks single-line text attributes the same way as memo attributes, comparing length and
        /// format.
        /// </summary>
        public DifferenceInformation CompareStringAttribute(StringAttributeMetadata source, StringAttributeMetadata target)
        {
            var diffs = new DifferenceInformation("String");

            Tools.TracelogWrite("Comparing String Attribute", Tracing.Metadata);

            if (source.MaxLength > target.MaxLength)
            {
                Tools.TracelogWrite(String.Format("Length in target system is lower than in source crm on {0} in {1}: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.MaxLength, target.MaxLength), EntryType.Error, Tracing.Metadata);
                diffs.AddError(String.Format("Length in target system is lower than in source crm on {0} in {1}: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.MaxLength, target.MaxLength));
            }

            // A format difference is traced with Error severity but, unlike the length check, is
            // not added to diffs. Callers that inspect only the result will not see it.
            if (source.Format != target.Format)
            {
                Tools.TracelogWrite(String.Format("Source and target have different format on attribute {0} in {1}: {2} - {3}", source.SchemaName, source.EntityLogicalName, source.Format, target.Format), EntryType.Error, Tracing.Metadata);
            }

            Tools.TracelogWrite("String comparison finished", Tracing.Metadata);
            return diffs;
        }


        /// <summary>
        /// Compares two option sets by their numeric option values. Labels are not compared, and
        /// options present only in the target are ignored.
        /// </summary>
        public DifferenceInformation CompareOptionSet(OptionSetMetadata source, OptionSetMetadata target)
        {
            var diffs = new DifferenceInformation("Options");

            Tools.TracelogWrite("Comparing OptionSet", Tracing.Metadata);
            // Either metadata object can be null, for example when an attribute has no option set
            // attached. The method returns early so that the Name and Options accesses below never
            // see a null.
            if (source == null || target == null)
            {
                Tools.TracelogWrite("One or both Values are null", Tracing.Metadata);
                // This is a reference comparison. Two nulls are equal and give no error, while one
                // null and one set object give the "no Values" error.
                if (source != target)
                {
                    diffs.AddError("One Optionset has no Values");
                }
                return diffs;
            }
            // Name is the option set's name. A different name only warns, because options are
            // matched by value and not by the name of the set.
            if (source.Name != target.Name)
            {
                Tools.TracelogWrite(String.Format("Global Option Set is named differently in both systems {0} - {1}", source.Name, target.Name), EntryType.Warning, Tracing.Metadata);
                diffs.AddWarning(String.Format("Global Option Set is named differently in both systems {0} - {1}", source.Name, target.Name));
            }

            foreach (var sourceOption in source.Options)
            {
                // This is a linear search of the target for each source option. Example: source
                // values 1, 2 and 3 against target values 1 and 3 give one error, for value 2.
                if (!target.Options.Any(o => o.Value == sourceOption.Value))
                {
                    // Unlike the other traces in this method, this call passes no EntryType, so
                    // its severity is whatever the two-argument TracelogWrite overload uses, even
                    // though an error is added to the result.
                    Tools.TracelogWrite(String.Format("Missing Option in Optionset {0}. Does not contain valid Option for Value {1}", source.Name, sourceOption.Value), Tracing.Metadata);
                    diffs.AddError(String.Format("Missing Option in Optionset {0}. Does not contain valid Option for Value {1}", source.Name, sourceOption.Value));
                }
            }

            Tools.TracelogWrite("OptionSet Comparison finished", Tracing.Metadata);
            return diffs;
        }


        /// <summary>
        /// Compares entity-level access team settings. A mismatch is an error rather than a
        /// warning.
        /// </summary>
        public DifferenceInformation CompareAccessTeam(EntityMetadata source, EntityMetadata target)
        {
            var diffs = new DifferenceInformation("AccessTeam");

            Tools.TracelogWrite("Comparing AccessTeam", Tracing.Metadata);

            // AutoCreateAccessTeams is a nullable bool, so null on one side and false on the other
            // counts as different and raises the error.
            if (source.AutoCreateAccessTeams != target.AutoCreateAccessTeams)
            {
                Tools.TracelogWrite("Different Access Team Settings", Tracing.Metadata);
                diffs.AddError("Different Access Team Settings");
            }

            // Unlike the other Compare methods, this one writes no "finished" trace entry before
            // returning.
            return diffs;
        }

        #endregion

        #region Events

        public event ExecutionEndedEventHandler ExecutionEndedEvent;

        #endregion

        #region constructors

        /// <summary>
        /// Stores the two logins, the delete option and the callbacks, and does no other work.
        /// Nothing is connected or validated here, so null arguments pass through unchanged to
        /// whatever later uses these fields.
        /// </summary>
        public Plugin(ServiceLogin source, ServiceLogin target, bool deleteStandardEntities, SetProgressDescription description,
            SetProgressValue progress, GetProgressValue create, GetProgressValue update, WriteLog logInfo,
            WriteError logErr, StoppingPoint stop)
        {
            // The source login is kept as the old system's login and the target login as the new
            // system's login, so later code refers to the source as old and the target as new.
            _oldServiceLogin = source;
            _newServiceLogin = target;
            _changeProgressbarLabel = description;
            _moveProgressbar = progress;
            // The create and update callbacks share the GetProgressValue delegate type. The order
            // of these two constructor arguments therefore decides which counter each field reads,
            // and swapping them at a call site would still compile.
            _readCreateCounter = create;
            _readUpdateCounter = update;
            _logInformation = logInfo;
            _logError = logErr;
            _deleteStandardEntities = deleteStandardEntities;
            _stoppingPoint = stop;
        }

        #endregion
    }
}
