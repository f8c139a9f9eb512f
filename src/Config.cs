/*
 * Loads the copy tool's settings from an XML file beside the executing assembly, builds
 * organization service proxies for a source and a target CRM, and validates a signed license
 * against a connected organization. The constructor reads the file section by section and fills
 * the public fields. Each field falls back to its initializer or a fixed value when its element is
 * absent or unparsable. For each connection that has an Address, the constructor calls
 * CreateOrganizationService. Every method appends to one shared StringBuilder through
 * TracelogWrite, filtered by TracingLevel, and WriteLogToCrm dumps that buffer to a timestamped
 * file, gated by LogLevel. SetDemoMode runs LicenseCheck and stores the outcome in Licence,
 * turning any exception LicenseCheck throws into None.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnlineExecutable
{
    /// <summary>
    /// Configuration class for the Copy Tool.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Enum for the license type.
        /// </summary>
        public enum LizenzTyp
        {
            /// <summary>
            /// State of the license: None.
            /// </summary>
            None = 0,
            /// <summary>
            /// State of the license: Demo.
            /// </summary>
            Demo = 1,
            /// <summary>
            /// State of the license: Standard.
            /// </summary>
            Standard = 2,
            /// <summary>
            /// State of the license: Enterprise.
            /// </summary>
            Enterprise = 3
        }

        /// <summary>
        /// Log level for the copy tool.
        /// </summary>
        public int LogLevel = 3;

        /// <summary>
        /// Tracing level for the copy tool.
        /// </summary>
        public Tracing TracingLevel = Tracing.All;

        /// <summary>
        /// License key for the tool.
        /// </summary>
        public string LicenseKey = string.Empty;

        /// <summary>
        /// Username for Copy.
        /// </summary>
        public string Username = string.Empty;

        /// <summary>
        /// Password for Copy.
        /// </summary>
        public string Password = string.Empty;

        /// <summary>
        /// Uri for the target crm. 
        /// </summary>
        public Uri CrmServerUrl;

        /// <summary>
        /// Target crm service.
        /// </summary>
        public IOrganizationService ReceivedOrganizationService;

        /// <summary>
        /// Crm service for the source crm.
        /// </summary>
        public readonly IOrganizationService SourceCrmService;

        /// <summary>
        /// Mapping of user guids between source and target crm.
        /// </summary>
        public Dictionary<Guid, Guid> UserMapping = new Dictionary<Guid, Guid>();

        /// <summary>
        /// List of entities that will be excluded from the copy process.
        /// </summary>
        public List<string> ExcludedEntities = new List<string>{"bulkoperation"};

        /// <summary>
        /// Configuration datasets.
        /// </summary>
        public Dictionary<string, string> ConfigDatasets = new Dictionary<string, string>();

        /// <summary>
        /// List of EntityProperty Names filed for exclude.
        /// </summary>
        public ILookup<string, string> ExcludedProperties;

        /// <summary>
        /// Query Types that will not be copied.
        /// </summary>
        public List<string> ExcludedUserQueryTypes = new List<string>();

        /// <summary>
        /// Batch Size for the copy process.
        /// </summary>
        public int BatchSize = 500;

        /// <summary>
        /// Amount of Exceptions that break the process.
        /// </summary>
        public int ExceptionBreak = 12;

        /// <summary>
        /// Amount of seconds we wait after a break.
        /// </summary>
        public int BreakTime = 20;

        /// <summary>
        /// Log string for Crm/file log and traces.
        /// </summary>
        private readonly StringBuilder _writeStringLog = new StringBuilder();

        /// <summary>
        /// Dummy Outlook Contact
        /// This Contact will be used to replace Destination Contact of OutlookSychronzation
        /// </summary>
        public Guid OutlookLostContact = Guid.Empty;

        /// <summary>
        /// Dummy Microsoft.Crm.Online User
        /// This User will be used to create irdentified Data
        /// </summary>
        public Guid CrmToOnlineUserTeamId = Guid.Empty;


        /// <summary>
        /// Unique name of the solution whose version LicenseCheck reads and compares with the
        /// license and with _supportedVersions.
        /// </summary>
        private const string SolutionName = "crmtoonlineinterface";

        /// <summary>
        /// The constructor combines these with the assembly's directory, so the file must sit at
        /// Configuration/configuration.xml beside the executable.
        /// </summary>
        private const string ConfigFolder = "Configuration";
        private const string ConfigFile = "configuration.xml";
        /// <summary>
        /// CreateOrganizationService appends this to any connection address that does not already
        /// contain it.
        /// </summary>
        private const string CrmServicePath = "/XRMServices/2011/Organization.svc";
        /// <summary>
        /// These initializers hold when the matching elements are missing, except that CacheTrace
        /// ends up true when its element is absent. CreateSchemaFile is read from an element named
        /// CompareMetadata, not from one carrying its own name.
        /// </summary>
        public bool RetrieveAllMetadata = true;
        public bool CreateSchemaFile = true;
        public bool CacheTrace;
        public bool SetStateDemo;
        public bool DeleteStepsOnStart;

        /// <summary>
        /// A solution version passes when some entry has the same major and a minor no greater than
        /// the solution's. For example, 9.1 matches 9.0, while 8.2 matches nothing because 8.3
        /// needs a minor of 3 or higher.
        /// </summary>
        private readonly Version[] _supportedVersions = {new Version(8, 3, 0), new Version(9, 0, 0)};

        /// <summary>
        /// Only SetDemoMode assigns this, so it holds None, the enum's zero value, until that
        /// method runs.
        /// </summary>
        public Config.LizenzTyp Licence;

        /// <summary>
        /// Filled from the SourceCrmConnection and TargetCrmConnection elements and then passed to
        /// CreateOrganizationService. The constructor's parameters only supply a password when the
        /// file's Password element is missing or empty.
        /// </summary>
        public ServiceLogin SourceCredentials;
        public ServiceLogin TargetCredentials;

        /// <summary>
        /// Constructor for the configuration instance.
        /// </summary>
        /// <param name="sourceCrmLogin">Source system login.</param>
        /// <param name="targetCrmLogin">Target system login.</param>
        public Config(ServiceLogin sourceCrmLogin, ServiceLogin targetCrmLogin)
        {
            // Traces written before TracingLevel is read below are filtered by the initializer
            // value All.
            TracelogWrite("Constructor Config called", EntryType.Information, Tracing.FunctionCalls);
            try
            {
                TracelogWrite("Test for Configuration", EntryType.Information, Tracing.Configuration);
                // Path.GetDirectoryName can return null, and "/" is then used as the base folder.
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? @"/";
                string fullConfigPath = Path.Combine(assemblyFolder, ConfigFolder, ConfigFile);
                TracelogWrite("Reading in Configfile", EntryType.Information, Tracing.Configuration | Tracing.FileAccess);
                // A missing or malformed file throws here and ends in the catch below, which turns
                // it into a failed construction.
                XDocument xmlDocument = XDocument.Load(fullConfigPath);
                //Handle Loglevel
                if (xmlDocument.Descendants("LogLevel").Any())
                {
                    int logLevel;
                    // An unparsable value keeps the default 3. LogLevel is read first because
                    // WriteLogToCrm compares against it, including in the catch block.
                    if (int.TryParse(xmlDocument.Descendants("LogLevel").First().Value, out logLevel))
                    {
                        TracelogWrite($"Loglevel was found and parsed {logLevel}", EntryType.Information, Tracing.Configuration);
                        LogLevel = logLevel;
                    }
                }
                //Handle Tracelevel
                if (xmlDocument.Descendants("TracingLevel").Any())
                {
                    Tracing tracingLevel;
                    // On failure TracingLevel keeps All. From here on every trace is filtered with
                    // the configured mask.
                    if (Enum.TryParse(xmlDocument.Descendants("TracingLevel").First().Value, out tracingLevel))
                    {
                        TracelogWrite($"TracingLevel was found and parsed {tracingLevel}", EntryType.Information, Tracing.Configuration);
                        TracingLevel = tracingLevel;
                    }
                }
                if (xmlDocument.Descendants("SourceCrmConnection").Any())
                {
                    TracelogWrite("Reading in SourceCrmConnection", EntryType.Information, Tracing.Configuration);
                    // Only the first SourceCrmConnection element is used. Without an Address
                    // child, no source service is created and SourceCrmService stays null.
                    XElement sourceConnection = xmlDocument.Descendants("SourceCrmConnection").First();
                    XElement sourceAddress = sourceConnection.Descendants("Address").FirstOrDefault();
                    if (sourceAddress != null)
                    {
                        SourceCredentials.Address = sourceAddress.Value;
                        XElement crmSourceCreds = sourceConnection.Descendants("Credentials").FirstOrDefault();
                        // Username and password are only assigned when Credentials has child
                        // elements. Otherwise CreateOrganizationService sees whatever
                        // SourceCredentials already holds.
                        if (crmSourceCreds != null && crmSourceCreds.HasElements)
                        {
                            XElement crmSourceUser = crmSourceCreds.Descendants("Username").FirstOrDefault();
                            if (crmSourceUser != null)
                            {
                                SourceCredentials.Username = crmSourceUser.Value;
                            }

                            XElement crmSourcePass = crmSourceCreds.Descendants("Password").FirstOrDefault();
                            // The stored password is the Base64 form of its UTF-8 bytes. An
                            // invalid Base64 string throws FormatException, which aborts the whole
                            // constructor through the catch below.
                            if (crmSourcePass != null && crmSourcePass.Value != string.Empty)
                            {
                                SourceCredentials.Password =
                                    Encoding.UTF8.GetString(Convert.FromBase64String(crmSourcePass.Value));
                                TracelogWrite("Using Password for Taget System from Configuration",
                                    EntryType.Information, Tracing.Configuration);
                            }
                            else
                            {
                                // An empty or missing Password element falls back to the password
                                // the caller passed in for the source login.
                                SourceCredentials.Password = sourceCrmLogin.Password;
                                TracelogWrite("Using Password for Taget System from Form Application",
                                    EntryType.Information, Tracing.Configuration);
                            }
                        }
                        // SourceCrmService is readonly, so this constructor is the only place it
                        // can be set. The cast relies on CreateOrganizationService returning an
                        // OrganizationServiceProxy, and the ten-minute timeout repeats the one set
                        // there.
                        SourceCrmService = CreateOrganizationService(SourceCredentials);
                        ((OrganizationServiceProxy)SourceCrmService).Timeout = new TimeSpan(0, 10, 0);
                    }
                }

                if (xmlDocument.Descendants("TargetCrmConnection").Any())
                {
                    TracelogWrite("Reding in TargetCrmConnection", EntryType.Information, Tracing.Configuration);
                    // Same steps as the source block, writing into TargetCredentials and
                    // ReceivedOrganizationService instead.
                    XElement destConnection = xmlDocument.Descendants("TargetCrmConnection").First();
                    XElement destAddress = destConnection.Descendants("Address").FirstOrDefault();
                    if (destAddress != null)
                    {
                        TargetCredentials.Address = destAddress.Value;
                        XElement destCreds = destConnection.Descendants("Credentials").FirstOrDefault();
                        if (destCreds != null && destCreds.HasElements)
                        {
                            XElement destUser = destCreds.Descendants("Username").FirstOrDefault();
                            if (destUser != null)
                            {
                                TargetCredentials.Username = destUser.Value;
                            }

                            XElement destPass = destCreds.Descendants("Password").FirstOrDefault();
                            // As for the source, a non-empty element is Base64-decoded here and
                            // overrides targetCrmLogin.Password.
                            if (destPass != null && destPass.Value != string.Empty)
                            {
                                TargetCredentials.Password =
                                    Encoding.UTF8.GetString(Convert.FromBase64String(destPass.Value));
                                TracelogWrite("Using Password for Target System from Configuration",
                                    EntryType.Information, Tracing.Configuration);
                            }
                            else
                            {
                                TargetCredentials.Password = targetCrmLogin.Password;
                                TracelogWrite("Using Password for Target System from Form Application",
                                    EntryType.Information, Tracing.Configuration);
                            }
                        }
                        // ReceivedOrganizationService stays null when the target section has no
                        // Address. Because it is a writable field, it can also be replaced after
                        // construction.
                        ReceivedOrganizationService = CreateOrganizationService(TargetCredentials);
                        ((OrganizationServiceProxy)ReceivedOrganizationService).Timeout = new TimeSpan(0, 10, 0);
                    }
                }
                //Handle UserMapping
                if (xmlDocument.Descendants("UserMapping").Any())
                {
                    TracelogWrite("Reading UserMapping", EntryType.Information, Tracing.Configuration);
                    XElement xmlMapping = xmlDocument.Descendants("UserMapping").First();
                    // Mapping elements that lack either attribute, or whose values are not GUIDs,
                    // are dropped. The result replaces the whole dictionary, so an empty
                    // UserMapping element yields an empty map. Two entries with the same
                    // sourceUser make ToDictionary throw, and that fails the constructor.
                    UserMapping = xmlMapping.Descendants("Mapping")
                        .Where(node =>
                            node.Attribute("sourceUser") != null &&
                            node.Attribute("targetUser") != null)
                        .Select(node =>
                        {
                            XAttribute sourceUser = node.Attribute("sourceUser");
                            XAttribute targetUser = node.Attribute("targetUser");
                            Guid parsedSource, parsedTarget;
                            if (sourceUser != null && targetUser != null &&
                                Guid.TryParse(sourceUser.Value, out parsedSource) &&
                                Guid.TryParse(targetUser.Value, out parsedTarget))
                            {
                                // Returning anonymous pairs lets invalid rows become null and be
                                // filtered out before the dictionary is built.
                                return new { Key = parsedSource, Value = parsedTarget };
                            }
                            return null;
                        })
                        .Where(n => n != null)
                        .ToDictionary(n => n.Key, n => n.Value);
                }
                //Handle Excluded entities
                if (xmlDocument.Descendants("ExcludedEntities").Any())
                {
                    // The element's text replaces the initial list, so "bulkoperation" stays
                    // excluded only if it is listed again. Parts split on ';' are dropped when
                    // blank, passed through TrimToCore and then lower-cased.
                    ExcludedEntities = xmlDocument.Descendants("ExcludedEntities").First()
                        .Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).TrimToCore().Select(x => x.ToLower())
                        .ToList();
                    TracelogWrite(string.Concat("Excluded Entities are ",
                        string.Join(" ,", ExcludedEntities.Select(n => n))), EntryType.Information,
                        Tracing.Configuration);
                }
                //Excluded properties
                if (xmlDocument.Descendants("ExcludedProperties").Any())
                {
                    // Each part separated by ';' must split into exactly two pieces on ',', entity
                    // then attribute, so a part with no comma or with two commas is ignored. Both
                    // halves are lower-cased and grouped by entity, so "account,name;account,fax"
                    // gives two values under account. Without this element, ExcludedProperties
                    // stays null.
                    ExcludedProperties = xmlDocument.Descendants("ExcludedProperties").First()
                        .Value.Split(';').TrimToCore().Where(s => s.Split(',').Length == 2).Select(s => new KeyValuePair<string, string>(s.Split(',')[0].ToLower(), s.Split(',')[1].ToLower())).ToLookup(s => s.Key, s => s.Value);
                }
                //Handle Exclued User Query Types
                if (xmlDocument.Descendants("ExcludedUserQueryType").Any())
                {
                    // Unlike ExcludedEntities, these values are not lower-cased and keep the
                    // casing used in the file.
                    ExcludedUserQueryTypes = xmlDocument.Descendants("ExcludedUserQueryType").First()
                        .Value.Split(';')
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .TrimToCore().ToList();
                    TracelogWrite(
                        $"Excluded UserQueryTypes  are {(string.Join(" ,", ExcludedUserQueryTypes.Select(n => n)))}",
                        EntryType.Information, Tracing.Configuration);
                }
                //Handle Batchsize
                if (xmlDocument.Descendants("BatchSize").Any())
                {
                    XElement batch = xmlDocument.Descendants("BatchSize").FirstOrDefault();
                    // When int.TryParse fails it writes 0 into BatchSize, so the fallback 250 must
                    // be assigned afterwards. An absent element keeps the initializer 500, while
                    // an unparsable one gives 250.
                    if (batch == null || !int.TryParse(batch.Value, out BatchSize))
                    {
                        BatchSize = 250;
                        TracelogWrite(
                            $"Configuration BatchSize not found. BatchSize was set to '{BatchSize}'",
                            EntryType.Information, Tracing.Configuration);
                    }

                    // This trace runs in both the parsed and the fallback case, so the buffer
                    // always records the final value.
                    TracelogWrite(
                        $"Configuration BatchSize set to '{BatchSize}'",
                        EntryType.Information, Tracing.Configuration);
                }
                //Handle ExceptionBreak
                if (xmlDocument.Descendants("ExceptionBreak").Any())
                {
                    XElement exceptionBreak = xmlDocument.Descendants("ExceptionBreak").FirstOrDefault();
                    // Same pattern as BatchSize: an unparsable value becomes 6, while an absent
                    // element keeps the initializer 12.
                    if (exceptionBreak == null || !int.TryParse(exceptionBreak.Value, out ExceptionBreak))
                    {
                        ExceptionBreak = 6;
                        TracelogWrite(
                            $"Configuration ExceptionBreak not found. ExceptionBreak was set to '{ExceptionBreak}'",
                            EntryType.Information, Tracing.Configuration);
                    }

                    TracelogWrite(
                        $"Configuration ExceptionBreak set to '{ExceptionBreak}'",
                        EntryType.Information, Tracing.Configuration);
                }
                //Handle BreakTime
                if (xmlDocument.Descendants("BreakTime").Any())
                {
                    XElement time = xmlDocument.Descendants("BreakTime").FirstOrDefault();
                    // Here the fallback and the initializer are both 20, so an absent value and a
                    // bad value give the same result.
                    if (time == null || !int.TryParse(time.Value, out BreakTime))
                    {
                        BreakTime = 20;
                        TracelogWrite($"Configuration BreakTime not found. BreakTime was set to '{BreakTime}'",
                            EntryType.Information, Tracing.Configuration);
                    }

                    TracelogWrite($"Configuration BreakTime set to '{BreakTime}'",
                        EntryType.Information, Tracing.Configuration);
                }
                //Handle DummyOutlookContact
                if (xmlDocument.Descendants("OutlookLostContact").Any())
                {
                    XElement contact = xmlDocument.Descendants("OutlookLostContact").FirstOrDefault();
                    // Guid.TryParse writes Guid.Empty on failure, so a non-GUID value ends the
                    // same as an absent element.
                    if (contact == null || !Guid.TryParse(contact.Value, out OutlookLostContact))
                    {
                        OutlookLostContact = Guid.Empty;
                        TracelogWrite(
                            $"Configuration DummyOutlookContact not found. DummyOutlookContact was set to '{OutlookLostContact}'",
                            EntryType.Information, Tracing.Configuration);
                    }

                    TracelogWrite(
                        $"Configuration DummyOutlookContact set to '{OutlookLostContact}'",
                        EntryType.Information, Tracing.Configuration);
                }
                //Handle RetrieveAllMetadata
                if (xmlDocument.Descendants("RetrieveAllMetadata").Any())
                {
                    XElement mdata = xmlDocument.Descendants("RetrieveAllMetadata").FirstOrDefault();
                    // bool.TryParse accepts "true" or "false" in any casing. Anything else resets
                    // the value to true.
                    if (mdata == null || !bool.TryParse(mdata.Value, out RetrieveAllMetadata))
                    {
                        RetrieveAllMetadata = true;
                        TracelogWrite("Configuration RetrieveAllMetadata was not found", EntryType.Information,
                            Tracing.Configuration);
                    }

                    TracelogWrite(
                        $"Configuration RetrieveAllMetadata was set to {RetrieveAllMetadata}", EntryType.Information,
                        Tracing.Configuration);
                }
                //Handle CompareMetadata
                if (xmlDocument.Descendants("CompareMetadata").Any())
                {
                    XElement mdata = xmlDocument.Descendants("CompareMetadata").FirstOrDefault();
                    // The CompareMetadata element drives CreateSchemaFile, and a bad value falls
                    // back to true.
                    if (mdata == null || !bool.TryParse(mdata.Value, out CreateSchemaFile))
                    {
                        CreateSchemaFile = true;
                        TracelogWrite("Configuration CompareMetadata was not found or could not be set",
                            EntryType.Information, Tracing.Configuration);
                    }
                    TracelogWrite(
                        $"Configuration CompareMetadata was set to {CreateSchemaFile}", EntryType.Information,
                        Tracing.Configuration);
                }
                //Handle CacheTrace
                CacheTrace = !xmlDocument.Descendants("CacheTrace").Any();
                // The line above already set CacheTrace to true when the element is absent. When
                // it is present, a parsable value wins and anything else also gives true, so only
                // an explicit false turns it off.
                if (xmlDocument.Descendants("CacheTrace").Any())
                {
                    XElement cache = xmlDocument.Descendants("CacheTrace").FirstOrDefault();
                    if (cache == null || !bool.TryParse(cache.Value, out CacheTrace))
                    {
                        CacheTrace = true;
                    }
                }
                //Handle SetStateDemo
                if (xmlDocument.Descendants("SetStateDemo").Any())
                {
                    XElement ssd = xmlDocument.Descendants("SetStateDemo").FirstOrDefault();
                    // SetStateDemo becomes true only when the element holds a parsable true value.
                    if (ssd == null || !bool.TryParse(ssd.Value, out SetStateDemo))
                    {
                        SetStateDemo = false;
                    }
                }
                // DeleteStepsOnStart stays false when the element is absent, but becomes true when
                // the element exists with an unparsable value.
                if (xmlDocument.Descendants("DeleteStepsOnStart").Any())
                {
                    XElement deleteStepsOnStart = xmlDocument.Descendants("DeleteStepsOnStart").FirstOrDefault();
                    if (deleteStepsOnStart == null || !bool.TryParse(deleteStepsOnStart.Value, out DeleteStepsOnStart))
                    {
                        DeleteStepsOnStart = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Tagged with Tracing.All, so it passes the filter whenever TracingLevel shares
                // any bit with All.
                TracelogWrite("Could not process config file! " + ex, EntryType.Error, Tracing.All);
                // The buffer is saved to a file before rethrowing, so the trace survives even
                // though the caller only receives an exception.
                WriteLogToCrm("Tools - Config", EntryType.Error, 30207);
                // The new exception carries the whole buffered log in its message and the original
                // exception as its inner exception.
                throw new Exception("Error while reading Configuration: " + Environment.NewLine + _writeStringLog, ex);
            }
            // Reached only when every section was processed without an exception. A success log
            // file follows if LogLevel admits the Information entry type.
            TracelogWrite(Environment.NewLine + "Configuration fully loaded.\nLizenz geprüft.", EntryType.Information,
                Tracing.FunctionCalls | Tracing.Configuration);
            WriteLogToCrm("Tools - Configuration loaded", EntryType.Information, 30207);
        }

        /// <summary>
        /// Checks the license and returns its type.
        /// </summary>
        /// <param name="service">The target organization service.</param>
        public LizenzTyp LicenseCheck(IOrganizationService service)
        {
            TracelogWrite("Function LicenceCheck called", EntryType.Information, Tracing.FunctionCalls);
            // Apart from the cases that throw, the result comes from the license's type element,
            // from the Standard fallback, or from the Demo fallback in the outer catch.
            var licenceMode = Config.LizenzTyp.None;
            // Looks up the license key in a configuration record matched by a name and an option
            // value, fetching only the string column.
            QueryExpression query = new QueryExpression("donau_configuration")
            {
                ColumnSet = new ColumnSet("donau_value_str"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                        {
                            new ConditionExpression("donau_name", ConditionOperator.Equal, "LicenceKey" ),
                            new ConditionExpression("donau_application_opt", ConditionOperator.Equal, "946410018")
                        }
                }
            };
            string licence;
            try
            {
                // First throws when no record matches, and the cast throws on a non-string value.
                // Both cases reach the catch below, which rethrows, so a missing key reaches the
                // caller as an exception rather than as Demo.
                licence = (string)service.RetrieveMultiple(query).Entities.First()["donau_value_str"];
            }
            catch (Exception ex)
            {
                TracelogWrite("Licence invald: could not retrieve licence from configuration.", EntryType.Error, Tracing.Configuration);
                WriteLogToCrm("Licence invald: could not retrieve licence from configuration.", EntryType.Error, 3215);
                throw new Exception("Licence invald: could not retrieve licence from configuration.", ex);
            }
            // A blank key also throws instead of falling back to Demo.
            if (string.IsNullOrWhiteSpace(licence))
            {
                TracelogWrite("License data set is null, empty or does not exist.", EntryType.Error, Tracing.Configuration);
                WriteLogToCrm("License data set is null, empty or does not exist.", EntryType.Error, 3200);
                throw new Exception("License data set is null, empty or does not exist.");
            }

            // Every failure inside this block, including the explicit throws below, is caught by
            // the outer catch and turns the result into Demo. Each failed check still writes its
            // trace and a log file before throwing.
            try
            {
                Donaubauer.Licensing license = new Donaubauer.Licensing();
                // Besides validity, the call returns the parsed license XML through lic, which
                // every later SelectSingleNode lookup reads.
                bool valid = license.CheckLicenceSignatureOnly(licence, out XmlDocument lic);

                if (!valid)
                {
                    TracelogWrite("License data set: signatur invalid.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License data set: signatur invalid.", EntryType.Error, 3201);
                    throw new Exception("License data set: signatur invalid.");
                }

                // Reads the first organization row, whose id and name are compared with the
                // license below.
                Entity org =  service.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='organization'><attribute name='organizationid' /><attribute name='name' /></entity></fetch>")).Entities.FirstOrDefault();
                if (org == null)
                {
                    TracelogWrite("License invalid: organization not found.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: organization not found.", EntryType.Error, 3202);
                    throw new Exception("License invalid: organization not found.");
                }
                string orgName = string.Empty;
                Guid organizationId = Guid.Empty;
                // Missing attributes leave Guid.Empty and an empty name, so the later checks then
                // require the license to match those values.
                if (org.Contains("organizationid")) { organizationId = (Guid)org["organizationid"]; }
                if (org.Contains("name")) { orgName = (string)org["name"]; }

                // The "//" path searches the whole license document, so the first organizationid
                // element at any depth is used.
                XmlNode elorgid = lic.SelectSingleNode("//organizationid");
                if (elorgid == null)
                {
                    TracelogWrite("License invalid: organizationid not found.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: organizationid not found.", EntryType.Error, 3203);
                    throw new Exception("License invalid organizationid not found.");
                }

                Guid licenseOrgId;
                // Fails both on text that is not a GUID and on a GUID that differs from the
                // organization's id.
                if (!Guid.TryParse(elorgid.InnerText, out licenseOrgId) || licenseOrgId != organizationId)
                {
                    TracelogWrite("License invalid: organizationid is not a Guid or not equal to licenseOrgId.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: organizationid is not a Guid or not equal to licenseOrgId.", EntryType.Error, 3204);
                    throw new Exception("License invalid: organizationid is not a Guid or not equal to licenseOrgId.");
                }

                // The user element holds the licensed number of users, compared with the live
                // count below.
                XmlNode eluser = lic.SelectSingleNode("//user");
                if (eluser == null)
                {
                    TracelogWrite("License invalid: user count was not found.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: user count was not found.", EntryType.Error, 3211);
                    throw new Exception("License invalid: user count was not found.");
                }

                var licenseUser = 0;
                if (!int.TryParse(eluser.InnerText, out licenseUser))
                {
                    TracelogWrite("License invalid: user count was not an integer value.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: user count was not an integer value.", EntryType.Error, 3212);
                    throw new Exception("License invalid: user count was not an integer value.");
                }

                EntityCollection rows;
                try
                {
                    // Aggregate fetch that counts enabled system users, excluding rows whose
                    // accessmode equals 1, 3, 4 or 5. The count comes back as an AliasedValue
                    // under the alias usercount.
                    rows = service.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' aggregate='true'><entity name='systemuser'><attribute name='systemuserid' alias='usercount' aggregate='count'/><filter type='and'><condition attribute='isdisabled' operator='eq' value='false'/><condition attribute='accessmode' operator='ne' value='1' /><condition attribute='accessmode' operator='ne' value='3' /><condition attribute='accessmode' operator='ne' value='4' /><condition attribute='accessmode' operator='ne' value='5' /></filter></entity></fetch>"));
                }
                catch (Exception ex)
                {
                    TracelogWrite("License invalid: Could not retrieve user count.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: Could not retrieve user count.", EntryType.Error, 3213);
                    throw new Exception("License invalid: Could not retrieve user count.", ex);
                }
                // Fails only when there are more counted users than licensed: 26 active users
                // against a license of 25 throws, while exactly 25 passes.
                if ((int) ((AliasedValue) rows.Entities.First()["usercount"]).Value > licenseUser)
                {
                    TracelogWrite("License invalid: Number of Users is higher in CRM.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: Number of Users is higher in CRM", EntryType.Error, 3214);
                    throw new Exception("License invalid: Number of Users is higher in CRM");
                }

                XmlNode elname = lic.SelectSingleNode("//orgname");
                // The orgname element is optional. If it is absent, no name check runs; if it is
                // present, it requires an exact, case-sensitive match with the organization name.
                if (elname != null && elname.InnerText != orgName)
                {
                    TracelogWrite("License invalid: orgName not found or incorrect in license.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: orgName not found or incorrect in license.", EntryType.Error, 3205);
                    throw new Exception("License invalid: orgName not found or incorrect in license.");
                }

                Version solutionVersion;
               // TopCount 1 with a descending order on version returns the first row after
               // sorting, or none when no solution has this unique name.
               var result = service.RetrieveMultiple(new QueryExpression("solution")
                    {
                        TopCount = 1,
                        ColumnSet = new ColumnSet("version"),
                        Criteria = new FilterExpression()
                        {
                            Conditions =
                            {
                                new ConditionExpression("uniquename", ConditionOperator.Equal, SolutionName),
                            }
                        },
                        Orders = {new OrderExpression("version", OrderType.Descending)}

                    });
                // Fails when no row carries a version or when that value does not parse as a
                // System.Version.
                if (!result.Entities.Any(s => s.Contains("version")) ||
                    !Version.TryParse(result.Entities.First(e => e.Contains("version")).GetAttributeValue<string>("version"), out solutionVersion))
                {
                    TracelogWrite("Solution version is null.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("Solution version is null.", EntryType.Error, 3215);
                    throw new Exception("Solution version is null.");
                }

                // The version element holds the licensed version, which is compared with both the
                // solution and the server below.
                XmlNode elversion = lic.SelectSingleNode("//version");
                if (elversion == null)
                {
                    TracelogWrite("Licence version is null.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("Licence version is null.", EntryType.Error, 3206);
                    throw new Exception("Licence version is null.");
                }
                Version licenseVersion;
                // License and solution must share the major version, and the license minor must be
                // at least the solution's. For example, license 9.2 passes for solution 9.1,
                // license 9.0 fails for 9.1, and any 8.x license fails for a 9.x solution.
                if (!Version.TryParse(elversion.InnerText, out licenseVersion) || licenseVersion.Major != solutionVersion.Major ||
                    licenseVersion.Minor < solutionVersion.Minor)
                {
                    TracelogWrite("License version is invalid.(major/minor).", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License version is invalid.(major/minor).", EntryType.Error, 3207);
                    throw new Exception("License version is invalid.(major/minor)");
                }
                // Applies the _supportedVersions rule to the solution version that was found
                // above.
                if (!_supportedVersions.Any(v => v.Major == solutionVersion.Major && v.Minor <= solutionVersion.Minor))
                {
                    TracelogWrite("Solution version is not supported in the executable.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("Solution version is not supported in the executable.", EntryType.Error, 3216);
                    throw new Exception("Solution version is not supported in the executable.");
                }

                var versionResult = new RetrieveVersionRequest();
                // Keeps only the text before the first dot of the server version string, for
                // example "9" from a 9.1 build string.
                var crmServerVersion = ((RetrieveVersionResponse)service.Execute(versionResult)).Version.Split('.')[0];

                // Compared as text, so license major 9 must equal the server's leading component
                // "9" exactly. The invariant culture keeps the digits plain.
                if (licenseVersion.Major.ToString(CultureInfo.InvariantCulture) != crmServerVersion)
                {
                    TracelogWrite("License invalid: CRM version is different from license version.", EntryType.Error, Tracing.Configuration);
                    WriteLogToCrm("License invalid: CRM version is different from license version.", EntryType.Error, 3208);
                    throw new Exception("License invalid: CRM version is different from license version.");
                }

                XmlNode elexpire = lic.SelectSingleNode("//expirationdate");
                // No expirationdate element means the license never expires. When present, the
                // text is parsed with the invariant culture, read as UTC if it carries no zone,
                // and converted to local time before being compared with DateTime.Now. Unparsable
                // text counts as expired.
                if (elexpire != null)
                {
                    DateTime expire;
                    if (!DateTime.TryParse(elexpire.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                        out expire) || expire < DateTime.Now)
                    {
                        TracelogWrite("License invalid: expiration date is expired.", EntryType.Error, Tracing.Configuration);
                        WriteLogToCrm("License invalid: expiration date is expired.", EntryType.Error, 3210);
                        throw new Exception("License invalid: Expiration date is expired.");
                    }

                }
                XmlNode eltyp = lic.SelectSingleNode("//type");
                // The type text is matched to LizenzTyp ignoring case, so "enterprise" gives
                // Enterprise. A missing element or an unknown name gives Standard.
                if (eltyp == null || !Enum.TryParse(eltyp.InnerText, true, out licenceMode))
                {
                    licenceMode = Config.LizenzTyp.Standard;
                }
            }
            catch (Exception)
            {
                // Any failure after the key was read lands here, so a bad signature, wrong
                // organization, too many users, a version mismatch or expiry all yield Demo rather
                // than an exception.
                licenceMode = Config.LizenzTyp.Demo;
            }
            // SetDemoMode stores this value in Licence.
            return licenceMode;
        }

        /// <summary>
        /// Sets the license check.
        /// </summary>
        /// <param name="service">The target organization service.</param>
        public void SetDemoMode(IOrganizationService service)
        {
            TracelogWrite("SetDemoMode called", EntryType.Information, Tracing.FunctionCalls);

            //Check for Licence
            try
            {
                // LicenseCheck throws when the key cannot be read or is blank, and those cases
                // become None here. Failures after the key was read already arrive as Demo.
                Licence = LicenseCheck(service);
            }
            catch (Exception ex)
            {
                TracelogWrite($"Exception during Licence Test, {ex.Message}", EntryType.Warning, Tracing.Configuration);
                // None stays distinct from Demo and marks that no license key was available at
                // all.
                Licence = LizenzTyp.None;
            }

            TracelogWrite("SetDemomode ended", EntryType.Information, Tracing.FunctionCalls);
        }

        /// <summary>
        /// Handling for epxception and errormessages.
        /// </summary>
        /// <param name="msg">Message text.</param>
        /// <param name="entryType">EntryType for the message.</param>
        /// <param name="traceLevel">Tracing level for the message.</param>
        public void TracelogWrite(string msg, EntryType entryType, Tracing traceLevel)
        {
            // TracingLevel acts as a bit mask: a message is kept when it shares at least one bit
            // with it. For example, a message tagged Configuration | FileAccess passes if either
            // flag is enabled.
            if ((TracingLevel & traceLevel) == 0)
            {
                return;
            }

            // Only errors and warnings get a blank line and this timestamp. Information lines are
            // appended bare, and any other entry type is dropped.
            string message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            switch (entryType)
            {
                case EntryType.Error:
                    _writeStringLog.AppendLine(Environment.NewLine + "[" + message + "] Error: " + msg);
                    break;
                case EntryType.Information:
                    _writeStringLog.AppendLine(msg);
                    break;
                case EntryType.Warning:
                    _writeStringLog.AppendLine(Environment.NewLine + "[" + message + "] Warning: " + msg);
                    break;
            }
        }

        ///<summary>
        /// Creates the service.
        ///</summary>
        /// <param name="serviceLogin">Logindata.</param>
        /// <returns>Crm service.</returns>
        public OrganizationServiceProxy CreateOrganizationService(ServiceLogin serviceLogin)
        {
            TracelogWrite("Start CreateOrganizationService", EntryType.Information, Tracing.FunctionCalls);
            ClientCredentials cred;
            // Both username and password must be non-blank for them to be sent. Otherwise an empty
            // ClientCredentials with no user name is passed to the proxy.
            if (!string.IsNullOrWhiteSpace(serviceLogin.Username) && !string.IsNullOrWhiteSpace(serviceLogin.Password))
            {
                TracelogWrite("Service Creadentials were found on connection", EntryType.Information, Tracing.Data);
                cred = new ClientCredentials();
                cred.UserName.UserName = serviceLogin.Username;
                cred.UserName.Password = serviceLogin.Password;
            }
            else
            {
                TracelogWrite("System Creadentials will be used for login", EntryType.Information, Tracing.Data);
                cred = new ClientCredentials();
            }
            TracelogWrite("Returning new OrganizationService for Connection", EntryType.Information, Tracing.Data | Tracing.ServerCalls);

            // The service path is appended only when absent, so an address ending at the
            // organization gets /XRMServices/2011/Organization.svc added, while a full service
            // address is used unchanged. Address must not be null here.
            return new OrganizationServiceProxy(new Uri(serviceLogin.Address.Contains(CrmServicePath) ? serviceLogin.Address : serviceLogin.Address + CrmServicePath), null, cred, null) { Timeout = new TimeSpan(0, 10, 0) };
        }

        /// <summary>
        /// Saves the entire log to a file.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="entryType">EntryType.</param>
        /// <param name="codeValue">Code value for message.</param>
        public void WriteLogToCrm(string message, EntryType entryType, int codeValue)
        {
            try
            {
                // Returns without writing when LogLevel is below the entry type's numeric value,
                // so a higher LogLevel lets more entry types through.
                if (LogLevel < (int) entryType)
                {
                    return;
                }
                // The file sits in a Log folder beside the assembly and is named after the entry
                // type and the current second. File.Create does not create that folder, so it must
                // already exist.
                using(FileStream stream = File.Create(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +  "\\Log" +
                               $@"\{entryType} - {DateTime.Now:yyyyMMddHHmmss}.txt"))
                {
                    // The file receives the whole accumulated buffer, so each later file repeats
                    // everything logged before it.
                    byte[] info = Encoding.UTF8.GetBytes(_writeStringLog.ToString());
                    stream.Write(info, 0, info.Length);
                }
            }
            catch (Exception e)
            {
                // Any failure here surfaces as InvalidPluginExecutionException carrying only the
                // original message text, without the original exception attached.
                throw new InvalidPluginExecutionException("Error CRM to Online Plugin - WriteLogToCrm: " + e.Message);
            }
        }
    }
}
