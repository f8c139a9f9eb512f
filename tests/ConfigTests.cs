using System;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CrmToOnlineExecutable.Tests
{
    public class ConfigTests : IDisposable
    {
        public void Dispose() => File.Delete(StartFormTests.ConfigXml);

        [Fact]
        public void ConfigurationIsReadWithItsFallbacksAndLogged()
        {
            Guid source = Guid.NewGuid(), target = Guid.NewGuid();
            // Each element carries a bad value so that each fallback is read.
            var config = Meta.NewTools(
                $"<UserMapping><Mapping sourceUser='{source}' targetUser='{target}'/><Mapping sourceUser='nobody' targetUser='{target}'/></UserMapping>" +
                "<ExcludedEntities>Account; contact ;</ExcludedEntities><ExcludedProperties>*,CreatedOn; account,name; broken</ExcludedProperties>" +
                "<BatchSize>many</BatchSize><RetrieveAllMetadata>false</RetrieveAllMetadata><DeleteStepsOnStart>maybe</DeleteStepsOnStart>").Configuration;

            Assert.Equal(target, config.UserMapping.Single(m => m.Key == source).Value);
            // The mapping whose source is not a Guid is dropped without failing the read.
            Assert.Single(config.UserMapping);
            // Names are trimmed and lower-cased, and empty entries are skipped.
            Assert.Equal(new[] { "account", "contact" }, config.ExcludedEntities);
            // '*' is kept as a key, and property names are lower-cased.
            Assert.Equal(new[] { "createdon" }, config.ExcludedProperties["*"]);
            Assert.Equal(new[] { "name" }, config.ExcludedProperties["account"]);
            // A BatchSize that is not a number falls back to 250.
            Assert.Equal(250, config.BatchSize);
            Assert.False(config.RetrieveAllMetadata);
            Assert.True(config.CacheTrace);
            // An unreadable DeleteStepsOnStart falls back to true.
            Assert.True(config.DeleteStepsOnStart);
            // Reading the configuration writes an information log under Log.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(StartFormTests.ProgramFolder, "Log"), "Information - *.txt"));
        }

        [Fact]
        public void RefusedLicenceSignatureMakesADemoRunAndNoLicenceRecordNone()
        {
            var config = Meta.NewTools().Configuration;
            var target = FakeProxy.Create();
            target.Query = q => new EntityCollection { Entities = { new Entity("donau_configuration") { ["donau_value_str"] = "<licence><type>Enterprise</type></licence>" } } };
            // Licensing refuses every signature here, so a stored Enterprise licence still gives a
            // demo run.
            Assert.Equal(Config.LizenzTyp.Demo, config.LicenseCheck(target));

            target.Query = q => new EntityCollection();
            // With no licence record stored, demo mode leaves the licence as None.
            config.SetDemoMode(target);
            Assert.Equal(Config.LizenzTyp.None, config.Licence);
        }
    }
}
