using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrmToOnlineExecutable.Tests
{
    public class StartFormTests
    {
        internal static readonly string ConfigXml = Path.Combine(Path.GetDirectoryName(typeof(StartForm).Assembly.Location), "Configuration", "configuration.xml");

        internal static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        [Fact]
        public void StartCreatesConfigurationFromTemplateThenLoadsStoredLanguageAndStoppingPoint()
        {
            File.Delete(ConfigXml);
            using (new StartForm())
            {
                Assert.Equal("2", XDocument.Load(ConfigXml).Descendants("BreakConditionIndex").Single().Value);
            }

            var config = XDocument.Load(ConfigXml);
            config.Descendants("Language").Single().Value = "de-DE";
            config.Descendants("BreakConditionIndex").Single().Value = "3";
            config.Save(ConfigXml);
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                using (var form = new StartForm())
                {
                    Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
                    Assert.Equal(3, Find<ComboBox>(form, "ComboBoxStoppingPoint").SelectedIndex);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
                File.Delete(ConfigXml);
            }
        }
    }
}
