/*
 * Windows Forms window that collects source and target CRM connection details, saves them to an
 * XML configuration file beside the executable, and runs long Plugin operations on a worker
 * thread. Each action button builds two ServiceLogin objects from the text boxes and creates a
 * Plugin with callbacks into this form for progress labels, progress values, created/updated
 * counters and info/error logs. It then starts one Plugin method on a new Thread. The callbacks
 * marshal back to the UI thread through Invoke, and the Plugin's ExecutionEndedEvent hands control
 * back so the buttons can be re-enabled. Field edits are written to the config file when focus
 * leaves each box, and the UI language can be switched between German and English at runtime, with
 * the choice saved as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace CrmToOnlineExecutable
{
    /// <summary>
    /// Holds at most one Plugin and one worker Thread at a time. Every launching handler nulls both
    /// before creating new ones, so Pause, Cancel and closing the form act only on the most
    /// recently started run.
    /// </summary>
    public class StartForm : Form
    {
        /// <summary>
        /// Reads strings from the form's resources outside the designer code: combo items, counter
        /// placeholders and the closing dialog. GetString looks up the current UI culture on each
        /// call, so these strings follow a language switch without recreating the manager.
        /// </summary>
        private static readonly ResourceManager _resourcenManager = new ResourceManager(
                                     "CrmToOnlineExecutable.StartForm", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Plugin for the operation most recently launched from this form; Pause and Cancel read
        /// it, and it is null until the first launch.
        /// </summary>
        private Plugin _plugin;

        /// <summary>
        /// Worker thread running the current Plugin method; the form aborts it when the user
        /// confirms closing.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Folder name, taken relative to the executable's directory, that holds both configuration
        /// files.
        /// </summary>
        private const string ConfigFolder = "Configuration";
        private const string ConfigFile = "configuration.xml";
        /// <summary>
        /// The cascade buttons check only whether this CSV exists: if it is present, only
        /// ReturnCascade is enabled, otherwise only RemoveCascade.
        /// </summary>
        private const string ConfigCascadeFile = "CascadeConfiguration.csv";
        /// <summary>
        /// Directory of the executing assembly, set once in the constructor.
        /// </summary>
        private readonly string _assemblyLocation;
        /// <summary>
        /// Full path of configuration.xml. It stays null when the assembly directory cannot be
        /// determined, because the constructor returns before assigning it.
        /// </summary>
        private readonly string _configXmlFile;

        /// <summary>
        /// Service suffix that buttonStart_Click appends to an address that lacks it. An address
        /// that already contains it anywhere is used unchanged.
        /// </summary>
        private const string CrmServicePath = "/XRMServices/2011/Organization.svc";

        private IContainer components;
        private Button buttonStart;
        private CheckBox SaveConnection;
        private ProgressBar prgMainProgress;
        private TextBox OldCrmUsername;
        private TextBox OldCrmPassword;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private Label label7;
        private TextBox NewCrmPassword;
        private TextBox NewCrmUsername;
        private Label lblMainProgress;
        private Label label8;
        private TextBox NewAddress;
        private Label label9;
        private TextBox OldAddress;
        private Label Error;
        private Label lblEntityProgress;
        private ProgressBar prgEntityProgress;
        private Label lblDatasetProgress;
        private ProgressBar prgDatasetProgress;
        private TextBox InfoBox;
        private Label InfoLabel;
        private TextBox ErrorBox;
        private Label ErrorLabel;
        private CheckBox deleteStandardRecords;
        private Button buttonPause;
        /// <summary>
        /// Selected index 0 to 3 is mapped to a StoppingPoint by ConvertToStoppingPoint, and every
        /// change is saved as BreakConditionIndex.
        /// </summary>
        private ComboBox ComboBoxStoppingPoint;
        private Label LabelStoppingPoint;
        private Button buttonCancel;
        private Button RemoveCascade;
        private Button ReturnCascade;
        private Button CreateAttachments;
        private Button UpdateUser;
        private Label change_language_label;
        private Button ChangeLanguageButton;
        private Label lblUpdated;
        private Label lblCreated;
        /// <summary>
        /// Public, read-only counter boxes. The Plugin writes them through MoveFormProgressbar
        /// levels 3 and 4 and reads them back through ReadCreated and ReadUpdated.
        /// </summary>
        public TextBox txtCountUpdated;
        public TextBox txtCountCreated;
        private PictureBox AdvertPictureBox;
        private Button buttonEditConfig;
        private TableLayoutPanel tableLayoutPanel1;
        /// <summary>
        /// Wired to the same language toggle handler as ChangeLanguageButton.
        /// </summary>
        private Button button1;

        /// <summary>
        /// Sealed pass-through to base.Text. Because no subclass can override it, the constructor's
        /// version append always runs this implementation.
        /// </summary>
        public sealed override string Text
        {
            get
            {
                return base.Text;
            }

            set
            {
                base.Text = value;
            }
        }

        /// <summary>
        /// Builds the default configuration from the StartConfig resource template and writes the
        /// current UI culture name, for example "en-US", into its first Language element. First
        /// throws if the template has no Language element.
        /// </summary>
        public void CreateConfigFile()
        {
            XDocument configFile = XDocument.Parse(Properties.Resources.StartConfig);

            configFile.Descendants("Language").First().Value = Thread.CurrentThread.CurrentUICulture.Name;

			// Overwrites any existing file at this path; the constructor calls this only when the
			// file is missing.
			configFile.Save(_configXmlFile);
        }

        /// <summary>
        /// Fills the form from the saved configuration, section by section, skipping any element
        /// that is absent. Any exception, such as a missing or malformed file, invalid Base64, or
        /// an out-of-range index, is logged to ErrorBox. Start, CreateAttachments and UpdateUser
        /// are then disabled, so no operation starts from a partially applied configuration.
        /// </summary>
        public void LoadConfigFile()
        {
            try
            {
                XDocument configFile = XDocument.Load(_configXmlFile);

                if (configFile.Descendants("SourceCrmConnection").Any())
                {
                    var source = configFile.Descendants("SourceCrmConnection").First();

                    var address = source.Descendants("Address").FirstOrDefault();
                    // Credentials are read only inside an existing Address. A section that has
                    // credentials but no address fills none of the boxes.
                    if (address != null)
                    {
                        OldAddress.Text = address.Value;

                        var credentials = source.Descendants("Credentials").FirstOrDefault();
                        if (credentials != null && credentials.HasElements)
                        {
                            var crmUsername = credentials.Descendants("Username").FirstOrDefault();
                            if (crmUsername != null)
                            {
                                OldCrmUsername.Text = crmUsername.Value;
                            }

                            var crmPassword = credentials.Descendants("Password").FirstOrDefault();
                            if (crmPassword != null)
                            {
                                // Passwords are stored as Base64 of their UTF-8 bytes, matching
                                // ChangeNode's encoding. An empty element decodes to an empty
                                // string.
                                OldCrmPassword.Text = Encoding.UTF8.GetString(Convert.FromBase64String(crmPassword.Value));
                            }
                        }
                    }
                }

                // Same handling as the source section, applied to the target boxes.
                if (configFile.Descendants("TargetCrmConnection").Any())
                {
                    var target = configFile.Descendants("TargetCrmConnection").First();

                    var address = target.Descendants("Address").FirstOrDefault();
                    if (address != null)
                    {
                        NewAddress.Text = address.Value;

                        var credentials = target.Descendants("Credentials").FirstOrDefault();
                        if (credentials != null && credentials.HasElements)
                        {
                            var crmUsername = credentials.Descendants("Username").FirstOrDefault();
                            if (crmUsername != null)
                            {
                                NewCrmUsername.Text = crmUsername.Value;
                            }

                            var crmPassword = credentials.Descendants("Password").FirstOrDefault();
                            if (crmPassword != null)
                            {
                                NewCrmPassword.Text = Encoding.UTF8.GetString(Convert.FromBase64String(crmPassword.Value));
                            }
                        }
                    }
                }

                // Applied only when the text parses as a boolean, for example "true" or "False".
                // Any other value leaves the checkbox in its designer state.
                if (configFile.Descendants("SavePassword").Any() && configFile.Descendants("SavePassword").FirstOrDefault() != null && bool.TryParse(configFile.Descendants("SavePassword").First().Value, out var save))
                {
                    SaveConnection.Checked = save;
                }

                if (configFile.Descendants("Language").Any() && configFile.Descendants("Language").FirstOrDefault() != null)
                {
                    string language = configFile.Descendants("Language").First().Value;
                    // Saved before the items are rebuilt below, because clearing Items loses the
                    // selection.
                    int stoppingPoint = ComboBoxStoppingPoint.SelectedIndex;

                    // The culture changes only when the saved language differs from the current
                    // one. Any saved value other than "de-DE" selects "en-US".
                    if (Thread.CurrentThread.CurrentUICulture.Name != language)
                    {
                        if (language == "de-DE")
                        {
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                            // The button image shows the language a click would switch to, not the
                            // one now active.
                            this.ChangeLanguageButton.BackgroundImage = global::CrmToOnlineExecutable.Properties.Resources.englisch;
                        }
                        else
                        {
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                            this.ChangeLanguageButton.BackgroundImage = global::CrmToOnlineExecutable.Properties.Resources.deutsch;
                        }

                        // Re-applies localized properties to the form and then, recursively, to
                        // every child control, matching resource keys by control Name.
                        ComponentResourceManager resources = new ComponentResourceManager(typeof(StartForm));
                        resources.ApplyResources(this, "$this");
                        this.ApplyResources(resources, this.Controls);
                        // Applying "$this" resets Text to the resource title, so the version has
                        // to be appended again.
                        this.Text += Assembly.GetExecutingAssembly().GetName().Version.ToString();


                        // Combo items are not covered by ApplyResources on the control, so they
                        // are rebuilt in the new language here.
                        this.ComboBoxStoppingPoint.Items.Clear();
                        this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items"));
                        this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items1"));
                        this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items2"));
                        this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items3"));
                        this.ComboBoxStoppingPoint.SelectedIndex = stoppingPoint;
                    }
                }

                // Runs after the language block, so the saved index wins over the one restored
                // above. Setting SelectedIndex raises SelectedIndexChanged, which writes the same
                // value back to the file. An index outside 0 to 3 throws, and the catch below
                // handles it.
                if (configFile.Descendants("BreakConditionIndex").Any() && int.TryParse(configFile.Descendants("BreakConditionIndex").First().Value, out var savePoint))
                {
                    ComboBoxStoppingPoint.SelectedIndex = savePoint;
                }
            }

            catch (Exception ex)
            {
                LogError($"Unable to read and apply in Configuration: {ex.Message}");

                buttonStart.Enabled = false;
                CreateAttachments.Enabled = false;
                UpdateUser.Enabled = false;
            }
        }

        /// <summary>
        /// Order matters here: InitializeComponent creates the controls, _configXmlFile must be set
        /// before CreateConfigFile or LoadConfigFile runs, and the cascade buttons are set before
        /// loading so a load failure leaves them in a defined state.
        /// </summary>
        public StartForm()
        {
            this.InitializeComponent();
            this.Text += Assembly.GetExecutingAssembly().GetName().Version.ToString();

            _assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // GetDirectoryName returns null for a root path. In that case the form opens with no
            // configuration loaded and _configXmlFile left null.
            if (_assemblyLocation == null)
                return;

            if (!Directory.Exists(Path.Combine(_assemblyLocation, ConfigFolder)))
            {
                Directory.CreateDirectory(Path.Combine(_assemblyLocation, ConfigFolder));
            }

            _configXmlFile = Path.Combine(_assemblyLocation, ConfigFolder, ConfigFile);

            // ResetAfterCascadeChange repeats this same check after each cascade run.
            if (File.Exists(Path.Combine(_assemblyLocation, ConfigFolder, ConfigCascadeFile)))
            {
                RemoveCascade.Enabled = false;
                ReturnCascade.Enabled = true;
            }
            else
            {
                RemoveCascade.Enabled = true;
                ReturnCascade.Enabled = false;
            }


            if (!File.Exists(_configXmlFile))
            {
                CreateConfigFile();
            }

            LoadConfigFile();
        }

        /// <summary>
        /// Locks the inputs, resets all three progress bars, resets the counters to their resource
        /// placeholders, clears both logs, and enables Cancel and Pause. It then starts
        /// Plugin.Execute on a new thread, and SetReady unlocks the form when the run ends.
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs args)
        {
            DisableEnableControls(false);
            RefreshProgressBars(true);
            txtCountCreated.Text = _resourcenManager.GetString("txtCountCreated.Text");
            txtCountUpdated.Text = _resourcenManager.GetString("txtCountUpdated.Text");
            InfoBox.Text = "";
            ErrorBox.Text = "";
            ErrorBox.Visible = true;
            InfoBox.Visible = true;
            InfoLabel.Visible = true;
            ErrorLabel.Visible = true;
            deleteStandardRecords.Visible = false;
            buttonCancel.Enabled = true;
            buttonPause.Enabled = true;
            _plugin = null;
            _thread = null;

            ServiceLogin oldLogin;
            // Login choice: a blank address gives ServiceLogin(true). An address with both
            // username and password gives the credential constructor. An address with either field
            // blank, for example a username but no password, gives the address-only constructor.
            if (!string.IsNullOrWhiteSpace(OldAddress.Text))
            {
                // Only this handler appends the service suffix; the cascade, attachment and user
                // handlers pass the address exactly as typed.
                string oldAddress = OldAddress.Text.Contains(CrmServicePath) ? OldAddress.Text : OldAddress.Text + CrmServicePath;

                if (!string.IsNullOrWhiteSpace(OldCrmUsername.Text) && !string.IsNullOrWhiteSpace(OldCrmPassword.Text))
                {
                    oldLogin = new ServiceLogin(oldAddress, OldCrmUsername.Text, OldCrmPassword.Text);
                }
                else
                {
                    oldLogin = new ServiceLogin(oldAddress);
                }
            }
            else
            {
                oldLogin = new ServiceLogin(true);
            }

            ServiceLogin newLogin;
            if (!string.IsNullOrWhiteSpace(NewAddress.Text))
            {
                string newAddress = NewAddress.Text.Contains(CrmServicePath) ? NewAddress.Text : NewAddress.Text + CrmServicePath;

                if (!string.IsNullOrWhiteSpace(NewCrmUsername.Text) && !string.IsNullOrWhiteSpace(NewCrmPassword.Text))
                {
                    newLogin = new ServiceLogin(newAddress, NewCrmUsername.Text, NewCrmPassword.Text);
                }
                else
                {
                    newLogin = new ServiceLogin(newAddress);
                }
            }
            else
            {
                newLogin = new ServiceLogin(true);
            }

            prgMainProgress.Visible = true;
            // The checkbox value is read here before it is cleared on the next lines, so deleting
            // standard records applies only to this run and must be ticked again for the next one.
            _plugin = new Plugin(oldLogin, newLogin, this.deleteStandardRecords.Checked, new SetProgressDescription(this.ChangeFormProgressbarLabel), new SetProgressValue(this.MoveFormProgressbar), this.ReadCreated, this.ReadUpdated, this.LogInformation, this.LogError, this.ConvertToStoppingPoint(ComboBoxStoppingPoint.SelectedIndex));
            prgMainProgress.Visible = true;
            this.deleteStandardRecords.Checked = false;
            // Subscribed before Start, so a run that finishes immediately still reaches SetReady.
            _plugin.ExecutionEndedEvent += SetReady;
            // A Thread created this way is a foreground thread, so it keeps the process alive
            // until it ends or is aborted in OnFormClosing.
            _thread = new Thread(_plugin.Execute);
            _thread.Start();
        }
        /// <summary>
        /// Toggles all connection inputs and launch buttons together. Pause, Cancel and the two
        /// cascade buttons are not touched here.
        /// </summary>
        private void DisableEnableControls(bool enable)
        {
            OldAddress.Enabled = enable;
            OldCrmUsername.Enabled = enable;
            OldCrmPassword.Enabled = enable;
            NewAddress.Enabled = enable;
            NewCrmUsername.Enabled = enable;
            NewCrmPassword.Enabled = enable;
            SaveConnection.Enabled = enable;
            ComboBoxStoppingPoint.Enabled = enable;
            buttonEditConfig.Enabled = enable;
            buttonStart.Enabled = enable;
            CreateAttachments.Enabled = enable;
            UpdateUser.Enabled = enable;
            ChangeLanguageButton.Enabled = enable;
        }

        /// <summary>
        /// Sets the entity and dataset bars to 0 and their labels back to the designer texts for
        /// the current culture. With all set to true, the main bar and main label are reset as
        /// well.
        /// </summary>
        private void RefreshProgressBars(bool all)
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(StartForm));
            if (all)
            {
                prgMainProgress.Value = 0;
                prgEntityProgress.Visible = true;
                lblMainProgress.Text = resources.GetString("lblMainProgress.Text");
                lblMainProgress.Visible = true;
            }

            prgEntityProgress.Value = 0;
            prgEntityProgress.Visible = true;
            lblEntityProgress.Text = resources.GetString("lblEntityProgress.Text");
            lblEntityProgress.Visible = true;

            prgDatasetProgress.Value = 0;
            prgDatasetProgress.Visible = true;
            lblDatasetProgress.Text = resources.GetString("lblDatasetProgress.Text");
            lblDatasetProgress.Visible = true;
        }

        /// <summary>
        /// Raised from the worker thread through ExecutionEndedEvent. Off the UI thread it calls
        /// itself again through Invoke, which blocks the worker until the UI-thread call completes.
        /// It then unlocks the controls and resets the entity and dataset bars; the main bar keeps
        /// its last value.
        /// </summary>
        public void SetReady(Plugin plugin)
        {
            if (buttonStart.InvokeRequired)
            {
                var d = new ExecutionEndedEventHandler(SetReady);
                this.Invoke(d, new object[] { plugin });
            }
            else
            {
                DisableEnableControls(true);

                ComponentResourceManager resources = new ComponentResourceManager(typeof(StartForm));
                resources.ApplyResources(this.lblEntityProgress, this.lblEntityProgress.Name);
                resources.ApplyResources(this.lblDatasetProgress, this.lblDatasetProgress.Name);

                prgEntityProgress.Value = 0;
                prgDatasetProgress.Value = 0;
            }
        }

        /// <summary>
        /// Level 0 sets the main label, 1 the entity label and 2 the dataset label; any other level
        /// is ignored. Each case marshals through Invoke and then runs again on the UI thread.
        /// </summary>
        public void ChangeFormProgressbarLabel(string text, int level)
        {
            switch (level)
            {
                case (0): //MainProgressLabel
                    if (lblMainProgress.InvokeRequired)
                    {
                        var d = new SetProgressDescription(ChangeFormProgressbarLabel);
                        this.Invoke(d, new object[] { text, level });
                    }
                    else
                    {
                        lblMainProgress.Visible = true;
                        lblMainProgress.Text = text;
                    }
                    break;

                case (1): //EntityProgressLabel
                    if (lblEntityProgress.InvokeRequired)
                    {
                        var d = new SetProgressDescription(ChangeFormProgressbarLabel);
                        this.Invoke(d, new object[] { text, level });
                    }
                    else
                    {
                        lblEntityProgress.Visible = true;
                        lblEntityProgress.Text = text;
                    }
                    break;

                case (2): //DatasetProgressLabel
                    if (lblDatasetProgress.InvokeRequired)
                    {
                        var d = new SetProgressDescription(ChangeFormProgressbarLabel);
                        this.Invoke(d, new object[] { text, level });
                    }
                    else
                    {
                        lblDatasetProgress.Visible = true;
                        lblDatasetProgress.Text = text;
                    }
                    break;
            }
        }

        /// <summary>
        /// Levels 0 to 2 move the main, entity and dataset bars; levels 3 and 4 write the counters
        /// as text; other levels are ignored. ProgressBar.Value throws ArgumentOutOfRangeException
        /// for a value outside the bar's Minimum to Maximum range.
        /// </summary>
        public void MoveFormProgressbar(int value, int level)
        {
            switch (level)
            {
                case (0): //MainProgress
                    if (prgMainProgress.InvokeRequired)
                    {
                        var d = new SetProgressValue(MoveFormProgressbar);
                        this.Invoke(d, new object[] { value, level });
                    }
                    else
                    {
                        prgMainProgress.Visible = true;
                        prgMainProgress.Value = value;
                    }
                    break;

                case (1): //EntityProgress
                    if (prgEntityProgress.InvokeRequired)
                    {
                        var d = new SetProgressValue(MoveFormProgressbar);
                        this.Invoke(d, new object[] { value, level });
                    }
                    else
                    {
                        prgEntityProgress.Visible = true;
                        prgEntityProgress.Value = value;
                    }
                    break;

                case (2): //DatasetProgress
                    if (prgDatasetProgress.InvokeRequired)
                    {
                        var d = new SetProgressValue(MoveFormProgressbar);
                        this.Invoke(d, new object[] { value, level });
                    }
                    else
                    {
                        prgDatasetProgress.Visible = true;
                        prgDatasetProgress.Value = value;
                    }
                    break;

                // Created counter, stored as text; for example, value 42 shows as "42".
                case (3):
                    if (txtCountCreated.InvokeRequired)
                    {
                        var d = new SetProgressValue(MoveFormProgressbar);
                        this.Invoke(d, new object[] { value, level });
                    }
                    else
                    {
                        txtCountCreated.Text = value.ToString();
                    }
                    break;

                // Updated counter, written to txtCountUpdated.
                case (4):
                    if (txtCountCreated.InvokeRequired)
                    {
                        var d = new SetProgressValue(MoveFormProgressbar);
                        this.Invoke(d, new object[] { value, level });
                    }
                    else
                    {
                        txtCountUpdated.Text = value.ToString();
                    }
                    break;
            }
        }

        /// <summary>
        /// Invoke returns the delegate's result as object, so it is cast back to the counter's
        /// text. The Plugin receives strings, not numbers.
        /// </summary>
        public string ReadCreated()
        {
            if (txtCountCreated.InvokeRequired)
            {
                var d = new GetProgressValue(ReadCreated);
                return (string)this.Invoke(d);
            }

            return txtCountCreated.Text;
        }

        public string ReadUpdated()
        {
            if (txtCountUpdated.InvokeRequired)
            {
                var d = new GetProgressValue(ReadUpdated);
                return (string)this.Invoke(d);
            }

            return txtCountUpdated.Text;
        }

        /// <summary>
        /// Prefixes each entry with the local time in the sortable "s" pattern,
        /// yyyy-MM-ddTHH:mm:ss, and appends it as a new line to InfoBox.
        /// </summary>
        public void LogInformation(string logEntry)
        {
            if (InfoBox.InvokeRequired)
            {
                WriteLog d = LogInformation;
                this.Invoke(d, new object[] { logEntry });
            }
            else
            {
                string timeStempedLogEntry = DateTime.Now.ToString("s") + " - " + logEntry;
                InfoBox.AppendText(timeStempedLogEntry + Environment.NewLine);
            }
        }

        /// <summary>
        /// Same formatting as LogInformation, written to ErrorBox.
        /// </summary>
        public void LogError(string errorEntry)
        {
            if (ErrorBox.InvokeRequired)
            {
                WriteError d = LogError;
                this.Invoke(d, new object[] { errorEntry });
            }
            else
            {
                string timeStempedErrorEntry = DateTime.Now.ToString("s") + " - " + errorEntry;
                ErrorBox.AppendText(timeStempedErrorEntry + Environment.NewLine);
            }
        }

        /// <summary>
        /// Maps combo positions to StoppingPoint values. An index of -1 (no selection) or any value
        /// past 3 falls back to OnErrors.
        /// </summary>
        public StoppingPoint ConvertToStoppingPoint(int index)
        {
            switch (index)
            {
                case (0): return StoppingPoint.Never;

                case (1): return StoppingPoint.OnWarnings;

                case (2): return StoppingPoint.OnErrors;

                case (3): return StoppingPoint.Always;

                default: return StoppingPoint.OnErrors;
            }
        }

        /// <summary>
        /// Only sets the Cancel flag on the current Plugin; it does nothing before the first
        /// launch.
        /// </summary>
        public void Cancel()
        {
            if (_plugin != null)
            {
                _plugin.Cancel = true;
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// Each click flips the Pause flag, so a second click resumes the run.
        /// </summary>
        private void buttonPause_Click(object sender, EventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.Pause = !_plugin.Pause;
            }
        }

        public delegate void CancelThread();

        /// <summary>
        /// Launches Plugin.RemoveCascade with the same login rules as Start, except the address is
        /// not given the service suffix. Inputs stay enabled and the progress bars are not reset;
        /// only RemoveCascade and Start are disabled until ResetAfterCascadeChange runs.
        /// </summary>
        private void RemoveCascadeClick(object sender, EventArgs e)
        {
            InfoBox.Text = "";
            ErrorBox.Text = "";
            ErrorBox.Visible = true;
            InfoBox.Visible = true;
            InfoLabel.Visible = true;
            ErrorLabel.Visible = true;
            _plugin = null;
            _thread = null;

            ServiceLogin oldLogin;
            if (!string.IsNullOrWhiteSpace(OldAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(OldCrmUsername.Text) && !string.IsNullOrWhiteSpace(OldCrmPassword.Text))
                {
                    oldLogin = new ServiceLogin(OldAddress.Text, OldCrmUsername.Text, OldCrmPassword.Text);
                }
                else
                {
                    oldLogin = new ServiceLogin(OldAddress.Text);
                }
            }
            else
            {
                oldLogin = new ServiceLogin(true);
            }

            ServiceLogin newLogin;
            if (!string.IsNullOrWhiteSpace(NewAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(NewCrmUsername.Text) && !string.IsNullOrWhiteSpace(NewCrmPassword.Text))
                {
                    newLogin = new ServiceLogin(NewAddress.Text, NewCrmUsername.Text, NewCrmPassword.Text);
                }
                else
                {
                    newLogin = new ServiceLogin(NewAddress.Text);
                }
            }
            else
            {
                newLogin = new ServiceLogin(true);
            }

            RemoveCascade.Enabled = false;
            buttonStart.Enabled = false;
            prgMainProgress.Visible = true;
            // Built with the current checkbox and stopping point, exactly as in buttonStart_Click;
            // only the started method differs.
            _plugin = new Plugin(oldLogin, newLogin, this.deleteStandardRecords.Checked, new SetProgressDescription(this.ChangeFormProgressbarLabel), new SetProgressValue(this.MoveFormProgressbar), this.ReadCreated, this.ReadUpdated, this.LogInformation, this.LogError, this.ConvertToStoppingPoint(ComboBoxStoppingPoint.SelectedIndex));
            _thread = new Thread(_plugin.RemoveCascade);
            _plugin.ExecutionEndedEvent += ResetAfterCascadeChange;
            _thread.Start();
        }

        /// <summary>
        /// Mirror of RemoveCascadeClick that starts Plugin.ReturnCascade and disables ReturnCascade
        /// instead.
        /// </summary>
        private void ReturnCascadeClick(object sender, EventArgs e)
        {
            InfoBox.Text = "";
            ErrorBox.Text = "";
            ErrorBox.Visible = true;
            InfoBox.Visible = true;
            InfoLabel.Visible = true;
            ErrorLabel.Visible = true;
            _plugin = null;
            _thread = null;

            ServiceLogin oldLogin;
            if (!string.IsNullOrWhiteSpace(OldAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(OldCrmUsername.Text) && !string.IsNullOrWhiteSpace(OldCrmPassword.Text))
                {
                    oldLogin = new ServiceLogin(OldAddress.Text, OldCrmUsername.Text, OldCrmPassword.Text);
                }
                else
                {
                    oldLogin = new ServiceLogin(OldAddress.Text);
                }
            }
            else
            {
                oldLogin = new ServiceLogin(true);
            }

            ServiceLogin newLogin;
            if (!string.IsNullOrWhiteSpace(NewAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(NewCrmUsername.Text) && !string.IsNullOrWhiteSpace(NewCrmPassword.Text))
                {
                    newLogin = new ServiceLogin(NewAddress.Text, NewCrmUsername.Text, NewCrmPassword.Text);
                }
                else
                {
                    newLogin = new ServiceLogin(NewAddress.Text);
                }
            }
            else
            {
                newLogin = new ServiceLogin(true);
            }

            ReturnCascade.Enabled = false;
            buttonStart.Enabled = false;
            prgMainProgress.Visible = true;
            _plugin = new Plugin(oldLogin, newLogin, this.deleteStandardRecords.Checked, new SetProgressDescription(this.ChangeFormProgressbarLabel), new SetProgressValue(this.MoveFormProgressbar), this.ReadCreated, this.ReadUpdated, this.LogInformation, this.LogError, this.ConvertToStoppingPoint(ComboBoxStoppingPoint.SelectedIndex));
            _thread = new Thread(_plugin.ReturnCascade);
            _plugin.ExecutionEndedEvent += ResetAfterCascadeChange;
            _thread.Start();
        }

        /// <summary>
        /// The return after Invoke makes the UI-thread body run only once. The button states are
        /// then derived again from whether the cascade CSV exists, and Start is re-enabled.
        /// </summary>
        public void ResetAfterCascadeChange(Plugin plugin)
        {
            if (RemoveCascade.InvokeRequired)
            {
                var d = new ExecutionEndedEventHandler(ResetAfterCascadeChange);
                this.Invoke(d, new object[] { plugin });
                return;
            }
            if (File.Exists(Path.Combine(_assemblyLocation, ConfigFolder, ConfigCascadeFile)))
            {
                RemoveCascade.Enabled = false;
                ReturnCascade.Enabled = true;
            }
            else
            {
                RemoveCascade.Enabled = true;
                ReturnCascade.Enabled = false;
            }
            buttonStart.Enabled = true;
        }

        /// <summary>
        /// Starts Plugin.CreateAttachments with the address used as typed. It resets only the
        /// entity and dataset bars and leaves the counters as they are; SetReady unlocks the form
        /// afterwards.
        /// </summary>
        private void CreateAttachmentsClick(object sender, EventArgs e)
        {
            DisableEnableControls(false);
            RefreshProgressBars(false);
            InfoBox.Text = "";
            ErrorBox.Text = "";
            ErrorBox.Visible = true;
            InfoBox.Visible = true;
            InfoLabel.Visible = true;
            ErrorLabel.Visible = true;
            _plugin = null;
            _thread = null;

            ServiceLogin oldLogin;
            if (!string.IsNullOrWhiteSpace(OldAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(OldCrmUsername.Text) && !string.IsNullOrWhiteSpace(OldCrmPassword.Text))
                {
                    oldLogin = new ServiceLogin(OldAddress.Text, OldCrmUsername.Text, OldCrmPassword.Text);
                }
                else
                {
                    oldLogin = new ServiceLogin(OldAddress.Text);
                }
            }
            else
            {
                oldLogin = new ServiceLogin(true);
            }

            ServiceLogin newLogin;
            if (!string.IsNullOrWhiteSpace(NewAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(NewCrmUsername.Text) && !string.IsNullOrWhiteSpace(NewCrmPassword.Text))
                {
                    newLogin = new ServiceLogin(NewAddress.Text, NewCrmUsername.Text, NewCrmPassword.Text);
                }
                else
                {
                    newLogin = new ServiceLogin(NewAddress.Text);
                }
            }
            else
            {
                newLogin = new ServiceLogin(true);
            }

            prgMainProgress.Visible = true;
            _plugin = new Plugin(oldLogin, newLogin, this.deleteStandardRecords.Checked, new SetProgressDescription(this.ChangeFormProgressbarLabel), new SetProgressValue(this.MoveFormProgressbar), this.ReadCreated, this.ReadUpdated, this.LogInformation, this.LogError, this.ConvertToStoppingPoint(ComboBoxStoppingPoint.SelectedIndex));
            _thread = new Thread(_plugin.CreateAttachments);
            _plugin.ExecutionEndedEvent += this.SetReady;
            _thread.Start();
        }

        /// <summary>
        /// Same sequence as CreateAttachmentsClick, but starts Plugin.UpdateUser.
        /// </summary>
        private void UpdateUserClick(object sender, EventArgs e)
        {
            DisableEnableControls(false);
            RefreshProgressBars(false);
            InfoBox.Text = "";
            ErrorBox.Text = "";
            ErrorBox.Visible = true;
            InfoBox.Visible = true;
            InfoLabel.Visible = true;
            ErrorLabel.Visible = true;
            _plugin = null;
            _thread = null;

            ServiceLogin oldLogin;
            if (!string.IsNullOrWhiteSpace(OldAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(OldCrmUsername.Text) && !string.IsNullOrWhiteSpace(OldCrmPassword.Text))
                {
                    oldLogin = new ServiceLogin(OldAddress.Text, OldCrmUsername.Text, OldCrmPassword.Text);
                }
                else
                {
                    oldLogin = new ServiceLogin(OldAddress.Text);
                }
            }
            else
            {
                oldLogin = new ServiceLogin(true);
            }

            ServiceLogin newLogin;
            if (!string.IsNullOrWhiteSpace(NewAddress.Text))
            {
                if (!string.IsNullOrWhiteSpace(NewCrmUsername.Text) && !string.IsNullOrWhiteSpace(NewCrmPassword.Text))
                {
                    newLogin = new ServiceLogin(NewAddress.Text, NewCrmUsername.Text, NewCrmPassword.Text);
                }
                else
                {
                    newLogin = new ServiceLogin(NewAddress.Text);
                }
            }
            else
            {
                newLogin = new ServiceLogin(true);
            }

            prgMainProgress.Visible = true;
            _plugin = new Plugin(oldLogin, newLogin, this.deleteStandardRecords.Checked, new SetProgressDescription(this.ChangeFormProgressbarLabel), new SetProgressValue(this.MoveFormProgressbar), this.ReadCreated, this.ReadUpdated, this.LogInformation, this.LogError, this.ConvertToStoppingPoint(ComboBoxStoppingPoint.SelectedIndex));
            _thread = new Thread(_plugin.UpdateUser);
            _plugin.ExecutionEndedEvent += this.SetReady;
            _thread.Start();
        }

        /// <summary>
        /// Switches between de-DE and en-US: any culture other than de-DE becomes de-DE. It then
        /// re-applies all localized resources, rebuilds the combo in the new language and saves the
        /// choice to the Language element.
        /// </summary>
        private void ChangeLanguageButtonClick(object sender, EventArgs e)
        {
            int stoppingpoint = ComboBoxStoppingPoint.SelectedIndex;

            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture.Name == "de-DE" ? new CultureInfo("en-US") : new CultureInfo("de-DE");
            ComponentResourceManager resources = new ComponentResourceManager(typeof(StartForm));
            resources.ApplyResources(this, "$this");
            this.ApplyResources(resources, this.Controls);
            this.Text += Assembly.GetExecutingAssembly().GetName().Version.ToString();


            this.ComboBoxStoppingPoint.Items.Clear();
            this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items"));
            this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items1"));
            this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items2"));
            this.ComboBoxStoppingPoint.Items.Add(_resourcenManager.GetString("ComboBoxStoppingPoint.Items3"));
            // Restoring the index raises SelectedIndexChanged, which saves BreakConditionIndex
            // again.
            this.ComboBoxStoppingPoint.SelectedIndex = stoppingpoint;


            XDocument configFile = XDocument.Load(_configXmlFile);

            // First throws if the file has no Language element, and nothing in this handler
            // catches it.
            configFile.Descendants("Language").First().Value = Thread.CurrentThread.CurrentUICulture.Name;

            configFile.Save(_configXmlFile);
        }

        /// <summary>
        /// Depth-first walk that localizes nested controls too, such as those inside
        /// tableLayoutPanel1. It depends on each control's Name matching its resource key.
        /// </summary>
        private void ApplyResources(ComponentResourceManager resources, Control.ControlCollection ctls)
        {
            foreach (Control ctl in ctls)
            {
                resources.ApplyResources(ctl, ctl.Name);
                ApplyResources(resources, ctl.Controls);
            }
        }

        /// <summary>
        /// Adds a BreakConditionIndex element under the root if it is missing, then stores the
        /// index as text, for example "2".
        /// </summary>
        private void ComboBoxStoppingPointSelectedIndexChanged(object sender, EventArgs e)
        {
            XDocument configFile = XDocument.Load(_configXmlFile);

            if (!configFile.Descendants("BreakConditionIndex").Any())
            {
                configFile.Root?.Add(new XElement("BreakConditionIndex"));
            }
            configFile.Descendants("BreakConditionIndex").First().Value = ComboBoxStoppingPoint.SelectedIndex.ToString();

            configFile.Save(_configXmlFile);
        }

        /// <summary>
        /// Loads the file fresh, updates one value and saves it. Address goes directly under the
        /// section; every other sub-node goes under a Credentials child, created when absent.
        /// Password values are stored as Base64 of UTF-8, for example "abc" becomes "YWJj".
        /// </summary>
        private void ChangeNode(string nodeName, string subNodeName, string value)
        {
            XDocument configFile = XDocument.Load(_configXmlFile);

            // The lookups below use Root.Element, so they act only on a section that is a direct
            // child of the root. Otherwise the null-conditional chains produce null, nothing is
            // changed, and the file is still saved.
            if (!configFile.Descendants(nodeName).Any())
            {
                configFile.Root?.Add(new XElement(nodeName));
            }

            if (subNodeName == "Address")
            {
                if (configFile.Root?.Element(nodeName)?.Descendants(subNodeName).Any() ?? false)
                {
                    // Searches the whole document and updates the first matching section's first
                    // Address.
                    configFile.Descendants(nodeName).Descendants(subNodeName).First().Value = value;
                }

                else
                {
                    configFile.Root?.Element(nodeName)?.Add(new XElement(subNodeName, value));
                }
            }
            else
            {
                if (!(configFile.Root?.Element(nodeName)?.Descendants("Credentials").Any() ?? false))
                {
                    configFile.Root?.Element(nodeName)?.Add(new XElement("Credentials"));
                }


                if (configFile.Root?.Element(nodeName)?.Element("Credentials")?.Descendants(subNodeName).Any() ?? false)
                {
                    var credentials = configFile.Root?.Element(nodeName)?.Element("Credentials");
                    if (credentials != null)
                    {
                        // An empty password encodes to an empty string, which is how unticking
                        // SaveConnection clears a stored password.
                        credentials.Descendants(subNodeName).First().Value = subNodeName == "Password" ? Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) : value;
                    }
                }
                else
                {
                    configFile.Root?.Element(nodeName)?.Element("Credentials")?.Add(subNodeName == "Password" ? new XElement(subNodeName, Convert.ToBase64String(Encoding.UTF8.GetBytes(value))) : new XElement(subNodeName, value));
                }
            }
            configFile.Save(_configXmlFile);
        }

        private void OldAddress_Leave(object sender, EventArgs e)
        {
            ChangeNode("SourceCrmConnection", "Address", OldAddress.Text);
        }

        private void OldCrmUsername_Leave(object sender, EventArgs e)
        {
            ChangeNode("SourceCrmConnection", "Username", OldCrmUsername.Text);
        }

        /// <summary>
        /// With SaveConnection unticked, an empty value is written, which erases any stored source
        /// password.
        /// </summary>
        private void OldCrmPassword_Leave(object sender, EventArgs e)
        {
            ChangeNode("SourceCrmConnection", "Password", SaveConnection.Checked ? OldCrmPassword.Text : "");
        }

        private void NewAddress_Leave(object sender, EventArgs e)
        {
            ChangeNode("TargetCrmConnection", "Address", NewAddress.Text);
        }

        private void NewCrmUsername_Leave(object sender, EventArgs e)
        {
            ChangeNode("TargetCrmConnection", "Username", NewCrmUsername.Text);
        }

        private void NewCrmPassword_Leave(object sender, EventArgs e)
        {
            // Same rule for the target password.
            ChangeNode("TargetCrmConnection", "Password", SaveConnection.Checked ? NewCrmPassword.Text : "");
        }

        /// <summary>
        /// Saves "true" or "false", then re-runs both password Leave handlers so the stored
        /// passwords match the new state. Ticking stores the current passwords, and unticking
        /// blanks them. Checked already holds the new value when MouseClick fires.
        /// </summary>
        private void SaveConnection_MouseClick(object sender, MouseEventArgs e)
        {
            ConfigWrite("SavePassword", null, Convert.ToString(SaveConnection.Checked).ToLower());
            NewCrmPassword_Leave(sender, e);
            OldCrmPassword_Leave(sender, e);
        }

        /// <summary>
        /// Writes text into an element found by an XPath "//" search, appending the element under
        /// the root when it is missing, and saves the file. It uses XmlDocument, while ChangeNode
        /// uses XDocument.
        /// </summary>
        private void ConfigWrite(string nodeName, string nodeCrmConnection, string wert)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_configXmlFile);
            XmlNode docNode = doc.DocumentElement;

            // The only call, from SaveConnection_MouseClick, passes null for nodeCrmConnection, so
            // it skips this branch. When no such node exists, an element named nodeName is
            // appended and selected.
            if (nodeCrmConnection != null && docNode != null)
            {
                docNode = docNode.SelectSingleNode("//" + nodeCrmConnection);

                if (docNode == null)
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, nodeName, "");
                    doc.DocumentElement?.AppendChild(node);

                    docNode = doc.SelectSingleNode("//" + nodeName);
                }
            }

            // A path that starts with // searches the whole document, whichever node it is called
            // on, and returns the first match.
            docNode = docNode?.SelectSingleNode("//" + nodeName);

            if (docNode == null)
            {
                XmlNode node = doc.CreateNode(XmlNodeType.Element, nodeName, "");
                doc.DocumentElement?.AppendChild(node);

                docNode = doc.SelectSingleNode("//" + nodeName);
            }

            if (docNode != null)
            {
                docNode.InnerText = wert;
            }

            doc.Save(_configXmlFile);
        }

        /// <summary>
        /// Opens a separate, non-modal window holding the log text as it is at the moment of the
        /// double-click.
        /// </summary>
        private void InfoBox_DoubleClick(object sender, EventArgs e)
        {
            ViewTextForm newView = new ViewTextForm(InfoBox.Text);
            newView.Show();
        }

        private void ErrorBox_DoubleClick(object sender, EventArgs e)
        {
            ViewTextForm newView = new ViewTextForm(ErrorBox.Text);
            newView.Show();
        }

        /// <summary>
        /// Opens the file in Notepad and does nothing if it is missing. The form does not re-read
        /// the file into its controls, since LoadConfigFile runs only from the constructor. Each
        /// later save loads the file fresh, so external edits survive unless the same node is
        /// overwritten.
        /// </summary>
        private void btnEditConfig_Click(object sender, EventArgs e)
        {
            if (File.Exists(_configXmlFile))
            {
                System.Diagnostics.Process.Start("notepad.exe", _configXmlFile);
            }
        }

        /// <summary>
        /// The confirmation defaults to No, and any answer other than Yes keeps the form open. On
        /// Yes, the worker thread is aborted; the null check covers the case where no operation was
        /// ever started.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (MessageBox.Show(_resourcenManager.GetString("ClosingDialog.Question"), _resourcenManager.GetString("ClosingDialog.Headline"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _thread?.Abort();
        }

        /// <summary>
        /// Disposes the designer's component container, then the form and its controls through the
        /// base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated setup. Each control gets its localized properties from resources
        /// keyed by its Name, which the later language switch relies on. It also wires the Leave
        /// handlers that save fields, the launch buttons, and two language buttons that share one
        /// handler.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(StartForm));
            this.buttonStart = new Button();
            this.SaveConnection = new CheckBox();
            this.prgMainProgress = new ProgressBar();
            this.OldCrmUsername = new TextBox();
            this.OldCrmPassword = new TextBox();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.label6 = new Label();
            this.label7 = new Label();
            this.NewCrmPassword = new TextBox();
            this.NewCrmUsername = new TextBox();
            this.lblMainProgress = new Label();
            this.label8 = new Label();
            this.NewAddress = new TextBox();
            this.label9 = new Label();
            this.OldAddress = new TextBox();
            this.Error = new Label();
            this.lblEntityProgress = new Label();
            this.prgEntityProgress = new ProgressBar();
            this.lblDatasetProgress = new Label();
            this.prgDatasetProgress = new ProgressBar();
            this.InfoBox = new TextBox();
            this.InfoLabel = new Label();
            this.ErrorBox = new TextBox();
            this.ErrorLabel = new Label();
            this.deleteStandardRecords = new CheckBox();
            this.buttonPause = new Button();
            this.ComboBoxStoppingPoint = new ComboBox();
            this.LabelStoppingPoint = new Label();
            this.buttonCancel = new Button();
            this.RemoveCascade = new Button();
            this.ReturnCascade = new Button();
            this.CreateAttachments = new Button();
            this.UpdateUser = new Button();
            this.change_language_label = new Label();
            this.ChangeLanguageButton = new Button();
            this.lblUpdated = new Label();
            this.lblCreated = new Label();
            this.txtCountUpdated = new TextBox();
            this.txtCountCreated = new TextBox();
            this.AdvertPictureBox = new PictureBox();
            this.buttonEditConfig = new Button();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.button1 = new Button();
            ((ISupportInitialize)this.AdvertPictureBox).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonStart
            // 
            resources.ApplyResources(this.buttonStart, "buttonStart");
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new EventHandler(this.buttonStart_Click);
            // 
            // SaveConnection
            // 
            resources.ApplyResources(this.SaveConnection, "SaveConnection");
            this.SaveConnection.Name = "SaveConnection";
            this.SaveConnection.UseVisualStyleBackColor = true;
            this.SaveConnection.MouseClick += new MouseEventHandler(this.SaveConnection_MouseClick);
            // 
            // prgMainProgress
            // 
            resources.ApplyResources(this.prgMainProgress, "prgMainProgress");
            this.prgMainProgress.Name = "prgMainProgress";
            this.prgMainProgress.Step = 20;
            // 
            // OldCrmUsername
            // 
            resources.ApplyResources(this.OldCrmUsername, "OldCrmUsername");
            this.OldCrmUsername.Name = "OldCrmUsername";
            this.OldCrmUsername.Leave += new EventHandler(this.OldCrmUsername_Leave);
            // 
            // OldCrmPassword
            // 
            resources.ApplyResources(this.OldCrmPassword, "OldCrmPassword");
            this.OldCrmPassword.Name = "OldCrmPassword";
            this.OldCrmPassword.Leave += new EventHandler(this.OldCrmPassword_Leave);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // NewCrmPassword
            // 
            resources.ApplyResources(this.NewCrmPassword, "NewCrmPassword");
            this.NewCrmPassword.Name = "NewCrmPassword";
            this.NewCrmPassword.Leave += new EventHandler(this.NewCrmPassword_Leave);
            // 
            // NewCrmUsername
            // 
            resources.ApplyResources(this.NewCrmUsername, "NewCrmUsername");
            this.NewCrmUsername.Name = "NewCrmUsername";
            this.NewCrmUsername.Leave += new EventHandler(this.NewCrmUsername_Leave);
            // 
            // lblMainProgress
            // 
            resources.ApplyResources(this.lblMainProgress, "lblMainProgress");
            this.lblMainProgress.Name = "lblMainProgress";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // NewAddress
            // 
            resources.ApplyResources(this.NewAddress, "NewAddress");
            this.NewAddress.Name = "NewAddress";
            this.NewAddress.Leave += new EventHandler(this.NewAddress_Leave);
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // OldAddress
            // 
            resources.ApplyResources(this.OldAddress, "OldAddress");
            this.OldAddress.Name = "OldAddress";
            this.OldAddress.Leave += new EventHandler(this.OldAddress_Leave);
            // 
            // Error
            // 
            resources.ApplyResources(this.Error, "Error");
            this.Error.Name = "Error";
            // 
            // lblEntityProgress
            // 
            resources.ApplyResources(this.lblEntityProgress, "lblEntityProgress");
            this.lblEntityProgress.Name = "lblEntityProgress";
            // 
            // prgEntityProgress
            // 
            resources.ApplyResources(this.prgEntityProgress, "prgEntityProgress");
            this.prgEntityProgress.Name = "prgEntityProgress";
            // 
            // lblDatasetProgress
            // 
            resources.ApplyResources(this.lblDatasetProgress, "lblDatasetProgress");
            this.lblDatasetProgress.Name = "lblDatasetProgress";
            // 
            // prgDatasetProgress
            // 
            resources.ApplyResources(this.prgDatasetProgress, "prgDatasetProgress");
            this.prgDatasetProgress.Name = "prgDatasetProgress";
            // 
            // InfoBox
            // 
            resources.ApplyResources(this.InfoBox, "InfoBox");
            this.InfoBox.Name = "InfoBox";
            this.InfoBox.DoubleClick += new EventHandler(this.InfoBox_DoubleClick);
            // 
            // InfoLabel
            // 
            resources.ApplyResources(this.InfoLabel, "InfoLabel");
            this.InfoLabel.Name = "InfoLabel";
            // 
            // ErrorBox
            // 
            resources.ApplyResources(this.ErrorBox, "ErrorBox");
            this.ErrorBox.Name = "ErrorBox";
            this.ErrorBox.DoubleClick += new EventHandler(this.ErrorBox_DoubleClick);
            // 
            // ErrorLabel
            // 
            resources.ApplyResources(this.ErrorLabel, "ErrorLabel");
            this.ErrorLabel.Name = "ErrorLabel";
            // 
            // deleteStandardRecords
            // 
            resources.ApplyResources(this.deleteStandardRecords, "deleteStandardRecords");
            this.deleteStandardRecords.Name = "deleteStandardRecords";
            this.deleteStandardRecords.UseVisualStyleBackColor = true;
            // 
            // buttonPause
            // 
            resources.ApplyResources(this.buttonPause, "buttonPause");
            this.buttonPause.Name = "buttonPause";
            this.buttonPause.UseVisualStyleBackColor = true;
            this.buttonPause.Click += new EventHandler(this.buttonPause_Click);
            // 
            // ComboBoxStoppingPoint
            // 
            this.ComboBoxStoppingPoint.DropDownStyle = ComboBoxStyle.DropDownList;
            this.ComboBoxStoppingPoint.FormattingEnabled = true;
            this.ComboBoxStoppingPoint.Items.AddRange(new object[] {
                resources.GetString("ComboBoxStoppingPoint.Items"),
                resources.GetString("ComboBoxStoppingPoint.Items1"),
                resources.GetString("ComboBoxStoppingPoint.Items2"),
                resources.GetString("ComboBoxStoppingPoint.Items3")});
            resources.ApplyResources(this.ComboBoxStoppingPoint, "ComboBoxStoppingPoint");
            this.ComboBoxStoppingPoint.Name = "ComboBoxStoppingPoint";
            this.ComboBoxStoppingPoint.SelectedIndexChanged += new EventHandler(this.ComboBoxStoppingPointSelectedIndexChanged);
            // 
            // LabelStoppingPoint
            // 
            resources.ApplyResources(this.LabelStoppingPoint, "LabelStoppingPoint");
            this.LabelStoppingPoint.Name = "LabelStoppingPoint";
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // RemoveCascade
            // 
            resources.ApplyResources(this.RemoveCascade, "RemoveCascade");
            this.RemoveCascade.Name = "RemoveCascade";
            this.RemoveCascade.UseVisualStyleBackColor = true;
            this.RemoveCascade.Click += new EventHandler(this.RemoveCascadeClick);
            // 
            // ReturnCascade
            // 
            resources.ApplyResources(this.ReturnCascade, "ReturnCascade");
            this.ReturnCascade.Name = "ReturnCascade";
            this.ReturnCascade.UseVisualStyleBackColor = true;
            this.ReturnCascade.Click += new EventHandler(this.ReturnCascadeClick);
            // 
            // CreateAttachments
            // 
            resources.ApplyResources(this.CreateAttachments, "CreateAttachments");
            this.CreateAttachments.Name = "CreateAttachments";
            this.CreateAttachments.UseVisualStyleBackColor = true;
            this.CreateAttachments.Click += new EventHandler(this.CreateAttachmentsClick);
            // 
            // UpdateUser
            // 
            resources.ApplyResources(this.UpdateUser, "UpdateUser");
            this.UpdateUser.Name = "UpdateUser";
            this.UpdateUser.UseVisualStyleBackColor = true;
            this.UpdateUser.Click += new EventHandler(this.UpdateUserClick);
            // 
            // change_language_label
            // 
            resources.ApplyResources(this.change_language_label, "change_language_label");
            this.change_language_label.Name = "change_language_label";
            // 
            // ChangeLanguageButton
            // 
            resources.ApplyResources(this.ChangeLanguageButton, "ChangeLanguageButton");
            this.ChangeLanguageButton.FlatAppearance.BorderSize = 0;
            this.ChangeLanguageButton.Name = "ChangeLanguageButton";
            this.ChangeLanguageButton.UseVisualStyleBackColor = true;
            this.ChangeLanguageButton.Click += new EventHandler(this.ChangeLanguageButtonClick);
            // 
            // lblUpdated
            // 
            resources.ApplyResources(this.lblUpdated, "lblUpdated");
            this.lblUpdated.Name = "lblUpdated";
            // 
            // lblCreated
            // 
            resources.ApplyResources(this.lblCreated, "lblCreated");
            this.lblCreated.Name = "lblCreated";
            // 
            // txtCountUpdated
            // 
            resources.ApplyResources(this.txtCountUpdated, "txtCountUpdated");
            this.txtCountUpdated.Name = "txtCountUpdated";
            this.txtCountUpdated.ReadOnly = true;
            this.txtCountUpdated.TabStop = false;
            // 
            // txtCountCreated
            // 
            resources.ApplyResources(this.txtCountCreated, "txtCountCreated");
            this.txtCountCreated.Name = "txtCountCreated";
            this.txtCountCreated.ReadOnly = true;
            this.txtCountCreated.TabStop = false;
            // 
            // AdvertPictureBox
            // 
            resources.ApplyResources(this.AdvertPictureBox, "AdvertPictureBox");
            this.AdvertPictureBox.Name = "AdvertPictureBox";
            this.AdvertPictureBox.TabStop = false;
            // 
            // buttonEditConfig
            // 
            resources.ApplyResources(this.buttonEditConfig, "buttonEditConfig");
            this.buttonEditConfig.Name = "buttonEditConfig";
            this.buttonEditConfig.UseVisualStyleBackColor = true;
            this.buttonEditConfig.Click += new EventHandler(this.btnEditConfig_Click);
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.InfoLabel, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.InfoBox, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.ErrorBox, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.ErrorLabel, 0, 2);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.FlatAppearance.BorderSize = 0;
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.ChangeLanguageButtonClick);
            // 
            // StartForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.buttonEditConfig);
            this.Controls.Add(this.AdvertPictureBox);
            this.Controls.Add(this.lblUpdated);
            this.Controls.Add(this.lblCreated);
            this.Controls.Add(this.txtCountUpdated);
            this.Controls.Add(this.txtCountCreated);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.ChangeLanguageButton);
            this.Controls.Add(this.change_language_label);
            this.Controls.Add(this.UpdateUser);
            this.Controls.Add(this.CreateAttachments);
            this.Controls.Add(this.ReturnCascade);
            this.Controls.Add(this.RemoveCascade);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.LabelStoppingPoint);
            this.Controls.Add(this.ComboBoxStoppingPoint);
            this.Controls.Add(this.buttonPause);
            this.Controls.Add(this.deleteStandardRecords);
            this.Controls.Add(this.lblDatasetProgress);
            this.Controls.Add(this.prgDatasetProgress);
            this.Controls.Add(this.lblEntityProgress);
            this.Controls.Add(this.prgEntityProgress);
            this.Controls.Add(this.Error);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.OldAddress);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.NewAddress);
            this.Controls.Add(this.lblMainProgress);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.NewCrmPassword);
            this.Controls.Add(this.NewCrmUsername);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.OldCrmPassword);
            this.Controls.Add(this.OldCrmUsername);
            this.Controls.Add(this.prgMainProgress);
            this.Controls.Add(this.SaveConnection);
            this.Controls.Add(this.buttonStart);
            this.Name = "StartForm";
            this.FormClosing += new FormClosingEventHandler(this.OnFormClosing);
            ((ISupportInitialize)this.AdvertPictureBox).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
