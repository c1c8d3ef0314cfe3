/*
 * Imports users and groups from the configured LDAP directories into the Dorneno database and can
 * also write the results as an XML table and a CSV file. The constructor that takes arguments runs
 * the checks first: it tests the configuration file, installs the trace listener, checks the
 * licence and then reads the LDAP settings. StartProcess then handles one directory at a time. For
 * each directory it rebuilds the query, fills ldapObject through an LDAP or XSL search, and passes
 * that list to the import and output steps that are switched on. After all directories, when
 * import is enabled, email directories are searched and written below the document root. The
 * shared fields ldapQuery, ldapObject and dornenoLdap are rebuilt at each stage, so the order of
 * calls matters.
 */
namespace Dorneno.Ldap.ImportUser
{
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using System.Reflection;
    using System.Collections.Specialized;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Xml;

    using Dorneno.Ldap.ObjectSearcher;
    using Dorneno.Ldap.ImportUser.Output;
    using Dorneno.Ldap.LdapConfiguration;
    using Dorneno.DornenoApp;
    using Dorneno.DornenoDoc;
    using Dorneno.ErrorHandling;

    /// <summary>
    /// Main class to control the import
    /// </summary>
    public class DornenoLdapImport
    {
        /// <summary>
        /// Holds the parsed directory, email directory and common settings. It stays null until
        /// ReadConfiguration assigns it, and WriteLog writes to the console while it is null.
        /// </summary>
        private LdapConfigurationManager ldapConfig;
        /// <summary>
        /// Holds the users and groups found in the directory being processed. GetLdapObject
        /// replaces it on each pass, and StartProcess sets it to null after the last directory.
        /// </summary>
        private List<LdapObject> ldapObject;
        /// <summary>
        /// Holds the Dorneno user model built from ldapObject for the import. WriteEmailEntries
        /// later replaces it with one instance per email directory, so the user import must finish
        /// before the email sync starts.
        /// </summary>
        private DornenoLdap dornenoLdap;
        /// <summary>
        /// Holds the query built by InitialiseSearchObject. GetLdapObject sets it to null after
        /// each search, so it must be rebuilt before the next search.
        /// </summary>
        private LdapQuery ldapQuery;
        private DornenoTextWriterTraceListener dornenoTrace;
        private LdapAppSettings ldapSetting;
        private string[] args;

        /// <summary>
        /// Holds the importer shared by all instances. InitialiseSearchObject creates it on first
        /// use, and SynchronizeUsers, SetUserType and SyncTables all rely on it.
        /// </summary>
        private static DornenoImportUser importUser = null;
        /// <summary>
        /// Holds the value of the "env" command line parameter. It names the administration section
        /// used for both the application and the importer.
        /// </summary>
        private static string adminSection = String.Empty;
        private Dorneno.DornenoApp.App dornenoApp;

        #region Constructors

        /// <summary>
        /// Constructor for dorneno ldap import
        /// </summary>        
        public DornenoLdapImport()
        {
            // Creates only empty containers here. This constructor does not read the
            // configuration, install tracing or check the licence.
            this.ldapConfig = new LdapConfigurationManager();
            this.ldapObject = new List<LdapObject>();
            this.ldapQuery = new LdapQuery();
        }

        /// <summary>
        /// Parameterized constructor for dorneno ldap import
        /// </summary>
        /// <param name="args">command line parameter</param>
        public DornenoLdapImport(string[] args)
        {
            this.args = args;
            // Must run before ReadConfiguration. ldapConfig is still null at this point, so every
            // WriteLog call in Initialize prints its raw text to the console.
            this.Initialize();
            this.ReadConfiguration();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Starts the process
        /// </summary>
        public void StartProcess()
        {
            // Numbers the directories for the log only, starting at 1. The first directory logs
            // "Reading the Directory node no: 1".
            int dirNo = 1;
            foreach (LdapDirectory dir in ldapConfig.LdapDirList)
            {
                // Builds a fresh query on each pass, because GetLdapObject sets ldapQuery to null
                // when it finishes. On the first pass this call also creates the shared importer.
                this.InitialiseSearchObject();
                this.WriteLog("Reading the Directory node no: {0}", dirNo.ToString());
                dirNo++;
                this.GetLdapObject(dir);
                if (ldapObject != null && ldapObject.Count > 0)
                {
                    if (ldapSetting.ImportToDorneno)
                    {
                        // Any exception from building the user objects in CreateDornenoUsers is
                        // not caught here, so it leaves StartProcess. Exceptions during
                        // synchronisation are traced, and the loop goes on with the next
                        // directory.
                        this.ImportUsersToDorneno(args, dir);
                    }

                    if (ldapSetting.TableOutPut)
                    {
                        this.TableOutPut();
                    }

                    if (ldapSetting.TextFileOutPut)
                    {
                        this.CSVOutPut(dir);
                    }
                }
                else
                {
                    this.WriteLog("No results found in the Directory");
                }
            }

            // Releases the last directory's results before the email sync, which builds its own
            // lists.
            ldapObject = null;
            GC.Collect();

            if (ldapSetting.ImportToDorneno)
            {
                // Runs only once, after all directories, and only when import is enabled. It
                // reuses the importer and the application created earlier.
                this.EmailDirectorySync();
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Gets user from the search result
        /// </summary>
        private void GetLdapObject(LdapDirectory dir)
        {                             
            // Starts from an empty list. If neither search mode is on, or the XSL file is missing,
            // the result is "0 records found" and StartProcess logs that no results were found.
            this.ldapObject = new List<LdapObject>();
            this.ldapQuery.Server = dir.DirectoryEntry;
            this.ldapQuery.ObjectClass = ldapConfig.LdapComSettingsList.ObjectClass;            
            this.ldapQuery.ObjectContainer = ldapConfig.LdapComSettingsList.ObjectContainer;
            this.ldapQuery.UserIdentifier = ldapConfig.LdapComSettingsList.UserIdentifier;
            this.ldapQuery.GroupIdentifier = ldapConfig.LdapComSettingsList.GroupIdentifier;
            // Marks the search as a user and group search. GetEmailLdapObject sets this flag to
            // true for email directories.
            this.ldapQuery.IsEmailSearch = false;
            this.ldapQuery.DetailedLogging = ldapConfig.LdapComSettingsList.Dump;
            this.ldapQuery.UseOIDDisplayName = ldapConfig.LdapComSettingsList.UseOIDDisplayName;

            // The LDAP search takes priority. XsltSearch is only consulted when LdapSearch is off.
            if (ldapSetting.LdapSearch)
            {
                // Disposes the searcher as soon as the results are in ldapObject. The group and
                // user filters and the query roots come from the directory entry.
                using (LdapSearcher searcher = new LdapSearcher(this.ldapQuery))
                {
                    searcher.GroupFilters = dir.DirectoryGroups;
                    searcher.UserFilters = dir.DirectoryUsers;
                    searcher.GroupQueryRoot = dir.GroupQuery;
                    searcher.UserQueryRoot = dir.UserQuery;
                    searcher.QueryRoot = dir.Query;
                    this.WriteLog("Fetching users from active directory...");
                    this.ldapObject = searcher.Search();
                }
            }
            else if (ldapSetting.XsltSearch)
            {
                XslSearcher searcher = new XslSearcher(this.ldapQuery);
                if (File.Exists(dir.XslPath)) 
                {
                    searcher.XslFilePath = dir.XslPath;

                    // Creates the XSL output folder on demand. A failure is only traced, and the
                    // check below decides what to do.
                    if (!Directory.Exists(ldapSetting.XslOutputPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(ldapSetting.XslOutputPath);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex, TraceLevel.Error.ToString());
                        }
                    }

                    if (Directory.Exists(ldapSetting.XslOutputPath))
                    {
                        // Uses a new GUID file name for each search, so directories in the same
                        // run do not overwrite each other's intermediate XML.
                        string tmpfile = Guid.NewGuid().ToString() + ".xml";
                        searcher.XslOutputPath = Path.Combine(ldapSetting.XslOutputPath, tmpfile);
                    }
                    else
                    {
                        this.WriteLog("Xml temporary output folder missing");
                        // Runs the search with an empty output path when the folder could not be
                        // created.
                        searcher.XslOutputPath = string.Empty;
                    }

                    this.WriteLog("Reading xsl file from {0}", searcher.XslFilePath);
                    this.WriteLog("Fetching users from active directory using XSL file...");
                    this.ldapObject = searcher.Search();
                    // Dumps the results only for XSL searches, and only when the TraceLevel
                    // setting asks for it.
                    this.PrintAllProperties();
                }
                else
                {
                    this.WriteLog("Xsl file not found");
                }
            }

            if (this.ldapObject != null)
            {
                this.WriteLog("{0} records found.", this.ldapObject.Count);
            }

            // Makes the next search depend on InitialiseSearchObject, which creates a new query.
            this.ldapQuery = null;
        }

        /// <summary>
        /// Print all the properties to the trace log
        /// </summary>
        private void PrintAllProperties()
        {
            // Write all the properties only if the trace level is critical
            if (System.Configuration.ConfigurationManager.AppSettings["TraceLevel"] == null)
            {
                // Does nothing when the TraceLevel application setting is absent.
                return;
            }

            // Compares without regard to case. The dump runs only when TraceLevel is exactly "4";
            // a value such as "3" returns here.
            if (string.Compare(System.Configuration.ConfigurationManager.AppSettings["TraceLevel"], "4", true) != 0)
            {
                return;
            }

            foreach (LdapObject curObject in this.ldapObject)
            {
                // Treats objects whose ObjectType is "Group" as LdapGroup and lists their members.
                // Every other object is cast to LdapUser and lists its MemberOf groups.
                if (curObject.ObjectType == "Group")
                {
                    LdapGroup curGroup = (LdapGroup)curObject;
                    Trace.WriteLine("Group Name = " + curGroup.ObjectName, "Critical");
                    foreach (string memberGroup in curGroup.Member)
                    {
                        Trace.WriteLine("Group Member " + memberGroup, "Critical");
                    }
                }
                else
                {
                    LdapUser userObj = (LdapUser)curObject;
                    Trace.WriteLine("User Name = " + userObj.ObjectName, "Critical");
                    foreach (string memberGroup in userObj.MemberOfGroup)
                    {
                        Trace.WriteLine("User MemberOf " + memberGroup, "Critical");
                    }
                }
            }
        }

        /// <summary>
        /// Imports user to dorneno database
        /// </summary>
        /// <param name="args">command line parameters</param>
        private void ImportUsersToDorneno(string[] args, LdapDirectory dir)
        {
            // Guards a second time against an empty result, because StartProcess already checks
            // this. CreateDornenoUsers must fill dornenoLdap before SynchronizeUsers reads its
            // users and tables.
            if (this.ldapObject != null && this.ldapObject.Count > 0)
            {
                this.CreateDornenoUsers(dir);
                try
                {
                    this.SynchronizeUsers(args);
                }
                catch (Exception ex)
                {
                    this.WriteLog("Error occured while synchronizing user");
                    Trace.WriteLine(ex, TraceLevel.Error.ToString());
                }
            }
            else
            {
                this.WriteLog("No results found for Directory.");
            }
        }

        /// <summary>
        /// Initialize the trace listener
        /// </summary>
        private void Initialize()
        {
            // Checks the configuration file before anything else. A file that cannot be loaded
            // ends the process with exit code 0 before any listener is installed.
            if (this.IsWellFormedXml())
            {
                // Removes all existing listeners, so from here on trace output goes only to the
                // Dorneno text writer built from the app settings.
                Trace.Listeners.Clear();
                this.dornenoTrace = new DornenoTextWriterTraceListener(ConfigurationManager.AppSettings);
                Trace.Listeners.Add(this.dornenoTrace);
                this.WriteLog("Initializing Search");
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("Config XML is not well formed ");
                System.Environment.Exit(0);
            }

            // Extract the admininstration configuration section
            DornenoLdapImport.adminSection = Dorneno.DornenoApp.App.ExtractParam(this.args, "env");
            
            // Initialize the Application
            Assembly assembly = Assembly.GetExecutingAssembly();
            string version = assembly.GetName().Version.ToString();
            string dornenoIniPath = Dorneno.DornenoApp.App.GetDornenoAdminIniPath();
            dornenoApp = new Dorneno.DornenoApp.App(dornenoIniPath, DornenoLdapImport.adminSection);
            // Requires a valid licence that also lists the required module code. Otherwise the
            // process logs the reason and exits with code 0.
            if (!dornenoApp.Config.License.CheckLicense() || dornenoApp.Config.License.Modules.IndexOf("LDAPADR") == -1)
            {
                string msg = "Invalid license for Dorneno LDAP Import, please contact to support department of Dorneno...";
                WriteLog(msg);
                System.Diagnostics.Trace.WriteLine(msg, System.Diagnostics.TraceLevel.Error.ToString());
                System.Environment.Exit(0);
            }
            WriteLog("License is valid for Dorneno LDAP Import.");
        }

        /// <summary>
        /// Reads the Configuration XML
        /// </summary>
        private bool IsWellFormedXml()
        {
            bool isValidConfig = false;
            try
            {
                //Load Configuration XML in the XML Document
                XmlDocument xmlDoc = new XmlDocument();
                // Treats the file as well formed when XmlDocument loads it without throwing. The
                // fixed configuration file name is resolved against the application base
                // directory.
                xmlDoc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CydeNix.exe.config"));
                isValidConfig = true;
            }
            catch (Exception ex)
            {
                // Writes the failure to the Windows event log, because the trace listener is not
                // installed yet when this check runs.
                EventLog.WriteEntry("LDAP Import Tool", "CONFIG XML IS NOT WELL FORMED : " + ex.Message, EventLogEntryType.Error);
                isValidConfig = false;
            }

            return isValidConfig;
        }

        /// <summary>
        /// Write email directory
        /// </summary>
        private void WriteEmailEntries(string docRootPath)
        {
            int dirNo = 1;
            // Searches each email directory, builds a new DornenoLdap from its results and has it
            // write the entries for the given document root. Both log lines report the same count,
            // emailObject.Count.
            foreach (LdapEmailDirectory edir in ldapConfig.LdapEmailDirList)
            {
                this.WriteLog("Reading Email directory {0} ", dirNo.ToString());
                this.WriteLog("Fetching users from active directory");

                List<LdapObject> emailObject = this.GetEmailLdapObject(edir);

                this.WriteLog("{0} users found", emailObject.Count);

                this.dornenoLdap = new DornenoLdap(this.ldapConfig, emailObject);
                this.dornenoLdap.ReadEmailDirectory(edir, docRootPath);
                this.WriteLog("{0} entries written to the file", emailObject.Count);

                dirNo++;
            }
        }

        /// <summary>
        /// Email Directory Synchronization
        /// </summary>
        private void EmailDirectorySync()
        {
            this.WriteLog("Starting email directory synchronization...");

            // Determine if remote doc root                        
            if (DornenoFSO.IsRemote(this.dornenoApp.Config.DocRoot))
            {
                try
                {
                    // Prepares and clears the temporary folder before entries are written. This
                    // way only files from this run are moved.
                    string curDir = ManageEmailPath();

                    // This function will create individual e-mail file.
                    this.WriteEmailEntries(this.dornenoApp.Config.DocRoot);

                    // write to docroot
                    if (Directory.Exists(curDir))
                    {
                        String[] files = Directory.GetFiles(curDir);
                        if (files.Length > 0)
                        {
                            string dstDir = DornenoGlobal.AssemblePath(this.dornenoApp.Config.DocRoot, "email");
                            // Creates the target folder through DornenoFSO, which is also used to
                            // move the files to the remote root.
                            if (!DornenoFSO.DirectoryExists(dstDir))
                            {
                                DornenoFSO.CreateDirectory(dstDir);
                            }

                            for (int index = 0; index < files.Length; index++)
                            {
                                // Keeps each file name and changes only its folder. For example,
                                // temp email\x.txt becomes DocRoot\email\x.txt.
                                string srcPath = DornenoGlobal.AssemblePath(curDir, Path.GetFileName(files[index]));
                                string dstPath = DornenoGlobal.AssemblePath(dstDir, Path.GetFileName(files[index]));
                                DornenoFSO.MoveFile(srcPath, dstPath);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Traces errors in the remote branch and does not rethrow them, so the finish
                    // message is still logged. The local branch has no such handler.
                    Trace.WriteLine("Failed to read e-mail - " + exception.Message, TraceLevel.Error.ToString());
                }
            }
            else // Local doc root
            {
                this.WriteEmailEntries(this.dornenoApp.Config.DocRoot);
            }

            this.WriteLog("Email directory synchronization finished");
        }

        /// <summary>
        /// Manages the Email path
        /// </summary>
        /// <returns>Email temporary file path</returns>
        private string ManageEmailPath()
        {
            // Determine the Local DornenoLDAP directory in the users temporary folder
            string rootDir = DornenoGlobal.AssemblePath(Path.GetTempPath(), "DornenoLDAP");

            // Create a sub folder for Email
            if (!Directory.Exists(rootDir))
            {
                // Puts the working folder under the current user's temporary path, in the sub
                // folder "DornenoLDAP".
                Directory.CreateDirectory(rootDir);
            }

            // Create the email temporary folder
            string curDir = DornenoGlobal.AssemblePath(rootDir, "email");
            if (Directory.Exists(curDir))
            {
                // Passes a *.* wildcard path to DornenoFSO.DeleteFile to clear a leftover folder.
                // A new folder is created instead when none exists.
                DornenoFSO.DeleteFile(DornenoGlobal.AssemblePath(curDir, "*.*"));
            }
            else
            {
                Directory.CreateDirectory(curDir);
            }

            return curDir;
        }

        /// <summary>
        /// Gets the Ldap object from the given object
        /// </summary>
        /// <param name="edir">LdapEmail Directory</param>
        /// <returns>List of users from Ldap</returns>
        private List<LdapObject> GetEmailLdapObject(LdapEmailDirectory edir)
        {            
            // Also creates the shared importer if it does not exist yet. The query it builds uses
            // the same credentials as the directory search.
            this.InitialiseSearchObject();
            this.ldapQuery.Server = edir.DirectoryEntry;
            this.ldapQuery.ObjectClass = ldapConfig.LdapComSettingsList.ObjectClass;            
            this.ldapQuery.ObjectContainer = ldapConfig.LdapComSettingsList.ObjectContainer;
            this.ldapQuery.UserIdentifier = ldapConfig.LdapComSettingsList.UserIdentifier;
            this.ldapQuery.GroupIdentifier = ldapConfig.LdapComSettingsList.GroupIdentifier;            
            // Switches the query into email mode. DetailedLogging is not set for this search.
            this.ldapQuery.IsEmailSearch = true;

            // filter user only if email xsl file ath is provided otherwise aproceed with search via ldap.
            if (edir.XslPath.Length > 0)
            {
                this.WriteLog("Search using XSL filter");
                XslSearcher searcher = new XslSearcher(this.ldapQuery);
                searcher.XslFilePath = edir.XslPath;
                // Uses a GUID without an extension as the output name. It is placed directly in
                // XslOutputPath, which is not created by this path.
                searcher.XslOutputPath = Path.Combine(ldapSetting.XslOutputPath, Guid.NewGuid().ToString());
                return searcher.Search();
            }

            using (LdapSearcher searcher = new LdapSearcher(this.ldapQuery))
            {
                // Sets only user filters and the query root, because email directories have no
                // group settings.
                searcher.UserFilters = edir.DirectoryUsers;
                searcher.QueryRoot = edir.Query;
                return searcher.Search();
            }
        }

        /// <summary>
        /// Synchronize Users with dorneno database
        /// </summary>
        /// <param name="args">Command line parameters</param>
        private void SynchronizeUsers(string[] args)
        {
            // Uses an incremental run by default. Full mode is on only when the "full" parameter
            // yields a non-empty value. Errors while reading it are swallowed and also leave the
            // run incremental.
            bool fullSync = false;
            NameValueCollection allDisabledUser = new NameValueCollection();
            this.WriteLog("Starting to import users to dorneno.");
            try
            {
                fullSync = Dorneno.DornenoApp.App.ExtractParam(args, "full").Length > 0;
            }
            catch
            {
            }

            this.WriteLog("{0} synchronisation started.", fullSync ? "Full" : "Incremental");

            // Connect dorneno
            if (importUser.ConnectDorneno())
            {
                // Writes the USERSCREATEDBYLDAP global variable only when the configured value is
                // zero or more, so negative values leave it untouched.
                if (ldapConfig.LdapComSettingsList.UserCreatedByLdap >= 0)
                {
                    importUser.Application.Config.SetGlobalVar("USERSCREATEDBYLDAP", ldapConfig.LdapComSettingsList.UserCreatedByLdap.ToString());
                }

                string maxExceeded = string.Empty;

                // Check if the license is good
                if ((importUser.HasLicenseData() && importUser.Application.User.UsersBelowMaximumLicensed(out maxExceeded)) || ldapConfig.LdapComSettingsList.DontCheckLicense == "1")
                {
                    long usersToSynchronise = 0;
                    long usersNotSynchronised = 0;
                    long newUsers = 0;
                    long disabled = 0;
                    long addedAsDisabled = 0;
                    long keptAsDisabled = 0;
                    // Begins the sync with the tables of the current dornenoLdap. It is paired
                    // with the EndSync call after the loop.
                    importUser.BeginSync(this.dornenoLdap.Tables);
                    int curUserSynchronise = 0;
                    this.WriteLog("Importing users to dorneno database...");
                    foreach (DornenoUser curDornenoUser in this.dornenoLdap.DornenoUser)
                    {
                        // Only synchronise users with profiles
                        if (curDornenoUser.UserProfile.Length > 0)
                        {
                            usersToSynchronise++;
                            // Skips users with an empty login name and counts them as failed
                            // without calling Sync.
                            if (string.IsNullOrEmpty(curDornenoUser.LoginName) == false && importUser.Sync(curDornenoUser, ldapConfig.LdapComSettingsList))
                            {
                                this.WriteLog("{0} user imported.", curDornenoUser.LoginName);
                                if (importUser.IsNewUser)
                                {
                                    newUsers++;
                                }

                                // Always synchronise templateuser
                                if (importUser.IsNewUser == true || fullSync == true || IsForcedProperty("templateuser") == true)
                                {
                                    importUser.TemplateUser = curDornenoUser.TemplateUser;
                                }

                                if (importUser.IsNewUser == false && fullSync == false)
                                {
                                    // For existing users in an incremental run, removes every
                                    // property that is not forced. SetUserType then sees only
                                    // forced flags and otherwise keeps the importer's values.
                                    RemoveNonForcedProperties(curDornenoUser.UserProperties);
                                }                                                        

                                SetUserType(curDornenoUser);
                                this.WriteLog(
                                    "{0}{1}|{2}|{3} a={4} v={5} dd={6} dsp={7}{8}",
                                    importUser.IsNewUser ? "New: " : string.Empty,
                                    curDornenoUser.LoginName,
                                    curDornenoUser.Language,
                                    curDornenoUser.UserProfile,
                                    importUser.Administrator,
                                    importUser.ViewClient,
                                    importUser.DornenoDirect,
                                    importUser.DspUser,
                                    importUser.TemplateUser.Length > 0 ? " T=[" + importUser.TemplateUser + "]" : string.Empty);

                                // Now check if the current user(add or exists) is within license
                                DornenoUserLicenseInfo result = importUser.CurrentUserLicenseOK();
                                // A user over the licence is counted as disabled. When the user
                                // has item fields, the login name and email go into the
                                // notification list.
                                if (result.Status == DornenoUserLicenseStatus.NotAvailable)
                                {
                                    disabled++;
                                    this.WriteLog("User [{0}] exceeds license ({1}), disabled.", curDornenoUser.LoginName, result.CategoriesExceeded);
                                    // Clears maxExceeded. The call after the loop assigns it again
                                    // before it is logged.
                                    maxExceeded = string.Empty;

                                    if (curDornenoUser.ItemFields.Count > 0)
                                    {
                                        allDisabledUser.Add(curDornenoUser.LoginName, this.GetEmailID(curDornenoUser.ItemFields));
                                    }
                                }
                                else if (result.Status == DornenoUserLicenseStatus.Available)
                                {
                                    if (importUser.IsNewUser && curDornenoUser.AddAsDisabled)
                                    {
                                        addedAsDisabled++;
                                    }

                                    // Counts existing non-administrator users as kept disabled
                                    // when EnableDisabledUsers is off.
                                    if (importUser.IsNewUser == false &&
                                        importUser.Administrator != 1 &&
                                        ldapConfig.LdapComSettingsList.EnableDisabledUsers == false)
                                    {
                                        keptAsDisabled++;
                                    }
                                }

                                // Commits each user separately. A failed commit adds to the failed
                                // count, while the user still counts among the users to
                                // synchronise.
                                if (!importUser.CommitCurrentUser())
                                {
                                    this.WriteLog("Failed to synchronise user [{0}]", curDornenoUser.LoginName);
                                    usersNotSynchronised++;
                                }

                                this.WriteLog("              ");
                                curUserSynchronise++;
                            }
                            else
                            {
                                this.WriteLog("Failed to synchronise user [{0}]", curDornenoUser.LoginName);
                                usersNotSynchronised++;
                            }
                        }

                        // Sync the table
                        this.SyncTables(curDornenoUser);
                    }

                    // Ends the sync and passes the DeleteUnavailableUsers setting to EndSync.
                    importUser.EndSync(ldapConfig.LdapComSettingsList.DeleteUnavailableUsers);
                    // Reports usersToSynchronise, which counts every user with a profile,
                    // including those that then failed. For example, 10 users with profiles and 2
                    // failures log "10 users synchronised ..., 2 failed."
                    this.WriteLog("Done. {0} users synchronised ({1} new), {2} failed.", usersToSynchronise, newUsers, usersNotSynchronised);

                    if (addedAsDisabled > 0)
                    {
                        this.WriteLog("{0} users are added as disabled user.", addedAsDisabled);
                    }

                    if (keptAsDisabled > 0)
                    {
                        this.WriteLog("{0} users are kept as disabled user.", keptAsDisabled);
                    }

                    // Checks the licence again after all commits, so any category exceeded during
                    // the sync is reported.
                    if (importUser.Application.User.UsersBelowMaximumLicensed(out maxExceeded) == false)
                    {
                        this.WriteLog("License exceeded: {0}", maxExceeded);
                    }

                    // Sends mail only when at least one user was disabled for licence reasons.
                    this.SendEmails(disabled, allDisabledUser);
                }
                else if (importUser.HasLicenseData() == false)
                {
                    this.WriteLog("Cannot synchronise - missing or incorrect Dorneno license data.");
                }
                else
                {
                    this.WriteLog("Cannot synchronise - more users than licensed: {0}", maxExceeded);
                    this.WriteLog("Licensed: Full{0,4}, View{1,4}, DD{2,4}, DSP{3,4}", importUser.Application.Config.License.Users, importUser.Application.Config.License.ViewClients, importUser.Application.Config.License.DornenoDirectUsers, importUser.Application.Config.License.DSPUsers);
                    this.WriteLog("Enabled : Full{0,4}, View{1,4}, DD{2,4}, DSP{3,4}", importUser.Application.User.GetUserCount(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.Full), importUser.Application.User.GetUserCount(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.View_Client), importUser.Application.User.GetUserCount(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DornenoDirect), importUser.Application.User.GetUserCount(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DSP));
                    // Lists at most 10 users from the categories that exceed the licence.
                    this.WriteLog("Users in exceeded categories (max. 10 shown):\n{0}", importUser.ListUnlicensedUsers(10));
                }
            }
            else
            {
                this.WriteLog("failed to connect to dorneno");
            }
        }

        /// <summary>
        /// Gets the Email Id from Ldap search
        /// </summary>
        /// <param name="nameValueCollection"></param>
        /// <returns></returns>
        private string GetEmailID(NameValueCollection nameValueCollection)
        {
            // Returns the value of the first key, in collection order, that equals "EMAIL" or
            // "EMAIL1" with matching case. For keys NAME, EMAIL1, EMAIL the value of EMAIL1 is
            // returned.
            foreach (string key in nameValueCollection)
            {
                if (string.Compare(key, "EMAIL", false) == 0)
                {
                    return nameValueCollection[key].ToString();
                }
                else if (string.Compare(key, "EMAIL1", false) == 0)
                {
                    return nameValueCollection[key].ToString();
                }
            }

            // Returns this text instead of null when no email key exists, so the notification
            // still has an entry for the user.
            return "Email mapping is missing.";
        }

        /// <summary> 
        /// Sends mail to administrator about disabled user
        /// </summary>
        /// <param name="disabled">Number of users disabled</param>
        /// <param name="allDisabledUser">Collection of all disabled users</param>
        private void SendEmails(long disabled, NameValueCollection allDisabledUser)
        {
            if (disabled > 0)
            {
                // Mails the collection of disabled users, using the sender, recipient and server
                // from the common settings.
                LdapOutPut.MailProfileToAdmin(allDisabledUser, ldapConfig.LdapComSettingsList.FromEmailID, ldapConfig.LdapComSettingsList.ToEmailID, ldapConfig.LdapComSettingsList.ServerName);
            }
        }

        /// <summary>
        /// Synchronize the table
        /// </summary>
        /// <param name="curDornenoUser">Current Dorneno User</param>
        private void SyncTables(DornenoUser curDornenoUser)
        {
            // Syncs a table value only when the user names a table. The login name, value,
            // description and disabled flag go to the importer.
            if (curDornenoUser.Table.Length > 0)
            {
                this.WriteLog(
                    "Table {0}: {1} [{2};{3};{4}]",
                    curDornenoUser.Table,
                    curDornenoUser.LoginName,
                    curDornenoUser.TableValue,
                    curDornenoUser.TableDescription,
                    curDornenoUser.TableValueDisabled);
                importUser.SyncTableValue(
                    curDornenoUser.LoginName,
                    curDornenoUser.Table,
                    curDornenoUser.TableValue,
                    curDornenoUser.TableDescription,
                    curDornenoUser.TableValueDisabled);
            }
        }        

        /// <summary>
        /// Sets the user type
        /// </summary>
        /// <param name="curDornenoUser">Current Dorneno User</param>
        private void SetUserType(DornenoUser curDornenoUser)
        {
            try
            {
                // Converts each flag to an integer when the property is present and keeps the
                // importer's current value when it is absent. A value that cannot be converted is
                // traced, and the remaining flags in the block are skipped.
                importUser.Administrator = curDornenoUser.UserProperties["Administrator"] != null ? System.Convert.ToInt32(curDornenoUser.UserProperties["Administrator"].ToString()) : importUser.Administrator;
                importUser.ViewClient = curDornenoUser.UserProperties["ViewClient"] != null ? System.Convert.ToInt32(curDornenoUser.UserProperties["ViewClient"].ToString()) : importUser.ViewClient;
                importUser.DornenoDirect = curDornenoUser.UserProperties["DornenoDirect"] != null ? System.Convert.ToInt32(curDornenoUser.UserProperties["DornenoDirect"].ToString()) : importUser.DornenoDirect;
                importUser.DspUser = curDornenoUser.UserProperties["DspUser"] != null ? System.Convert.ToInt32(curDornenoUser.UserProperties["DspUser"].ToString()) : importUser.DspUser;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, TraceLevel.Error.ToString());
            }
        }                

        /// <summary>
        /// Outputs data in XML format
        /// </summary>
        private void TableOutPut()
        {
            try
            {
                // Runs the XML output in two steps. The list is first serialised to
                // TableInPutFile, and GenerateTableXML then turns that file and the plugins into
                // TableOutPutFile.
                if (this.ldapObject != null && this.ldapObject.Count > 0)
                {
                    this.WriteLog("Creating Xml output");
                    // Serialisation errors are caught inside SerializeObject, so GenerateTableXML
                    // still runs, possibly on an older input file.
                    this.SerializeObject();
                    this.WriteLog("Import user to xml format start.");
                    LdapOutPut.GenerateTableXML(ldapSetting.TableInPutFile, ldapSetting.TablePlugins, ldapSetting.TableOutPutFile);
                    this.WriteLog("Import user to xml format successful.");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, TraceLevel.Error.ToString());
            }
        }

        /// <summary>
        /// This method serializes user to an xml file
        /// </summary>
        private void SerializeObject()
        {
            try
            {
                // Builds the serializer from the list's runtime type. The using block closes the
                // file even when Serialize throws.
                XmlSerializer ser = new XmlSerializer(this.ldapObject.GetType());
                using (TextWriter writer = new StreamWriter(ldapSetting.TableInPutFile))
                {
                    ser.Serialize(writer, this.ldapObject);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, TraceLevel.Error.ToString());
            }
        }

        /// <summary>
        /// This method outputs user in a csv file
        /// </summary>
        private void CSVOutPut(LdapDirectory dir)
        {
            try
            {
                if (this.ldapObject != null && this.ldapObject.Count > 0)
                {
                    this.WriteLog("Creating CSV file...");
                    this.WriteLog("Import user to csv file format start.");
                    // Writes the results of the current directory to TextFileLocation. The
                    // directory and settings are passed so that GenerateCSVFile can use them.
                    LdapOutPut.GenerateCSVFile(ldapSetting.TextFileLocation, this.ldapObject, dir, ldapSetting);
                    this.WriteLog("Import user to csv file format successful.");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, TraceLevel.Error.ToString());
            }
        }

        /// <summary>
        /// Creates dorneno user using the LDAP reference
        /// </summary>
        private void CreateDornenoUsers(LdapDirectory dir)
        {
            if (this.ldapObject.Count > 0)
            {
                this.WriteLog("{0} objects(user/groups) found.", this.ldapObject.Count.ToString());
                this.WriteLog("Creating dorneno user objects");
                // Builds the Dorneno users for this directory. Groups are read before users, and
                // SynchronizeUsers later reads the users and tables.
                this.dornenoLdap = new DornenoLdap(this.ldapConfig, this.ldapObject, dir);
                this.dornenoLdap.ReadLdapGroupObjects();
                this.dornenoLdap.ReadLdapUserObjects();
                this.WriteLog("Total dorneno users to be synchronised is {0}", dornenoLdap.DornenoUser.Count);
            }
        }

        /// <summary>
        /// Initialize the Search Object
        /// </summary>
        private void InitialiseSearchObject()
        {
            try
            {
                try
                {
                    // Creates the shared importer only once. If construction throws, the error is
                    // traced and importUser stays null.
                    if (DornenoLdapImport.importUser == null)
                    {
                        DornenoLdapImport.importUser = new DornenoImportUser("DECOSLDAPIMPORT", DornenoLdapImport.adminSection, this.dornenoApp);
                    }
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception, TraceLevel.Error.ToString());
                }

                this.WriteLog("Initializing search object.");
                // Replaces any earlier query with one that carries only the credentials and the
                // display name option. The callers add the server and the object settings.
                this.ldapQuery = new LdapQuery();
                this.ldapQuery.AuthenticationMethod = ldapConfig.LdapComSettingsList.AuthenticationType;
                // Passes the stored password through DornenoDecrypt2 before giving it to the
                // query.
                this.ldapQuery.EncryptedPassword = DornenoGlobal.DornenoDecrypt2(ldapConfig.LdapComSettingsList.Password);
                this.ldapQuery.UserName = ldapConfig.LdapComSettingsList.UserID;
                this.ldapQuery.UseOIDDisplayName = ldapConfig.LdapComSettingsList.UseOIDDisplayName;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, TraceLevel.Error.ToString());
            }
        }

        /// <summary>
        /// Reads the Configuration 
        /// </summary>
        private void ReadConfiguration()
        {
            try
            {
                LdapConfigValidator ldapConfigValidator = new LdapConfigValidator();
                // Validates the configuration first; the log reports this as XSD validation. Only
                // a valid file is opened as a mapped configuration at the validator's path.
                if (ldapConfigValidator.Validate())
                {
                    this.WriteLog("Validation succeeded with XSD");
                    this.WriteLog("Reading configuration");
                    ExeConfigurationFileMap execonfigMap = new ExeConfigurationFileMap();
                    execonfigMap.ExeConfigFilename = ldapConfigValidator.ConfigPath;
                    Configuration appConfig = ConfigurationManager.OpenMappedExeConfiguration(execonfigMap, ConfigurationUserLevel.None);
                    // Reads two named sections: the application settings that select the search
                    // mode and outputs, and the LDAP configuration with the directory lists.
                    ldapSetting = LdapAppSettings.FromConfigurationSection(appConfig.GetSection("Dorneno.Ldap.ApplicationSettings"));
                    ldapConfig = LdapConfigurationManager.FromConfigurationSection(appConfig.GetSection("Dorneno.Ldap.Configuration"));
                    // Empty directory or email lists are logged as warnings only, and the run
                    // continues.
                    if (ldapConfig.LdapDirList == null || ldapConfig.LdapDirList.Count == 0)
                    {
                        this.WriteLog("Directory setting missing. No users will be synchronise.");
                    }
                    if (ldapConfig.LdapEmailDirList == null || ldapConfig.LdapEmailDirList.Count == 0)
                    {
                        this.WriteLog("Email directory setting missing. No email list will be created");
                    }
                }
                else
                {
                    this.WriteLog("Provided LDAP configuration file is not valid.");
                    Trace.WriteLine(ldapConfigValidator.ErrorMessage, TraceLevel.Error.ToString());
                    // An invalid configuration ends the process with exit code 0 after the
                    // validator's message is traced.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                this.WriteLog("Error reading the configuration file");
                Trace.WriteLine(ex, TraceLevel.Error.ToString());
                // Waits for a key press before exiting, so the error stays visible on the console.
                Console.ReadKey();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Removes the non forced property from the collection
        /// </summary>
        /// <param name="userProperty">User Properties collection</param>
        private void RemoveNonForcedProperties(NameValueCollection userProperty)
        {
            try
            {
                // Iterates over AllKeys, which is an array, so removing keys inside the loop is
                // allowed. Keys whose value is null are skipped and stay in the collection.
                foreach (string key in userProperty.AllKeys)
                {
                    if (userProperty[key] == null)
                    {
                        continue;
                    }

                    if (this.IsForcedProperty(key) == false)
                    {
                        userProperty.Remove(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, TraceLevel.Error.ToString());
            }
        }

        /// <summary>
        /// This method determines whether the property is forced one to be changed
        /// on the bases of the ldap configuration
        /// </summary>
        /// <param name="property">Checks whether the property is to
        /// be forced or not</param>
        /// <returns>Indicator of the property is forced or not</returns>
        private bool IsForcedProperty(string property)
        {
            // Lowercases the name before the lookup. "TemplateUser" is looked up as "templateuser"
            // in the configured ForceProperty value.
            return ldapConfig.LdapComSettingsList.ForceProperty.IndexOf(property.ToLower()) >= 0;
        }

        /// <summary>
        /// Method to write a log line
        /// </summary>
        /// <param name="str">Message or format string</param>
        /// <param name="obj">Format arguments</param>
        private void WriteLog(string str, params object[] obj)
        {
            // Before the configuration is read, writes the message to the console as it is,
            // without formatting. A format such as "{0} records found." prints literally.
            if (ldapConfig == null)
            {
                Console.WriteLine(str);
                return;
            }
            // After that, a message is logged only when Verbose is exactly "1", and all other
            // values suppress it.
            if (string.Compare(ldapConfig.LdapComSettingsList.Verbose, "1") == 0)
            {
                Logger.WriteLog(str, obj);
            }
        }

        #endregion Private Methods
    }
}
