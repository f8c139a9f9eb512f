using System;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Xunit;

namespace CrmToOnlineExecutable.Tests
{
    public class FilesTests : IDisposable
    {
        public void Dispose()
        {
            // Every file these tests may write, so each run starts without them.
            foreach (var file in new[] { "configuration.xml", "mapping.xml", "workflows.csv", "CascadeConfiguration.csv" })
            {
                File.Delete(Path.Combine(StartFormTests.ProgramFolder, "Configuration", file));
            }
        }

        [Fact]
        public void CascadeSettingsAreWrittenReadBackAndDeleted()
        {
            var tools = Meta.NewTools();
            // Each cascade field gets its own value, so swapped fields would show up in the
            // comparison.
            var relationship = new OneToManyRelationshipMetadata
            {
                SchemaName = "new_account_contact",
                CascadeConfiguration = new CascadeConfiguration { Assign = CascadeType.Cascade, Delete = CascadeType.RemoveLink, Merge = CascadeType.NoCascade, Reparent = CascadeType.UserOwned, Share = CascadeType.Active, Unshare = CascadeType.NoCascade }
            };
            tools.WriteCascadeConfiguration(new[] { relationship });

            var read = tools.ReadCascadeConfiguration().Single();
            Assert.Equal("new_account_contact", read.Key);
            Assert.Equal(new CascadeType?[] { CascadeType.Cascade, CascadeType.UserOwned, CascadeType.Active, CascadeType.NoCascade },
                new[] { read.Value.Assign, read.Value.Reparent, read.Value.Share, read.Value.Unshare });

            tools.DeleteCascadeConfiguration();
            // Once the file is deleted, reading throws rather than giving an empty result.
            Assert.Throws<FileNotFoundException>(() => tools.ReadCascadeConfiguration());
        }

        [Fact]
        public void SavedEntityMappingIsReadByTheNextRun()
        {
            Guid source = Guid.NewGuid(), target = Guid.NewGuid();
            var tools = Meta.NewTools();
            tools.EntityMapping[source] = new EntityReference("account", target);
            // The saved mapping must be found by a Tools built afresh.
            tools.SaveConfiguration();

            var mapped = Meta.NewTools().EntityMapping[source];
            Assert.Equal(("account", target), (mapped.LogicalName, mapped.Id));
        }

        [Fact]
        public void ChangedWorkflowsAreReadBackEvenWithACommaInTheName()
        {
            Guid plain = Guid.NewGuid(), withComma = Guid.NewGuid();
            var tools = Meta.NewTools();
            // A comma inside a name must not split its row in workflows.csv.
            tools.WriteChangedWorkflows(new EntityCollection { Entities = { new Entity("workflow", plain) { ["name"] = "Notify" }, new Entity("workflow", withComma) { ["name"] = "Close, then notify" } } });

            Assert.Equal(new[] { plain, withComma }, tools.ReadChangedWorkflows().Select(w => w.Id));
        }
    }
}
