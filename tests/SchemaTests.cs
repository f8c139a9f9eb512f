/*
 * Tests how schema comparison between a source and a target CRM reports differences, and whether a
 * run goes on afterwards. Each test builds a Plugin with empty logins and no-op callbacks, and
 * swaps in Tools built from a configuration fragment. It then passes hand-made entity or attribute
 * metadata to the comparison methods and checks either the boolean result or the text of the
 * returned differences. Dispose deletes the configuration file shared with StartFormTests, so
 * settings written by one test do not leak into the next.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Xunit;

namespace CrmToOnlineExecutable.Tests
{
    public class SchemaTests : IDisposable
    {
        public void Dispose() => File.Delete(StartFormTests.ConfigXml);

        /// <summary>
        /// Every callback is a no-op, and logError falls back to a no-op when null; the
        /// configuration string goes to Meta.NewTools so a test can inject settings such as
        /// excluded properties.
        /// </summary>
        internal static Plugin NewPlugin(StoppingPoint stop, string configuration = "", WriteError logError = null) =>
            new Plugin(new ServiceLogin(), new ServiceLogin(), false, (t, l) => { }, (v, l) => { }, () => "0", () => "0", s => { }, logError ?? (s => { }), stop) { Tools = Meta.NewTools(configuration) };

        /// <summary>
        /// The source and target versions differ only in MaxValue (1000 against 500), which the
        /// attribute test shows is reported as a warning, not an error.
        /// </summary>
        private static IntegerAttributeMetadata Integer(string name, int max) =>
            Meta.Attribute<IntegerAttributeMetadata>("account", name).Set("MaxValue", max);

        /// <summary>
        /// The target's amount maximum is always lower than the source's, giving a warning;
        /// withErrors also drops the name attribute, which adds a "not found" error. Reading the
        /// rows: Never goes on even with an error, OnWarnings stops on the warning alone, OnErrors
        /// goes on with only the warning but stops once the error is added, and Always stops.
        /// </summary>
        [Theory]
        [InlineData(StoppingPoint.Never, true, true)]
        [InlineData(StoppingPoint.OnWarnings, false, false)]
        [InlineData(StoppingPoint.OnErrors, false, true)]
        [InlineData(StoppingPoint.OnErrors, true, false)]
        [InlineData(StoppingPoint.Always, false, false)]
        public void CompareSchemaGoesOnOrStopsByStoppingPoint(StoppingPoint stop, bool withErrors, bool goesOn)
        {
            var plugin = NewPlugin(stop);
            var source = Meta.Entity("account", Integer("amount", 1000), Meta.Attribute<StringAttributeMetadata>("account", "name"));
            var target = withErrors
                ? Meta.Entity("account", Integer("amount", 500))
                : Meta.Entity("account", Integer("amount", 500), Meta.Attribute<StringAttributeMetadata>("account", "name"));
            var tracker = new ProgressTracker((t, l) => { }, (v, l) => { }, () => "0", () => "0");

            // The excluded entities come from the injected configuration, which is empty here, so
            // the account entity is compared.
            Assert.Equal(goesOn, plugin.CompareSchema(new[] { source }, new[] { target }, tracker, plugin.Tools.Configuration.ExcludedEntities));
        }

        [Fact]
        public void AttributeChecksReportMissingMismatchedNarrowerAndOptionlessAttributesButNotExcludedOnes()
        {
            // The "*,createdon" entry excludes createdon for every entity, so the source's
            // createdon must not be reported even though the target lacks it.
            var plugin = NewPlugin(StoppingPoint.OnErrors, "<ExcludedProperties>*,createdon</ExcludedProperties>");
            AttributeMetadata Text(string name, int length) => Meta.Attribute<StringAttributeMetadata>("account", name).Set("MaxLength", length);
            PicklistAttributeMetadata Choice(params int[] values) =>
                Meta.Attribute<PicklistAttributeMetadata>("account", "category").Set("OptionSet", new OptionSetMetadata(new OptionMetadataCollection(values.Select(v => new OptionMetadata(new Label(), v)).ToList())));
            // Expected outcomes: missing has no target counterpart, kind is a string in the source
            // but a memo in the target, name shrinks from 200 to 100, amount's maximum drops from
            // 1000 to 500, and the option set loses value 2 but keeps 1.
            var source = new AttributeMetadata[]
            {
                Text("missing", 10), Text("createdon", 10), Text("kind", 10), Text("name", 200),
                Integer("amount", 1000), Choice(1, 2)
            };
            var target = new AttributeMetadata[]
            {
                Meta.Attribute<MemoAttributeMetadata>("account", "kind"), Text("name", 100),
                Integer("amount", 500), Choice(1)
            };

            var differences = plugin.CompareAttributeCollection(source, target);

            var text = differences.ToString();
            Assert.Contains("[Error] Attribute missing was not found in target CRM", text);
            // Because the exclusion drops the attribute entirely, its name appears nowhere in the
            // text, not even under an empty heading.
            Assert.DoesNotContain("createdon", text);
            Assert.Contains("[Error] Type mismatch for Attribute kind", text);
            Assert.Contains("[Error] Length in target system is lower than in source crm on name in account: 200 - 100", text);
            Assert.Contains("[Warning] Maximum is bigger in source system for attribute amount in account : 1000 - 500", text);
            // Only the option value missing from the target is reported; value 1 exists on both
            // sides and must not be mentioned.
            Assert.Contains("Does not contain valid Option for Value 2", text);
            Assert.DoesNotContain("Value 1", text);
        }
    }
}
