/*
 * Supports work between a source and a target Dynamics CRM organization. It holds the entity-name
 * tables and per-entity attribute rules, builds the QueryExpression objects used to read records,
 * and keeps run state in a Log folder and a Configuration folder beside the executable. The
 * constructor creates those folders and sets the static LogPath and ConfigPath before it loads
 * mapping.xml into EntityMapping, so every file method depends on that having run. All tracing
 * goes through TracelogWrite, which filters by the configured level and either buffers text or
 * writes it straight to a size-rotated log file; FinishWrite flushes the buffer and closes the
 * file at the end. The mapping, cascade and workflow files are written by one method and read back
 * by another, so each pair must keep the same line or element format.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Description;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Action = System.Action;
using File = System.IO.File;

namespace CrmToOnlineExecutable
{
    /// <summary>
    /// One instance carries the settings, the shared trace output, the error list and the
    /// source-to-target id map; the static attribute dictionaries are shared by all instances and
    /// feed the query builders below.
    /// </summary>
    public class Tools
    {
        public static Tools Tool;
        /// <summary>
        /// Set by CreateDirectories. Because they are static, every instance and every file method
        /// resolves its files against the same two folders.
        /// </summary>
        public static string ConfigPath;
        public static string LogPath;

        /// <summary>
        /// TracelogWrite reads TracingLevel and CacheTrace from this object on every call, so it
        /// must be assigned before anything is traced; the constructor sets it before
        /// ReadInConfiguration runs.
        /// </summary>
        public  Config                Configuration;
        public  Version               SourceVersion;
        public  Version               TargetVersion;
        public  Guid                  TargetDefaultUserId;
        public  Guid                  SourceDefaultUserId;
        public  StringBuilder         WriteStringLog = new StringBuilder();
        /// <summary>
        /// Failed requests collected during a run; WriteErrors turns each entry into one CSV row
        /// using its time stamp, request name, item reference and fault.
        /// </summary>
        public  List<ResponseTupel>   Errors         = new List<ResponseTupel>();
        /// <summary>
        /// Holds trace text while Configuration.CacheTrace is on. It is only touched under the lock
        /// in TracelogWrite, and it is flushed to the file once it passes 1,000,000 characters or
        /// when FinishWrite runs.
        /// </summary>
        private readonly StringBuilder _traceBuilder = new StringBuilder();

        /// <summary>
        /// Current trace file. It is null before the first write and after CloseStream, and it is
        /// replaced by a new file once the current one grows past 104857600 bytes (100 MiB).
        /// </summary>
        private FileWriter _writer;
        /// <summary>
        /// CreateOrganizationService appends this path to any service address that does not already
        /// contain it.
        /// </summary>
        private const string CrmServicePath = "/XRMServices/2011/Organization.svc";

        /// <summary>
        /// Constructor
        /// Creates needed directories and reads in Configuration
        /// </summary>
        /// <param name="settings"></param>
        public Tools(Config settings)
        {
            // Must run first, because it sets the static ConfigPath that ReadInConfiguration uses
            // to find mapping.xml.
            CreateDirectories();
            Configuration = settings;
            // Field initializers run before this body, so EntityMapping already holds an empty
            // dictionary here. It is replaced by the saved pairs only when mapping.xml exists;
            // otherwise it stays empty.
            ReadInConfiguration();
        }

        public string[] StepGuids = {"39bc5e53-69cd-e011-b6a4-00155d007813", "ab76f861-6ccd-e011-b6a4-00155d007813", "0c6696db-56b5-e611-80ea-00155d00f36f"};

        #region Entities
        public List<string> DefaultEntitiesForDelete = new List<string>();
        public List<string> ExcludedRelationships = new List<string>{ "listmember", "campaignitem" };
        /// <summary>
        /// Built-in entity names in a fixed order, with each header type listed before its line
        /// type (quote before quotedetail, salesorder before salesorderdetail). GetCustomEntities
        /// builds its own list and does not add to this one.
        /// </summary>
        public  List<string> Entities = new List<string> {"transactioncurrency", "businessunit",
                                                                "uomschedule", "uom",  "territory",
                                                                "discounttype", "discount", "pricelevel",
                                                                "subject", "product", "productpricelevel",
                                                                "constraintbasedgroup", "resourcespec",
                                                                "service", "teamtemplate", "team", "equipment",
                                                                "lead", "contact", "account", "opportunity", "opportunityproduct", "competitor",
                                                                "incident", "quote", "quotedetail", "salesorder", "salesorderdetail", "invoice", "invoicedetail",
                                                                "list", "campaign", "customeraddress",
                                                                "task", "appointment", "phonecall", "letter", "fax", "recurringappointmentmaster", "email",
                                                                "campaignactivity", "campaignresponse", "serviceappointment"};

        /// <summary>
        /// GetCustomEntities appends these names after the custom entity names, so they always end
        /// that list, with systemuser last.
        /// </summary>
        private readonly List<string> _postCustomEntityList = new List<string>
            { "userquery",  "userqueryvisualization", "userform", "connectionrole", "connection", "annotation", "systemuser" };
        /// <summary>
        /// Holds the same names as Entities, but here opportunityproduct, quotedetail,
        /// salesorderdetail and invoicedetail each come before their parent type, and
        /// opportunityproduct also comes before opportunity.
        /// </summary>
        public  List<string> UpdateEntities = new List<string> {"transactioncurrency", "businessunit",
                                                                "uomschedule", "uom",  "territory",
                                                                "discounttype", "discount", "pricelevel",
                                                                "subject", "product", "productpricelevel",
                                                                "constraintbasedgroup", "resourcespec",
                                                                "service", "teamtemplate", "team", "equipment",
                                                                "lead", "contact", "account", "opportunityproduct", "opportunity",  "competitor",
                                                                "incident", "quotedetail", "quote", "salesorderdetail", "salesorder", "invoicedetail", "invoice",
                                                                "list", "campaign", "customeraddress",
                                                                "task", "appointment", "phonecall", "letter", "fax", "recurringappointmentmaster", "email",
                                                                "campaignactivity", "campaignresponse", "serviceappointment"};

        public List<string> AllowedLookupEntities = new List<string> {"systemuser", "activitypointer", "plugintype", "organization"};

        /// <summary>
        /// Per entity, the attribute names recorded as differing between versions; the only entry
        /// is transactioncurrency with currencysymbol.
        /// </summary>
        public readonly Dictionary<string, string[]> VersionDifferentAttributes = new Dictionary<string, string[]>
        {
            { "transactioncurrency",    new [] { "currencysymbol" } }
        };
        #endregion
        #region Attributes
        /// <summary>
        /// Attributes that are always added to a query's column set, even when the metadata filters
        /// would leave them out. All three entity CreateFetch methods append them, skipping names
        /// already present. For example, every uom query asks for isschedulebaseuom and
        /// uomscheduleid, and every team query asks for teamtype unless
        /// CreateFetchForRequiredAttributes removes it again.
        /// </summary>
        public static Dictionary<string, string[]> ExtendedAttributes = new Dictionary<string, string[]>
        {
            { "businessunit",               new [] {"parentbusinessunitid"}                                                     },
            { "transactioncurrency",        new [] {"isocurrencycode"}                                                          },
            { "uom",                        new [] {"isschedulebaseuom", "uomscheduleid" }                                      },
            { "team",                       new [] {"name", "businessunitid", "teamtype", "isdefault" }                         },
            { "connection",                 new [] {"record1id", "record2id"}                                                   },
            { "appointment",                new [] { "scheduledstart", "scheduledend" }                                         },
            { "recurringappointmentmaster", new [] { "ruleid", "patternstartdate", "patternenddate", "occurrences", "daysofweekmask", "dayofmonth",  "instance", "monthofyear" } },
            { "serviceappointment",         new [] { "scheduledstart", "scheduledend" }                                         },
            { "queueitem",                  new [] {"objectid"}                                                                 },
            { "role",                       new [] {"name", "businessunitid", "parentroleid" }                                  },
            { "product",                    new [] {"defaultuomscheduleid", "defaultuomid"}                                     },
            { "productpricelevel",          new [] {"uomid"}                                                                    },
            { "userqueryvisualization",     new [] {"datadescription", "presentationdescription"}                               },
            { "incidentresolution",         new [] {"incidentid", "modifiedby", "owneridtype"}                                  },
            { "opportunityclose",           new [] {"opportunityid", "modifiedby", "owneridtype"}                               },
            { "quoteclose",                 new [] {"quoteid"}                                                                  },
            { "orderclose",                 new [] {"salesorderid"}                                                             },
            { "uomschedule",                new [] { "name" }                                                                   },
            { "userform",                   new [] {"formxml", "name"}                                                          },
            { "incident",                   new [] {"modifiedby"}                                                               },
            { "opportunity",                new [] {"modifiedby"}                                                               },
            { "salesorder",                 new [] {"modifiedby"}                                                               },
            { "quote",                      new [] {"modifiedby", "revisionnumber"}                                             }
        };

        /// <summary>
        /// Removed only from the column set built by CreateFetchForRequiredAttributes; for example,
        /// parentproductid is never requested there for product.
        /// </summary>
        public static Dictionary<string, string[]> ReducedAttributes = new Dictionary<string, string[]> {
            { "queueitem",  new[] {"objectidtypecode"}  },
            { "product",    new[] {"parentproductid"} }
        };
        /// <summary>
        /// Kept out of the column set in CreateFetchForAllAttributes. ExtendedAttributes is applied
        /// after this exclusion, so a name found in both lists, such as datadescription for
        /// userqueryvisualization, is still requested there.
        /// </summary>
        public static Dictionary<string, string[]> NotUpdateableAttributes = new Dictionary<string, string[]>{
            { "userqueryvisualization", new[] { "datadescription", "presentationdescription" } },
            { "customeraddress",        new[] { "addressnumber" } },
            { "list",                   new[] { "lockstatus"} },
            { "systemuser",             new[] { "calendarid", "domainname", "queueid", "defaultmailbox", "organizationid", "islicensed", "userwithdirectory", "issyncwithdirectory" }     },
            { "contact",                new[] { "address3_addressid", "address2_addressid", "address1_addressid" } }
        };
        #endregion

        /// <summary>
        /// Create needed directories
        /// </summary>
        public static void CreateDirectories()
        {
            // Both folders are resolved next to the executing assembly rather than the process's
            // working directory, so starting the program from another folder still uses the same
            // Log and Configuration locations.
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!Directory.Exists(currentPath + "\\Log"))
            {
                Directory.CreateDirectory(currentPath + "\\Log");
            }

            if (!Directory.Exists(currentPath + "\\Configuration"))
            {
                Directory.CreateDirectory(currentPath + "\\Configuration");
            }

            // Assigned only after both folders exist, so any later reader of LogPath or ConfigPath
            // gets a folder that was present at startup.
            LogPath = currentPath + "\\Log";
            ConfigPath = currentPath + "\\Configuration";

        }

        /// <summary>
        /// Writes one trace line when any bit of traceLevel is switched on in
        /// Configuration.TracingLevel. With caching on, lines collect in _traceBuilder and reach
        /// the file in batches; otherwise each line is written at once. Both paths hold the same
        /// lock and open a fresh timestamped file when none is open or the current one is over 100
        /// MiB.
        /// </summary>
        public void TracelogWrite(string msg, EntryType entryType, Tracing traceLevel)
        {
            // Bitwise test: a call made with FunctionCalls | Data is written if either flag is
            // enabled, and it is skipped only when neither flag is set in the configuration.
            if ((Configuration.TracingLevel & traceLevel) == 0)
            {
                return;
            }

            var now = DateTime.Now;
            // Local time to the second, in year-month-day hour:minute:second order, put inside
            // square brackets in front of each message.
            var timestamp = $"{now:yyyy-MM-dd HH:mm:ss}";

            string entryTypeStr = null;
            switch (entryType)
            {
                case EntryType.Error:
                    entryTypeStr = $"[{timestamp}] Error: {msg}";
                    break;
                case EntryType.Information:
                    // An empty Information message becomes a bare empty line with no timestamp.
                    // Any other EntryType value leaves the text null, which both AppendLine and
                    // WriteLine output as an empty line.
                    entryTypeStr = msg == string.Empty
                        ? msg
                        : $"[{timestamp}] {msg}";
                    break;
                case EntryType.Warning:
                    entryTypeStr = $"[{timestamp}] Warning: {msg}";
                    break;
            }

            if (Configuration.CacheTrace)
            {
                // The lock covers the append as well as the flush, since both connections trace
                // from parallel tasks into the shared builder.
                lock (this)
                {
                    _traceBuilder.AppendLine(entryTypeStr);

                    // The threshold counts characters in the builder, not bytes in the file.
                    // Clearing after the write makes the next batch start empty, so no line is
                    // written twice.
                    if (_traceBuilder.Length > 1000000)
                    {
                        // The size is read from disk each time; with AutoFlush on, it includes
                        // everything written so far. The check runs before the write, so a file
                        // can exceed 100 MiB by up to one batch before the next rotation.
                        if (_writer == null || new FileInfo(_writer.FilePath).Length > 104857600)
                        {
                            CloseStream();
                            _writer = CreateTraceFile();
                        }

                        // The whole batch is written in one WriteLine call, which adds one extra
                        // line break after the last buffered line.
                        _writer.Writer.WriteLine(_traceBuilder.ToString());
                        _traceBuilder.Clear();
                    }
                }
            }
            else
            {
                lock (this)
                {
                    // Same rotation rule as the cached path, but it is checked for every single
                    // line because each line goes straight to the file.
                    if (_writer == null || new FileInfo(_writer.FilePath).Length > 104857600)
                    {
                        CloseStream();
                        _writer = CreateTraceFile();
                    }

                    _writer.Writer.WriteLine(entryTypeStr);
                }
            }
        }

        /// <summary>
        /// Shorthand for an Information entry at the given level.
        /// </summary>
        public void TracelogWrite(string msg, Tracing traceLevel)
        {
            TracelogWrite(msg, EntryType.Information, traceLevel);
        }



        /// <summary>
        /// Names the file by local time to the second, creates it empty, then reopens it for
        /// appending with AutoFlush, so each WriteLine reaches the file without an explicit Flush
        /// and FileInfo.Length sees it.
        /// </summary>
        private FileWriter CreateTraceFile()
        {
            string logPath = LogPath + $"\\Log - {DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";

            File.Create(logPath).Close();

            var fileWriter = File.AppendText(logPath);
            fileWriter.AutoFlush = true;
            return new FileWriter(fileWriter, logPath);
        }

        /// <summary>
        /// Does nothing when no file is open. After it runs, the next TracelogWrite or FinishWrite
        /// opens a new timestamped file.
        /// </summary>
        public void CloseStream()
        {
            if (_writer != null)
            {
                _writer.Writer.Close();
                _writer = null;
            }
        }

        /// <summary>
        /// Ends tracing: it opens a file if none is open, writes any cached text, then closes the
        /// file. A new, possibly empty, log file is created even when nothing was buffered and no
        /// file was open.
        /// </summary>
        public void FinishWrite()
        {
            if (_writer == null)
            {
                _writer = CreateTraceFile();
            }


            if (_traceBuilder.Length > 0)
            {
                _writer?.Writer.WriteLine(_traceBuilder.ToString());
            }

            CloseStream();
        }

        #region public void SaveConfiguration()
        /// <summary>
        /// Saves the mapping from older Update-DBs to the new Update-DB
        /// </summary>
        public void SaveConfiguration()
        {
            // Writes every EntityMapping pair as an EntityMapping element under an EntityMappings
            // root. The type attribute is the target's LogicalName, source is the dictionary key
            // and target is the target's Id. ReadInConfiguration expects exactly these three
            // attribute names.
            TracelogWrite("Saving Mapping.xml", Tracing.FunctionCalls);
            XDocument xDoc = new XDocument(
                new XElement("EntityMappings", EntityMapping.Select(p =>
                new XElement("EntityMapping", new XAttribute("type", p.Value.LogicalName), new XAttribute("source", p.Key), new XAttribute("target", p.Value.Id)))));

            // File.Create truncates an existing mapping.xml, so the saved file holds only the
            // current dictionary; earlier entries are replaced, not merged.
            using (FileStream fileStream = File.Create(ConfigPath + "\\mapping.xml"))
            {
                TracelogWrite($"New File was created in {ConfigPath + "\\mapping.xml"}", Tracing.FileAccess);
                Byte[] data = Encoding.UTF8.GetBytes(xDoc.ToString());
                fileStream.Write(data, 0, data.Length);
            }

            TracelogWrite("End Saving Mapping", Tracing.FunctionCalls);
        }
        #endregion

        #region public void WriteErrors()
        /// <summary>
        /// Writes the Errors
        /// </summary>
        public void WriteErrors()
        {
            // Returns early without creating a file when Errors is empty. Otherwise it writes a
            // header row and one semicolon-separated, fully quoted row per error into a new
            // timestamped CSV in the Log folder. The Errors list is left as it is afterwards.
            TracelogWrite("WriteErrors started", Tracing.FunctionCalls);
            if (!Errors.Any())
            {
                TracelogWrite("No Errors were found, nothing to write", Tracing.Data);
                TracelogWrite("WriteErrors ended", Tracing.FunctionCalls);
                return;
            }

            // Timestamped to the second, so each call that has errors creates its own file instead
            // of overwriting the previous one.
            string fname = $"errors - {DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\"Timestamp\";\"RequestName\";\"EntityName\";\"ID\";\"ErrorText\"");

            Errors.ForEach(l =>
            {
                // The id is formatted with the B specifier, a hyphenated Guid inside braces. The
                // fault message and its trace text share the last column, separated by a dash.
                sb.AppendLine(
                    $"\"{l.TimeStamp}\";\"{l.RequestName}\";\"{l.ItemReference.LogicalName}\";\"{l.ItemReference.Id:B}\";\"Message: {l.Fault.Message}   -   TraceText: {l.Fault.TraceText}\"");
            });
            TracelogWrite("Creating csv File", Tracing.FileAccess);
            using (FileStream fileStream = File.Create(Path.Combine(LogPath, fname)))
            {
                TracelogWrite("Writing Errors in File", Tracing.FileAccess);
                Byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                fileStream.Write(data, 0, data.Length);
            }
            TracelogWrite("Csv File was written", Tracing.FileAccess);
            TracelogWrite("WriteErrors ended", Tracing.FunctionCalls);
        }
        #endregion

        #region public void ReadInConfiguration()
        /// <summary>
        /// Reads the Mapping which was created earlier
        /// </summary>
        public void ReadInConfiguration()
        {
            // Leaves EntityMapping as it is when mapping.xml is missing. Elements that lack any of
            // source, target or type are skipped. A malformed Guid throws FormatException, and two
            // elements with the same source throw from ToDictionary; in both cases the field is
            // not assigned, because the assignment happens only after the whole dictionary has
            // been built.
            if (File.Exists(ConfigPath + "\\mapping.xml"))
            {
                using (FileStream fileStream =
                    File.OpenRead(ConfigPath + "\\mapping.xml"))
                {
                    Byte[] data = new Byte[fileStream.Length];
                    fileStream.Read(data, 0, data.Length);
                    XDocument xDoc = XDocument.Parse(Encoding.UTF8.GetString(data));
                    // Each kept element becomes one entry: source Guid mapped to a reference made
                    // from type as the logical name and target as the id.
                    EntityMapping = xDoc.Descendants("EntityMapping")
                    .Where(a => a.Attribute("source") != null && a.Attribute("target") != null && a.Attribute("type") != null)
                    .Select(a => new { key = new Guid(a.Attribute("source").Value), value = new Guid(a.Attribute("target").Value), type = a.Attribute("type").Value })
                    .ToDictionary(a => a.key, a => new EntityReference(a.type, a.value));
                }
            }
        }

        #endregion

        /// <summary>
        /// Writes info.ToString() as UTF-8 into a new Log file, stamped to the second with the
        /// digits run together.
        /// </summary>
        public void CreateSchemaDifferencesFile(DifferenceInformation info)
        {
            using (var fileStream = File.Create(LogPath + $"\\Schema Differences - {DateTime.Now:yyyyMMddHHmmss}.txt"))
            {
                var data = Encoding.UTF8.GetBytes(info.ToString());
                fileStream.Write(data, 0, data.Length);
            }
        }


        #region CascadeConfiguration

        /// <summary>
        /// Writes all customentity relationships into a csv for restoring the CascadeConfiguration
        /// </summary>
        /// <param name="metadata">metadata that should be changed</param>
        public void WriteCascadeConfiguration(IEnumerable<OneToManyRelationshipMetadata> metadata)
        {
            // Writes one line per relationship: the schema name, then the integer values of
            // Assign, Delete, Merge, Reparent, Share and Unshare, in that order. An unset cascade
            // value is written as 0 through GetValueOrDefault. Any earlier
            // CascadeConfiguration.csv is overwritten.
            TracelogWrite("WriteCascadeConfiguration startet", Tracing.FunctionCalls);

            var csv = metadata.Aggregate(new StringBuilder(), (sb, m) =>
            {
                // Seven comma-separated fields per line; ReadCascadeConfiguration keeps only lines
                // that split into exactly seven parts, so the field count here and there must
                // match.
                return sb.AppendLine(string.Format("{0},{1},{2},{3},{4},{5},{6}", m.SchemaName, (int) m.CascadeConfiguration.Assign.GetValueOrDefault(),
                    (int) m.CascadeConfiguration.Delete.GetValueOrDefault(), (int) m.CascadeConfiguration.Merge.GetValueOrDefault(), (int) m.CascadeConfiguration.Reparent.GetValueOrDefault(),
                    (int) m.CascadeConfiguration.Share.GetValueOrDefault(), (int) m.CascadeConfiguration.Unshare.GetValueOrDefault()));
            });

            TracelogWrite("Information was converted in csv format", Tracing.Data);

            TracelogWrite("CascadeConfiguration will be written in Configpath", Tracing.FileAccess);
            using (FileStream fileStream = File.Create(ConfigPath + "\\CascadeConfiguration.csv"))
            {
                Byte[] data = Encoding.UTF8.GetBytes(csv.ToString());
                fileStream.Write(data, 0, data.Length);
            }
            TracelogWrite("CascadeConfiguration was written in File", Tracing.FileAccess);

            TracelogWrite("WriteCascadeConfiguration ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Reads the Cascade Configurations from a created csv file
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, CascadeConfiguration> ReadCascadeConfiguration()
        {
            // Throws FileNotFoundException, after logging an error, when the CSV is absent.
            // Otherwise it rebuilds a dictionary keyed by schema name from the lines written by
            // WriteCascadeConfiguration.
            TracelogWrite("ReadCascadeConfiguration started", Tracing.FunctionCalls);
            if (!File.Exists(ConfigPath + "\\CascadeConfiguration.csv"))
            {
                TracelogWrite("No CascadeConfiguration found", EntryType.Error, Tracing.FileAccess);
                throw new FileNotFoundException($"No file {ConfigPath}\\CascadeConfiguration.csv was found");
            }

            TracelogWrite("File was found, reading lines", Tracing.FileAccess);
            var csv = File.ReadAllLines(ConfigPath + "\\CascadeConfiguration.csv");
            TracelogWrite("CascadeConfig was read", Tracing.FileAccess);

            TracelogWrite("Creating CascadeConfigurations", Tracing.Data);
            // Lines that do not split into exactly seven parts, including blank lines, are dropped
            // silently. A schema name that appears on two kept lines makes ToDictionary throw
            // ArgumentException.
            var res = csv.Where(l => l.Split(',').Length == 7)
                .Select(l =>
                {
                    var cascadeEntries = l.Split(',');
                    // Enum.Parse accepts the numeric text written earlier, such as 0 or 1. Here
                    // columns 1, 4, 5 and 6 fill Assign, Reparent, Share and Unshare. Text that is
                    // neither a number nor a member name throws ArgumentException.
                    var cascadeConfig = new CascadeConfiguration
                    {
                        Assign = (CascadeType) Enum.Parse(typeof (CascadeType), cascadeEntries[1]),
                        Share = (CascadeType) Enum.Parse(typeof (CascadeType), cascadeEntries[5]),
                        Unshare = (CascadeType) Enum.Parse(typeof (CascadeType), cascadeEntries[6]),
                        Reparent = (CascadeType) Enum.Parse(typeof (CascadeType), cascadeEntries[4])
                    };
                    return new
                    {
                        key = cascadeEntries[0],
                        value = cascadeConfig
                    };
                })
                .ToDictionary(n => n.key, n => n.value);
            TracelogWrite("CascadeConfiguration rebuild", Tracing.Data);

            TracelogWrite("ReadCascadeConfiguration ended", Tracing.FunctionCalls);
            return res;
        }


        /// <summary>
        /// Deletes all csv Files for CascadeConfiguration
        /// </summary>
        public void DeleteCascadeConfiguration()
        {
            // Throws FileNotFoundException when there is no file to delete, rather than returning
            // quietly, so callers see a missing CSV as an error.
            TracelogWrite("DeleteCascadeConfiguration started", Tracing.FunctionCalls);
            if (!File.Exists(ConfigPath + "\\CascadeConfiguration.csv"))
            {
                TracelogWrite("No CascadeConfiguration found", EntryType.Error, Tracing.FileAccess);
                throw new FileNotFoundException($"No file {ConfigPath}\\CascadeConfiguration.csv was found");
            }

            TracelogWrite("Deleting File for CascadeConfiguration", Tracing.FileAccess);
            File.Delete(ConfigPath + "\\CascadeConfiguration.csv");
            TracelogWrite("File CascadeConfiguration was deleted", Tracing.FileAccess);
            TracelogWrite("DeleteCascadeConfiguration ended", Tracing.FunctionCalls);
        }
        #endregion

        #region WorkflowMethods

        /// <summary>
        /// Writes all Workflows that will be changed in the csv file
        /// </summary>
        /// <param name="workflows">all workflows that will be checked</param>
        public void WriteChangedWorkflows(EntityCollection workflows)
        {
            // Appends and never truncates: each call adds one line per workflow, the id and then
            // the quoted name, to workflows.csv. Repeated calls therefore build up lines until the
            // file is removed. Every entity must carry a name attribute, because the indexer is
            // read directly.
            TracelogWrite("WriteWorkflows started", Tracing.FunctionCalls);
            string file = Path.Combine(ConfigPath, "workflows.csv");

            TracelogWrite($"Creating file in Path {file}", Tracing.FileAccess);
            // Create a file to write to. 
            using (StreamWriter sw = File.AppendText(file))
            {
                // The name is quoted; ReadChangedWorkflows splits at the first comma only, so a
                // name may contain commas.
                sw.Write(workflows.Entities.Aggregate(new StringBuilder(), (sb, e) => { return sb.AppendLine(string.Format("{0},\"{1}\"", e.Id, e["name"])); }));
            }
            TracelogWrite("WriteWorkflows ended", Tracing.FunctionCalls);
        }

        /// <summary>
        /// Reads the Workflows which were changed earlier
        /// </summary>
        /// <returns>All workflows that where changed earlier</returns>
        public List<EntityReference> ReadChangedWorkflows()
        {
            // Returns an empty list, after a warning, when no file exists, so there is nothing to
            // reactivate. Otherwise every line that has at least one comma yields a workflow
            // reference, and duplicate lines give duplicate references.
            TracelogWrite("ReadChangedWorkflows started", Tracing.FunctionCalls);
            string file = Path.Combine(ConfigPath, "workflows.csv");
            TracelogWrite($"Trying to read file from {file}", Tracing.FileAccess);

            if (!File.Exists(file))
            {
                TracelogWrite("Could not find file for reactivating workflows", EntryType.Warning, Tracing.FileAccess);
                return new List<EntityReference>();
            }
            TracelogWrite("Reading in Filestream", Tracing.FileAccess);
            // UTF-8 matches the encoding File.AppendText uses when writing. Only the text before
            // the first comma is parsed; a line whose first part is not a Guid throws
            // FormatException from the Guid constructor.
            var entityReferences = File.ReadAllLines(file, Encoding.UTF8)
                .Where(s => s.Split(new[] { ',' }, 2).Length == 2)
                .Select(s => new EntityReference("workflow", new Guid(s.Split(',')[0])))
                .ToList();
            TracelogWrite("ReadChangedWorkflows ended", Tracing.FunctionCalls);
            return entityReferences;
        }

        #endregion

        #region Query Generation
        /// <summary>
        /// Creates a fetch for missing attributes
        /// </summary>
        /// <param name="metadata">metadata with mssing attributes</param>
        /// <returns>query for missing attributes</returns>
        public QueryExpression CreateFetchForRequiredAttributes(EntityMetadata metadata)
        {
            // Selects columns that are readable, creatable, not virtual and either not valid for
            // update or system-required, minus ReducedAttributes. It then adds ExtendedAttributes,
            // plus modifiedon, statuscode and transactioncurrencyid when the entity defines them.
            // Finally it adds a filter or an order for systemuser, connection, team, userquery,
            // email, appointment and customeraddress.
            TracelogWrite($"CreatingFetchForRequiredAttributes called for entity: '{metadata.LogicalName}'", Tracing.FunctionCalls | Tracing.Data);
            QueryExpression query = new QueryExpression(metadata.LogicalName);

            string[] skippedAttributes = ReducedAttributes.ContainsKey(metadata.LogicalName) ? ReducedAttributes[metadata.LogicalName] : new string[0];
            // Attributes whose IsValidForRead or IsValidForCreate is null fail the HasValue tests
            // and are dropped. A null IsValidForUpdate does not satisfy the first test, so such an
            // attribute is kept only if its level is SystemRequired.
            query.ColumnSet = new ColumnSet(metadata.Attributes.Where(a => 
                            ((a.IsValidForUpdate.HasValue && !a.IsValidForUpdate.Value) || 
                            (a.RequiredLevel.Value == AttributeRequiredLevel.SystemRequired)) && (a.IsValidForRead.HasValue) && 
                            (a.IsValidForRead.Value) && (a.IsValidForCreate.HasValue) && (a.IsValidForCreate.Value) && 
                            (a.AttributeType != AttributeTypeCode.Virtual) && (!skippedAttributes.Contains(a.LogicalName))).Select(a => a.LogicalName).ToArray());

            if (ExtendedAttributes.ContainsKey(metadata.LogicalName))
            {
                // The Where clause keeps a name already chosen by the metadata filter from being
                // added a second time.
                query.ColumnSet.AddColumns(
                    ExtendedAttributes[metadata.LogicalName].Where(s => !query.ColumnSet.Columns.Contains(s)).ToArray());
            }

            TracelogWrite($"{query.ColumnSet.Columns.Count} Columns added in query", Tracing.Data);
            // Each of these three columns is checked against the metadata first, so an entity
            // without it gets no such column in the query.
            if (!query.ColumnSet.Columns.Contains("modifiedon"))
                if (metadata.Attributes.Any(a => a.LogicalName == "modifiedon"))
                {
                    TracelogWrite("Adding attribute 'modifiedon' in query", Tracing.Data);
                    query.ColumnSet.AddColumn("modifiedon");
                }

            if (!query.ColumnSet.Columns.Contains("statuscode"))
                if (metadata.Attributes.Any(a => a.LogicalName == "statuscode"))
                {
                    TracelogWrite("Adding attribute 'statuscode' in query", Tracing.Data );
                    query.ColumnSet.AddColumn("statuscode");
                }

            if (!query.ColumnSet.Columns.Contains("transactioncurrencyid"))
                if (metadata.Attributes.Any(a => a.LogicalName == "transactioncurrencyid"))
                {
                    TracelogWrite("Adding attribute 'transactioncurrencyid' in query", Tracing.Data);
                    query.ColumnSet.AddColumn("transactioncurrencyid");
                }

            if (metadata.LogicalName == "systemuser")
            {
                TracelogWrite("Adding filter for systemuser in query. (Exclude 'lastname': SYSTEM;INTEGRATION)", Tracing.Data);
                // All three conditions sit in one And filter: last name neither SYSTEM nor
                // INTEGRATION, accessmode equal to 0, and isdisabled false.
                var filter =
                    new FilterExpression();
                filter.AddCondition(new ConditionExpression("lastname", ConditionOperator.NotIn, "SYSTEM", "INTEGRATION"));
                filter.AddCondition(new ConditionExpression("accessmode", ConditionOperator.Equal, 0));
                filter.AddCondition(new ConditionExpression("isdisabled", ConditionOperator.Equal, false));

                query.Criteria.AddFilter(filter);
            }

            if (metadata.LogicalName == "connection")
            {
                TracelogWrite("Adding filter for connection in query. ('ismaster': true)", Tracing.Data);
                var filter =
                    new FilterExpression();
                
                // Only connection records with ismaster true are read.
                filter.AddCondition(new ConditionExpression("ismaster", ConditionOperator.Equal, true));

                query.Criteria.AddFilter(filter);
            }

            if (metadata.LogicalName == "team")
            {
                TracelogWrite("Adding filter for default and access teams.", Tracing.Data);
                // isdefault not equal to true applies in both branches; the teamtype equals 0
                // condition is added only when the metadata defines teamtype.
                var filter = metadata.Attributes.Any(a => a.LogicalName == "teamtype")
                    ? new FilterExpression()
                    {
                        Conditions =
                        {
                            new ConditionExpression("isdefault", ConditionOperator.NotEqual, true),
                            new ConditionExpression("teamtype", ConditionOperator.Equal, 0)
                        },
                        FilterOperator = LogicalOperator.And
                    }
                    : new FilterExpression()
                    {
                        Conditions =
                        {
                            new ConditionExpression("isdefault", ConditionOperator.NotEqual, true),
                        },
                        FilterOperator = LogicalOperator.And
                    };

                // ExtendedAttributes lists teamtype for team, so it was added unconditionally
                // above; removing it here keeps the query from naming an attribute this entity's
                // metadata lacks.
                if (!metadata.Attributes.Any(a => a.LogicalName == "teamtype"))
                {
                    query.ColumnSet.Columns.Remove("teamtype");
                }

                query.Criteria.AddFilter(filter);
            }

            if (metadata.LogicalName == "userquery")
            {
                if (!query.ColumnSet.Columns.Contains("ownerid"))
                {
                    TracelogWrite("Adding attribute 'ownerid' in query", Tracing.Data);
                    // ownerid is added for userquery when the metadata filter did not already
                    // select it.
                    query.ColumnSet.AddColumn("ownerid");
                }
                TracelogWrite("Adding filter for userquery in query.", Tracing.Data);
                var excluded = Configuration.ExcludedUserQueryTypes.ToArray();
                // No filter is added when the configured list is empty, so an empty configuration
                // reads every querytype.
                if (excluded.Any())
                {
                    var filter = new FilterExpression();
                    filter.AddCondition(new ConditionExpression("querytype",
                            ConditionOperator.NotIn, (object[]) excluded));
                    query.Criteria.AddFilter(filter);
                }
            }

            if (metadata.LogicalName == "email")
            {
                TracelogWrite("Adding order for email.", Tracing.Data);
                // Emails are read oldest first by createdon; no other entity in this method gets
                // an order.
                query.AddOrder("createdon", OrderType.Ascending);
            }


            if (metadata.LogicalName == "appointment")
            {
                var filter =
                    new FilterExpression();
                // Only appointments whose instancetypecode is 0 are read.
                filter.AddCondition("instancetypecode", ConditionOperator.Equal, 0);

                query.Criteria.AddFilter(filter);
            }

            if (metadata.LogicalName == "customeraddress")
            {
                TracelogWrite("Adding condition for addresses", Tracing.Data);
                // Addresses numbered 1 and 2 are left out and only higher numbers are read. This
                // is a plain condition on Criteria rather than a nested filter, and it has the
                // same And effect alongside the rest.
                query.Criteria.AddCondition("addressnumber", ConditionOperator.GreaterThan, 2);
            }

            TracelogWrite("Returning query", Tracing.FunctionCalls);
            return query;
            }

        /// <summary>
        /// Creates a fetch for all neccessary attributes
        /// </summary>
        /// <param name="metadata">metadata that has missing attributes</param>
        /// <returns>query which uses all neccessary attributes</returns>
        public QueryExpression CreateFetchForWithNecessaryAttributes(EntityMetadata metadata)
        {
            // Builds the smallest of the queries: statuscode and modifiedon when the entity
            // defines them, plus its ExtendedAttributes without any presence check. For uom that
            // gives whichever of statuscode and modifiedon exist, then isschedulebaseuom and
            // uomscheduleid. No criteria are set, so every record of the entity matches.
            TracelogWrite($"CreateFetchForNecessaryAttributes called for entity: '{metadata.LogicalName}'",Tracing.FunctionCalls | Tracing.Data);
            var neededAttributes = new [] { "statuscode", "modifiedon" };

            QueryExpression query = new QueryExpression(metadata.LogicalName)
            {
                ColumnSet = new ColumnSet(neededAttributes.Where(n => metadata.Attributes.Any(a => a.LogicalName == n))
                    .Concat(ExtendedAttributes.ContainsKey(metadata.LogicalName)
                        ? ExtendedAttributes[metadata.LogicalName]
                        : new string[0]).ToArray())
            };

            TracelogWrite($"Query contains {query.ColumnSet.Columns.Count} Columns", Tracing.Data);
            TracelogWrite("Returning from CreateFetchForWithNecessaryAttributes", Tracing.FunctionCalls);
            return query;
        }

        /// <summary>
        /// This function creates a query expression for all attributes that entity has
        /// </summary>
        /// <param name="metadata">metadata from CrmSystem</param>
        /// <param name="ids">Object ids that need a full update</param>
        /// <returns></returns>
        public QueryExpression CreateFetchForAllAttributes(EntityMetadata metadata, IEnumerable<Guid> ids)
        {
            // Builds a query for the given ids over every readable and updatable attribute, except
            // virtual, entity-name and managed-property types and the configured or
            // NotUpdateableAttributes exclusions. The creation, modification and state columns are
            // always included. statecode and statuscode also appear in lastAttributes, so the Demo
            // licence check can take them out again.
            var neededAttributes = new []
            {
                "createdon",
                "modifiedon",
                "createdby",
                "modifiedby",
                "statecode",
                "statuscode"
            };
            var lastAttributes = new[]
            {
                "statecode",
                "statuscode"
            };

            // The ids are turned into an array once, so the caller's sequence is enumerated a
            // single time for the log count, the page size and the In condition.
            var guids = ids as Guid[] ?? ids.ToArray();
            TracelogWrite($"CreateFetchForAllAttributes called for entity: '{metadata.LogicalName}' & {guids.Count()} ids", Tracing.FunctionCalls | Tracing.Data);

            List<AttributeTypeCode> nonEligableTypes = new List<AttributeTypeCode>
            {
                AttributeTypeCode.Virtual,
                AttributeTypeCode.EntityName,
                AttributeTypeCode.ManagedProperty
            };

            // GetExcludedProperties returns a new list, so adding the NotUpdateableAttributes
            // names here does not change the configuration.
            var nonEligableAttributes = GetExcludedProperties(metadata.LogicalName);
            if (NotUpdateableAttributes.ContainsKey(metadata.LogicalName))
            {
                nonEligableAttributes.AddRange(NotUpdateableAttributes[metadata.LogicalName]);
            }

            // Because && binds tighter than ||, any of the six neededAttributes found in the
            // metadata is included regardless of the other tests, even if it is excluded. Paging
            // asks for page 1 with a page size equal to the id count; for example, 250 ids give a
            // 250-record first page that can hold every match.
            QueryExpression query = new QueryExpression(metadata.LogicalName)
            {
                ColumnSet = new ColumnSet(metadata.Attributes.Where(a => 
                            a.IsValidForUpdate.HasValue && a.IsValidForUpdate.Value &&
                            a.IsValidForRead.HasValue && a.IsValidForRead.Value &&
                            a.AttributeType.HasValue && !nonEligableTypes.Contains(a.AttributeType.Value) && !nonEligableAttributes.Contains(a.LogicalName) ||
                            neededAttributes.Contains(a.LogicalName)).Select(a => a.LogicalName).ToArray())
                ,
                PageInfo = new PagingInfo
                {
                    Count = guids.Count(),
                    PageNumber = 1
                }
            };

            if (ExtendedAttributes.ContainsKey(metadata.LogicalName))
            {
                query.ColumnSet.AddColumns(
                    ExtendedAttributes[metadata.LogicalName].Where(
                        a => !query.ColumnSet.Columns.Contains(a)).ToArray());
            }

            // Under a Demo licence without SetStateDemo, statecode and statuscode are removed
            // after being forced in above; ToList materialises the names before the column list is
            // changed.
            if (Configuration.Licence == Config.LizenzTyp.Demo && !Configuration.SetStateDemo)
            {
                lastAttributes.Where(a => query.ColumnSet.Columns.Contains(a)).ToList().ForEach(a => query.ColumnSet.Columns.Remove(a));
            }
            // The ids are passed as strings in a single In condition on the entity's primary id
            // attribute.
            query.Criteria.AddCondition(metadata.PrimaryIdAttribute, ConditionOperator.In, guids.Select(id => id.ToString()).ToArray());

            if (metadata.LogicalName == "connection")
            {
                TracelogWrite("Adding filter for connection in  query", Tracing.Data);
                var filter =
                    new FilterExpression();
                filter.AddCondition(new ConditionExpression("ismaster", ConditionOperator.Equal, true));

                query.Criteria.AddFilter(filter);
            }

            // Same querytype exclusion as in CreateFetchForRequiredAttributes, likewise skipped
            // when the configured list is empty.
            if (metadata.LogicalName == "userquery" && Configuration.ExcludedUserQueryTypes.Any())
            {
                TracelogWrite("Adding filter for userquery in query.", Tracing.Data);
                var filter = new FilterExpression();
                filter.AddCondition(new ConditionExpression("querytype",
                    ConditionOperator.NotIn, (object[])Configuration.ExcludedUserQueryTypes.ToArray()));
                query.Criteria.AddFilter(filter);
            }

            TracelogWrite("Returning query", Tracing.FunctionCalls);
            return query;
        }

        /// <summary>
        /// looks up if the Attributes of the entity contains modifiedon
        /// </summary>
        /// <param name="metadata">all attributes of an entity</param>
        /// <returns>returns true if modifiedon was found</returns>
        public bool HasModifiedOn(EntityMetadata metadata)
        {
            // Compares lower-cased names, so ModifiedOn also counts, and returns on the first
            // match; an entity with no attributes returns false.
            foreach (var attributeMetadata in metadata.Attributes)
            {
                if (attributeMetadata.LogicalName.ToLower() == "modifiedon")
                {
                    return true;
                }
            }
            return false;
        }


        #endregion

        #region CrmToOnlineUser
        /// <summary>
        /// Stores teamId in the configuration.xml file inside the Configuration folder and keeps
        /// every other element of the document. When the file is missing, a skeleton with LogLevel
        /// 1 and empty Licence and UserMapping elements is built first. The whole file is rewritten
        /// on each call.
        /// </summary>
        public void SaveCrmToOnlineUserTeamId(Guid teamId)
        {
            TracelogWrite("SaveCrmToOnlineUserTeamId called for CrmToOnlineUserTeamId", Tracing.FunctionCalls);
            XDocument configXml;

            // Path.Combine keeps the .\\Configuration segment, which resolves to the same
            // Configuration folder that CreateDirectories creates beside the assembly.
            var exeConfigName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                ".\\Configuration", "configuration.xml");

            if (File.Exists(exeConfigName))
            {
                using (FileStream fs = File.OpenRead(exeConfigName))
                {
                    TracelogWrite($"Loading Configuration from {fs}", Tracing.FileAccess);
                    configXml = XDocument.Load(fs);
                }
            }
            else
            {
                TracelogWrite("Creating new Configuration Document", Tracing.Configuration);
                configXml = new XDocument(new XElement("Configuration", new XElement("LogLevel", 1),
                    new XElement("Licence", string.Empty), new XElement("UserMapping", string.Empty)));
            }

            TracelogWrite("Adding node to Document", Tracing.Configuration);
            var element = new XElement("CrmToOnlineUserTeamId", teamId);

            //Teamid wird überschrieben
            if (configXml.Root?.Element("CrmToOnlineUserTeamId") != null)
            {
                configXml.Root.Element("CrmToOnlineUserTeamId")?.ReplaceWith(element);
            }
            else
            {
                configXml.Root?.Add(element);
            }

            TracelogWrite("Opening FileStream for Config-xml", Tracing.FileAccess);
            // File.Create truncates, so the serialised document replaces the file's previous
            // contents entirely.
            using (FileStream fs = File.Create(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                ".\\Configuration", "configuration.xml")))
            {
                TracelogWrite("Writing XML-Doc in File", Tracing.FileAccess);
                Byte[] data = Encoding.UTF8.GetBytes(configXml.ToString());
                fs.Write(data, 0, data.Length);
            }
            TracelogWrite("SaveCreadentials finished", Tracing.FunctionCalls);
        }
        #endregion

        #region  custom entities
        /// <summary>
        /// Returns a new list: the names of custom, non-intersect entities that do not start with
        /// msdyn_, followed by _postCustomEntityList. An entity whose IsCustomEntity or IsIntersect
        /// is null is left out. The Entities field is not modified by this method.
        /// </summary>
        public List<string> GetCustomEntities(EntityMetadata[] metadataCollection)
        {
            TracelogWrite($"ExtendEntityList called with {metadataCollection.Length}", Tracing.FunctionCalls);
            TracelogWrite($"Number of entities before: {Entities.Count} in Entitylist", Tracing.Data);

            // The metadata order is kept, so custom names appear in the order the metadata array
            // lists them.
            var entityList = metadataCollection.Where(m => m.IsCustomEntity.HasValue && 
                                                           m.IsCustomEntity.Value == true &&
                                                           !m.LogicalName.StartsWith("msdyn_") &&
                                                           m.IsIntersect.HasValue &&
                                                           m.IsIntersect.Value == false
                                                    ).Select(m => m.LogicalName).ToList();

            TracelogWrite($"Extended to {Entities.Count} entities, adding post custom entities", Tracing.Data);
            entityList.AddRange(_postCustomEntityList);
            TracelogWrite($"Number of entites after: {Entities.Count} in Entitylist", Tracing.Data);
            TracelogWrite("GetCustomEntities finished", Tracing.FunctionCalls);
            return entityList;
        }
        #endregion

        #region Methods in CrmActions
        #region GetBaseUomName
        /// <summary>
        /// Returns Baseuom for given Schedule
        /// </summary>
        /// <param name="uomSchedule"></param>
        /// <param name="crmCon"></param>
        /// <returns></returns>
        public string GetBaseUomName(EntityReference uomSchedule, CrmConnection crmCon)
        {
            // Queries the units of the given schedule whose baseuom is null and returns the first
            // one's name. It returns an empty string when no unit matches or the name column is
            // missing, so callers must treat an empty result as not found.
            TracelogWrite("GetBaseUomName called", Tracing.FunctionCalls);
            FilterExpression filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression("uomscheduleid", ConditionOperator.Equal, uomSchedule.Id));
            filter.AddCondition(new ConditionExpression("baseuom", ConditionOperator.Null));

            QueryExpression query = new QueryExpression("uom")
            {
                ColumnSet = new ColumnSet("name"),
                Criteria = filter
            };

            TracelogWrite("Getting BaseUoM from System", Tracing.ServerCalls);
            var uom = crmCon.ExecuteRetrieveMultiple(query).Entities.FirstOrDefault();

            if (uom != null && uom.Contains("name"))
            {
                TracelogWrite("Returning BaseUomName", Tracing.FunctionCalls);
                return uom["name"].ToString();
            }

            TracelogWrite("Returning Emtpy String", Tracing.FunctionCalls);
            return string.Empty;
        }
        #endregion
        #endregion

        /// <summary>
        /// Uses an explicit user name and password only when both are non-blank; otherwise an empty
        /// ClientCredentials is passed, with neither value set. The service address gets
        /// CrmServicePath appended unless it already contains that path, and the proxy timeout is
        /// set to 10 minutes.
        /// </summary>
        public IOrganizationService CreateOrganizationService(ServiceLogin serviceLogin)
        {
            TracelogWrite("Start CreateOrganizationService", Tracing.FunctionCalls);
            ClientCredentials credentials;

            #region Credential Check
            if (!string.IsNullOrWhiteSpace(serviceLogin.Username) && !string.IsNullOrWhiteSpace(serviceLogin.Password))
            {
                TracelogWrite("Service Creadentials were found on connection", Tracing.Data);
                credentials = new ClientCredentials
                {
                    UserName = {UserName = serviceLogin.Username, Password = serviceLogin.Password}
                };
            }
            else
            {
                TracelogWrite("System Creadentials will be used for login", Tracing.Data);
                credentials = new ClientCredentials();
            }
            #endregion
            TracelogWrite("Returning new OrganizationService for Connection", Tracing.Data | Tracing.ServerCalls);
            // Containment is tested anywhere in the address, so an address already ending with the
            // service path is used unchanged and any other address has the path added at its end.
            return new OrganizationServiceProxy(serviceLogin.Address.Contains(CrmServicePath) ? new Uri(serviceLogin.Address) : new Uri(serviceLogin.Address + CrmServicePath), null, credentials, null) { Timeout = new TimeSpan(0, 10, 0) };
        }

        /// <summary>
        /// Merges the entries under the * key, which apply to every entity, with the entries for
        /// entityName, skipping names already taken from *. A null ExcludedProperties gives an
        /// empty list, because the null-conditional result is compared with true.
        /// </summary>
        public List<string> GetExcludedProperties(string entityName)
        {
            List<string> excludedProperties = new List<string>();
            if (Configuration.ExcludedProperties?.Contains("*") == true)
            {
                excludedProperties.AddRange(Configuration.ExcludedProperties["*"]);
            }
            if (Configuration.ExcludedProperties?.Contains(entityName) == true)
            {
                // Only the entity-specific names are checked for duplicates; repeated names inside
                // the * entry itself are all kept.
                excludedProperties.AddRange(from p in Configuration.ExcludedProperties[entityName] where !excludedProperties.Contains(p) select p);
            }
            return excludedProperties;
        }

        /// <summary>
        /// Reads every column of the relationship's intersect entity. Only for
        /// teammembership_association, compared case-insensitively, an inner join to team limits
        /// rows to non-default teams; with teamtype true it also drops teams whose teamtype is 1.
        /// Other relationships get no filter.
        /// </summary>
        public QueryExpression CreateFetchForRelationship(ManyToManyRelationshipMetadata metadata, bool teamtype)
        {
            var retVar = new QueryExpression(metadata.IntersectEntityName)
            {
                ColumnSet = new ColumnSet(true)
            };

            if (metadata.SchemaName.ToLower() == "teammembership_association")
            {
                FilterExpression teamFilter;
                if (!teamtype)
                {
                    teamFilter = new FilterExpression
                    {
                        Conditions = {new ConditionExpression("isdefault", ConditionOperator.NotEqual, true)},
                        FilterOperator = LogicalOperator.And
                    };
                }
                else
                {
                    teamFilter = new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression("isdefault", ConditionOperator.NotEqual, true),
                            new ConditionExpression("teamtype", ConditionOperator.NotEqual, 1)
                        },
                        FilterOperator = LogicalOperator.And
                    };
                }

                // Joins the intersect entity's teamid to team.teamid and puts the team conditions
                // on the link, so membership rows for excluded teams are not returned.
                retVar.LinkEntities.Add(new LinkEntity(metadata.IntersectEntityName, "team", "teamid", "teamid",
                    JoinOperator.Inner)
                {
                    LinkCriteria = teamFilter
                });
            }

            return retVar;
        }

        /// <summary>
        /// Removes pattern-end attributes according to patternendtype: 1 drops both patternenddate
        /// and occurrences, 2 drops patternenddate, and 3 drops occurrences. Any other value, or no
        /// patternendtype at all, leaves the record unchanged. The passed entity is changed in
        /// place and that same instance is returned.
        /// </summary>
        public Entity SelectArgumentsAppointmentMaster(Entity recurringAppointmentMaster)
        {
            if (recurringAppointmentMaster.Contains("patternendtype"))
            {
                // The cast expects patternendtype to hold an OptionSetValue; a value of another
                // type throws InvalidCastException.
                switch (((OptionSetValue)recurringAppointmentMaster["patternendtype"]).Value)
                {
                    case 1:
                        // Only keys that are actually present are removed; ToList materialises
                        // them so ForEach can be used.
                        new[] {"patternenddate", "occurrences" }.Where(recurringAppointmentMaster.Contains).ToList().ForEach(a => recurringAppointmentMaster.Attributes.Remove(a));
                        break;
                    case 2:
                        new[] { "patternenddate" }.Where(recurringAppointmentMaster.Contains).ToList().ForEach(a => recurringAppointmentMaster.Attributes.Remove(a));
                        break;
                    case 3:
                        new[]{ "occurrences" }.Where(recurringAppointmentMaster.Contains).ToList().ForEach(a => recurringAppointmentMaster.Attributes.Remove(a));
                        break;
                }
            }

            return recurringAppointmentMaster;
        }

        /// <summary>
        /// Source record id mapped to a target reference. It is loaded from mapping.xml in the
        /// constructor and written back by SaveConfiguration.
        /// </summary>
        public Dictionary<Guid, EntityReference> EntityMapping = new Dictionary<Guid, EntityReference>();
        /// <summary>
        /// Collections keyed by entity name, starting empty and not filled by any method of this
        /// class.
        /// </summary>
        public Dictionary<string, EntityCollection> SavedTargetDataForEachEntity = new Dictionary<string, EntityCollection>();
        public Dictionary<string, EntityCollection> SavedSourceDataFromUpdateForEachEntity = new Dictionary<string,EntityCollection>();
        public List<Guid> ExcludeQueues = new List<Guid>();
        /// <summary>
        /// Entity names grouped for demo-licence runs; only template and mailmergetemplate are
        /// listed.
        /// </summary>
        public List<string> ExcludeEntitiesInDemo = new List<string>{"template","mailmergetemplate"};

        /// <summary>
        /// This class just contains a streamwriter and the path to its file
        /// </summary>
        private class FileWriter
        {
            public FileWriter(StreamWriter writer, string filePath)
            {
                Writer = writer;
                FilePath = filePath;
            }

            public StreamWriter Writer { get; }

            /// <summary>
            /// TracelogWrite reads this path to check the file's current size on disk when deciding
            /// whether to rotate to a new file.
            /// </summary>
            public string FilePath { get; }
        }
    }
}
