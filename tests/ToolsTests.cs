/*
 * Unit tests for Tools helpers and the small data types the migration uses. They cover
 * required-attribute queries built from entity metadata, excluded properties merged from
 * configuration, list partitioning, the difference tree's flags and text, concurrent trace
 * writing, and equality of relationship records. Tools instances come from Meta.NewTools with an
 * optional configuration fragment, and Dispose deletes the shared configuration file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CrmToOnlineExecutable.Tests
{
    public class ToolsTests : IDisposable
    {
        public void Dispose() => File.Delete(StartFormTests.ConfigXml);

        [Fact]
        public void QueryForRequiredAttributesTakesFixedAndRequiredColumnsPlusExtendedOnes()
        {
            var tools = Meta.NewTools();
            // Left out of the query: name is neither required nor read-only, parentproductid is a
            // read-only lookup, and summary is a read-only virtual attribute. Kept: productnumber
            // is system required, quantitydecimal is read-only, and modifiedon is included as
            // well.
            var product = Meta.Entity("product",
                Meta.Attribute<StringAttributeMetadata>("product", "name"),
                Meta.Attribute<StringAttributeMetadata>("product", "productnumber").Set("RequiredLevel", new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.SystemRequired)),
                Meta.Attribute<DecimalAttributeMetadata>("product", "quantitydecimal").Set("IsValidForUpdate", false),
                Meta.Attribute<LookupAttributeMetadata>("product", "parentproductid").Set("IsValidForUpdate", false),
                Meta.Attribute<StringAttributeMetadata>("product", "summary").Set("IsValidForUpdate", false).Set("AttributeType", AttributeTypeCode.Virtual),
                Meta.Attribute<DateTimeAttributeMetadata>("product", "modifiedon"));

            var query = tools.CreateFetchForRequiredAttributes(product);

            // defaultuomid and defaultuomscheduleid are expected although the metadata does not
            // list them, so they are added for product regardless; columns are sorted because
            // their order in the set is not part of the contract.
            Assert.Equal(new[] { "defaultuomid", "defaultuomscheduleid", "modifiedon", "productnumber", "quantitydecimal" }, query.ColumnSet.Columns.OrderBy(c => c));
        }

        [Fact]
        public void QueryForRequiredAttributesFiltersUsersAndExcludedViewTypes()
        {
            // The semicolon-separated list becomes the values of a NotIn condition on querytype,
            // kept as the strings "16" and "64".
            var tools = Meta.NewTools("<ExcludedUserQueryType>16;64</ExcludedUserQueryType>");

            var users = tools.CreateFetchForRequiredAttributes(Meta.Entity("systemuser")).Criteria.Filters.Single().Conditions;
            // The systemuser filter must hold exactly these three conditions, in this order: the
            // two excluded last names, access mode 0, and not disabled.
            Assert.Equal(new[] { "lastname NotIn SYSTEM,INTEGRATION", "accessmode Equal 0", "isdisabled Equal False" },
                users.Select(c => $"{c.AttributeName} {c.Operator} {string.Join(",", c.Values)}"));
            var views = tools.CreateFetchForRequiredAttributes(Meta.Entity("userquery"));
            Assert.Contains("ownerid", views.ColumnSet.Columns);
            var viewType = views.Criteria.Filters.Single().Conditions.Single();
            Assert.Equal(("querytype", ConditionOperator.NotIn), (viewType.AttributeName, viewType.Operator));
            Assert.Equal(new object[] { "16", "64" }, viewType.Values);
        }

        [Fact]
        public void ExcludedPropertiesJoinTheGeneralAndTheEntitysOwnOnce()
        {
            // Entries starting with "*" apply to every entity, and entity entries add to them. The
            // duplicate createdon for account appears once, so account gets createdon and name
            // while contact gets only createdon.
            var tools = Meta.NewTools("<ExcludedProperties>*,createdon;account,createdon;account,name</ExcludedProperties>");

            Assert.Equal(new[] { "createdon", "name" }, tools.GetExcludedProperties("account"));
            Assert.Equal(new[] { "createdon" }, tools.GetExcludedProperties("contact"));
        }

        [Fact]
        public void PartitionSplitsIntoListsOfTheLengthWithTheRestLast()
        {
            // Seven items in chunks of 3 give sizes 3, 3 and 1; the second chunk holds 3, 4 and 5,
            // and an empty source yields no chunks at all.
            Assert.Equal(new[] { 3, 3, 1 }, Enumerable.Range(0, 7).Partition(3).Select(p => p.Count()));
            Assert.Equal(new[] { 3, 4, 5 }, Enumerable.Range(0, 7).Partition(3).ElementAt(1));
            Assert.Empty(new int[0].Partition(3));
        }

        [Fact]
        public void DifferencesCountTheirChildrenAndLeaveCleanBranchesOutOfTheText()
        {
            // Errors and warnings count through the children, so organization reports both via
            // account and name. The contact branch has neither and is left out of the text, and
            // each level is indented by one more tab.
            var organization = new DifferenceInformation("Organization");
            var account = new DifferenceInformation("account");
            var name = new DifferenceInformation("name");
            account.AddWarning("narrower");
            name.AddError("shorter");
            account.AddChild(name);
            organization.AddChild(new DifferenceInformation("contact"));
            organization.AddChild(account);

            Assert.True(organization.HasErrors() && organization.HasWarnings());
            Assert.True(account.HasErrors());
            Assert.False(name.HasWarnings());
            var n = Environment.NewLine;
            Assert.Equal($"Organization:{n}\taccount:{n}\t[Warning] narrower{n}\t\tname:{n}\t\t[Error] shorter{n}", organization.ToString());
        }

        [Fact]
        public void TraceFromParallelTasksKeepsEveryLine()
        {
            var tools = Meta.NewTools();
            // The unique marker keeps lines from earlier runs in the shared Log folder out of the
            // count.
            var marker = Guid.NewGuid().ToString();
            Parallel.For(0, 8, task =>
            {
                for (var line = 0; line < 20000; line++)
                {
                    tools.TracelogWrite($"{marker} {task} {line}", Tracing.Data);
                }
            });
            // FinishWrite must flush every queued line before the files are read; the count then
            // has to equal 8 times 20000, or 160000, with none lost to concurrent writes.
            tools.FinishWrite();

            var written = Directory.GetFiles(Path.Combine(StartFormTests.ProgramFolder, "Log"), "Log - *.txt").SelectMany(File.ReadLines).Count(l => l.Contains(marker));
            Assert.Equal(8 * 20000, written);
        }

        [Fact]
        public void RelationshipsThatAreEqualHashAlikeSoTheTargetsAreLeftOut()
        {
            // Both memberships share their ends and relationship name but differ in
            // ExtendedAttributes. Except relies on hashing and Equals, so an empty result shows
            // that the extended attributes take no part in equality.
            Guid team = Guid.NewGuid(), user = Guid.NewGuid();
            RelationshipInformation Membership(Dictionary<string, object> attributes) =>
                new RelationshipInformation(new EntityReference("team", team), new EntityReference("systemuser", user), "teammembership_association") { ExtendedAttributes = attributes };

            var source = new[] { Membership(new Dictionary<string, object> { ["teamid"] = team }) };
            var target = new[] { Membership(new Dictionary<string, object>()) };

            Assert.Empty(source.Except(target));
        }
    }
}
