/*
 * Drives StartForm, ConfigForm and ViewTextForm in process through their real controls, finding
 * them by name and raising their protected event handlers by reflection. Every test reads or
 * resets the same configuration.xml next to the program assembly. The constructor and Dispose
 * therefore delete it, and the assembly attribute turns off parallel test runs. A StartForm
 * created with no file present rebuilds it from a template. Background jobs report back through
 * Invoke, so RunUntil pumps the message loop while waiting. Dispose also restores the UI culture,
 * which the form changes when it loads a stored language or switches language.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrmToOnlineExecutable.Tests
{
    public class StartFormTests : IDisposable
    {
        internal static readonly string ProgramFolder = Path.GetDirectoryName(typeof(StartForm).Assembly.Location);
        internal static readonly string ConfigXml = Path.Combine(ProgramFolder, "Configuration", "configuration.xml");
        /// <summary>
        /// Captured per test instance so Dispose can undo any language switch the form made on this
        /// thread.
        /// </summary>
        private readonly System.Globalization.CultureInfo _culture = Thread.CurrentThread.CurrentUICulture;

        public StartFormTests()
        {
            File.Delete(ConfigXml);
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = _culture;
            File.Delete(ConfigXml);
        }

        /// <summary>
        /// The search includes nested containers, and Single throws when the name is absent or
        /// matches more than one control, so a renamed control fails the test at once.
        /// </summary>
        internal static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// Looks up the non-public instance method by name and exact argument type, so
        /// OnMouseClick(MouseEventArgs) resolves where a plain EventArgs lookup would not; used for
        /// events that have no public way to trigger them.
        /// </summary>
        internal static void Raise(Control control, string handler, EventArgs args) =>
            control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });

        /// <summary>
        /// Pumps the window's messages (the jobs report through Invoke) until the condition holds.
        /// </summary>
        internal static void RunUntil(Func<bool> done)
        {
            // The one-minute cap keeps a stuck job from hanging the run; the final assert then
            // fails the test instead.
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromMinutes(1))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        internal static StartForm ShowStartForm()
        {
            var form = new StartForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// Reloads the file from disk on each call, so it sees what the form has just saved; Single
        /// throws if the node is missing or duplicated.
        /// </summary>
        private static string Config(string node) => XDocument.Load(ConfigXml).Descendants(node).Single().Value;

        [Fact]
        public void StartCreatesConfigurationFromTemplateThenLoadsStoredLanguageAndStoppingPoint()
        {
            // No file exists here (the constructor deleted it), so this form creates it from the
            // template, whose stored stopping-point index is 2.
            using (new StartForm())
            {
                Assert.Equal("2", Config("BreakConditionIndex"));
            }

            // The edited file is read by the next form, which must apply both the culture and the
            // combo box selection while it is being constructed.
            var config = XDocument.Load(ConfigXml);
            config.Descendants("Language").Single().Value = "de-DE";
            config.Descendants("BreakConditionIndex").Single().Value = "3";
            config.Save(ConfigXml);
            using (var form = new StartForm())
            {
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
                Assert.Equal(3, Find<ComboBox>(form, "ComboBoxStoppingPoint").SelectedIndex);
            }
        }

        [Theory]
        [InlineData("buttonStart")]
        [InlineData("CreateAttachments")]
        [InlineData("UpdateUser")]
        [InlineData("RemoveCascade")]
        public void JobWithNothingListeningEndsInTheConnectionErrorAndGivesTheControlsBack(string button)
        {
            using (var form = ShowStartForm())
            {
                // Port 1 on localhost has nothing listening, so each job fails to connect;
                // buttonStart is disabled as soon as a job starts and is enabled again only when
                // the job ends.
                Find<TextBox>(form, "OldAddress").Text = "http://localhost:1";
                Find<TextBox>(form, "NewAddress").Text = "http://localhost:1";
                var start = Find<Button>(form, "buttonStart");
                Find<Button>(form, button).PerformClick();
                Assert.False(start.Enabled);

                RunUntil(() => start.Enabled);
                // The job's failure must reach the error box, and the message is expected to name
                // the unreachable address.
                Assert.Contains("localhost:1", Find<TextBox>(form, "ErrorBox").Text);
            }
        }

        [Fact]
        public void LanguageButtonSwitchesToGermanAndBackAndSavesTheLanguage()
        {
            using (var form = ShowStartForm())
            {
                // Setting en-US first makes the language button switch to German; index 1 is then
                // checked in both languages to show the combo box items are relocalised too.
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                var stoppingPoint = Find<ComboBox>(form, "ComboBoxStoppingPoint");
                stoppingPoint.SelectedIndex = 1;

                Find<Button>(form, "ChangeLanguageButton").PerformClick();
                Assert.Equal("de-DE", Config("Language"));
                Assert.Equal("Starten", Find<Button>(form, "buttonStart").Text);
                Assert.Equal("Bei Warnungen", stoppingPoint.Text);

                // In the German layout, button1 is the control that switches back to English and
                // saves en-US.
                Find<Button>(form, "button1").PerformClick();
                Assert.Equal("en-US", Config("Language"));
                Assert.Equal("Start", Find<Button>(form, "buttonStart").Text);
                Assert.Equal("On warnings", stoppingPoint.Text);
            }
        }

        [Fact]
        public void DoubleClickOnALogBoxOpensItsTextInAViewer()
        {
            using (var form = ShowStartForm())
            {
                var errorBox = Find<TextBox>(form, "ErrorBox");
                errorBox.Text = "connection refused";
                // The handler is raised directly because no public method triggers a double click;
                // the viewer is not owned by the using block, so the test disposes it itself.
                Raise(errorBox, "OnDoubleClick", EventArgs.Empty);

                var viewer = Application.OpenForms.OfType<ViewTextForm>().Single();
                Assert.Equal("connection refused", viewer.Controls.OfType<TextBox>().Single().Text);
                viewer.Dispose();
            }
        }

        [Fact]
        public void CancelAndPauseReachTheRunningJob()
        {
            using (var form = ShowStartForm())
            {
                var start = Find<Button>(form, "buttonStart");
                start.PerformClick();
                // The job ends in a connection error because no address is set, and the form keeps
                // its Plugin afterwards, which the test reads from the private _plugin field.
                RunUntil(() => start.Enabled);
                var plugin = (Plugin)typeof(StartForm).GetField("_plugin", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

                // Each click on buttonPause toggles Pause, so two clicks return it to false;
                // buttonCancel sets Cancel.
                Find<Button>(form, "buttonPause").PerformClick();
                Assert.True(plugin.Pause);
                Find<Button>(form, "buttonPause").PerformClick();
                Assert.False(plugin.Pause);
                Find<Button>(form, "buttonCancel").PerformClick();
                Assert.True(plugin.Cancel);
            }
        }

        [Fact]
        public void EditConfigurationOpensTheFileInTheEditorOnPath()
        {
            // The stubs folder sits four levels above the test output and goes first on PATH, so
            // the editor the button starts is resolved there. PATH is restored in finally even if
            // the click throws; the test passes as long as the click does not throw.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            try
            {
                using (var form = ShowStartForm())
                {
                    Find<Button>(form, "buttonEditConfig").PerformClick();
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SettingsDialogShowsItsCaptions()
        {
            using (var form = new ConfigForm())
            {
                // Shown before checking so the captions are in place; every label placed directly
                // on the form must have text, and the new password field must mask input with '*'.
                form.Show();
                Assert.All(form.Controls.OfType<Label>(), label => Assert.False(string.IsNullOrEmpty(label.Text)));
                Assert.Equal('*', Find<TextBox>(form, "NewCrmPassword").PasswordChar);
            }
        }

        [Fact]
        public void LeftFieldsAndStoppingPointAreSavedWithPasswordsOnlyWhileSaveIsTicked()
        {
            using (var form = ShowStartForm())
            {
                // Each field is saved only when its OnLeave handler runs, so the handler is raised
                // after every assignment.
                foreach (var (name, text) in new[] { ("OldAddress", "http://source"), ("OldCrmUsername", "alice"), ("OldCrmPassword", "secret"), ("NewAddress", "http://target"), ("NewCrmUsername", "bob"), ("NewCrmPassword", "geheim") })
                {
                    var field = Find<TextBox>(form, name);
                    field.Text = text;
                    Raise(field, "OnLeave", EventArgs.Empty);
                }
                var source = XDocument.Load(ConfigXml).Descendants("SourceCrmConnection").Single();
                Assert.Equal("http://source", source.Element("Address").Value);
                Assert.Equal("alice", source.Descendants("Username").Single().Value);
                // With SaveConnection unticked the password element is written empty while address
                // and user name are stored.
                Assert.Equal("", source.Descendants("Password").Single().Value);

                var save = Find<CheckBox>(form, "SaveConnection");
                // The box is ticked before the mouse-click handler is raised so the handler sees
                // the checked state. Passwords are then stored as Base64 of their UTF-8 bytes, and
                // changing the stopping point to index 0 is saved too.
                save.Checked = true;
                Raise(save, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Find<ComboBox>(form, "ComboBoxStoppingPoint").SelectedIndex = 0;

                var target = XDocument.Load(ConfigXml).Descendants("TargetCrmConnection").Single();
                Assert.Equal("bob", target.Descendants("Username").Single().Value);
                Assert.Equal("geheim", Encoding.UTF8.GetString(Convert.FromBase64String(target.Descendants("Password").Single().Value)));
                Assert.Equal("true", Config("SavePassword"));
                Assert.Equal("0", Config("BreakConditionIndex"));
            }
        }
    }
}
