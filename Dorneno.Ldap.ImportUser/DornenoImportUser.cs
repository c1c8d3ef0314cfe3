using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;

namespace Dorneno.Ldap.ImportUser
{
    /// <summary>
    /// Class to import users from LDAP.
    /// </summary>
    public class DornenoImportUser
    {        
        /// <summary>
        /// Id to indicate that user is created by LDAP import.
        /// </summary>
        private string createdById = string.Empty;
        
        /// <summary>
        /// Id's for user to be deleted.
        /// </summary>
        private string toDeleteId = string.Empty;

        /// <summary>
        /// Is new user?.
        /// </summary>
        private bool isNewUser = false;

        /// <summary>
        /// Login name of the user to import.
        /// </summary>
        private string loginName = string.Empty;

        /// <summary>
        /// Language of the user to import.
        /// </summary>
        private string language = string.Empty;

        /// <summary>
        /// User profile of the user to import.
        /// </summary>
        private string userProfile = string.Empty;

        /// <summary>
        /// Name of the template user.
        /// </summary>
        private string templateUser = string.Empty;

        /// <summary>
        /// Table keys.
        /// </summary>
        private string tableKeys = string.Empty;

        /// <summary>
        /// Collection of all item fields to update on the user.
        /// </summary>
        private NameValueCollection itemFieldsCollection;

        /// <summary>
        /// Save table name.
        /// </summary>
        private string saveTableName = string.Empty;

        /// <summary>
        /// Save table key.
        /// </summary>
        private string saveTableKey = string.Empty;

        /// <summary>
        /// Interface variable for DornenoApp object.
        /// </summary>
        private App appObject;

        /// <summary>
        /// Represents current user while importing user.
        /// </summary>
        private DornenoItemUser itemUser;

        /// <summary>
        /// Represents current table while importing table.
        /// </summary>
        private Dorneno.DornenoItem.DornenoItem itemTable;


        /// <summary>
        /// Initializes a new instance of the DornenoImportUser class.
        /// </summary>
        /// <param name="myCreatedById">Create by Id, to indicate that this user is created by LDAP import.</param>
        /// <param name="adminSection">Admin section in configuration file, used for database connectivity.</param>
        /// <param name="app">DornenoApp instance.</param>
        public DornenoImportUser(string myCreatedById, string adminSection, App app)
        {
            // Don't allow longer created by ids.
            createdById = myCreatedById.Length > (32) ? myCreatedById.Substring(0, 32) : myCreatedById;
            // createdById is cut to 32 characters, and toDeleteId to 30 plus "-D", so both fit in
            // 32. Example: "LDAP" gives "LDAP-D". myCreatedById must not be null.
            toDeleteId = ((createdById.Length > 30) ? createdById.Substring(0, 30) : createdById) + "-D";
            this.appObject = app;
            // Changes AppId on the App instance passed in, so every other holder of that instance
            // sees LDAPIMPORT as well.
            appObject.AppId = "LDAPIMPORT";

            itemFieldsCollection = new NameValueCollection();
        }

        /// <summary>
        /// Gets App is Dorneno application interface.
        /// </summary>
        /// <value>The app.</value>
        public App Application
        {
            get { return appObject; }
        }

        public string DatabaseConnectionErrorMessage
        {
            get { return appObject.DataConn.DatabaseConnectionErrorMessage; }
        }

        /// <summary>
        /// Gets a value indicating whether IsNewUser.
        /// </summary>
        /// <value>
        ///   <c>true</c> if new user; otherwise, <c>false</c>.
        /// </value>
        public bool IsNewUser
        {
            get { return isNewUser; }
        }

        /// <summary>
        /// Gets or sets the template user.
        /// </summary>
        /// <value>The template user.</value>
        public string TemplateUser
        {
            get { return templateUser; }
            // Sync clears templateUser, so set this after Sync for each user. A non-empty value
            // copies the template's properties at once. CommitCurrentUser copies them again after
            // the imported fields. A null value throws.
            set
            {
                templateUser = value;
                if (templateUser.Length > 0)
                {
                    this.itemUser.CopyPropertiesFromOtherUser(templateUser);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the administrator.
        /// </summary>
        /// <value>The administrator.</value>
        public int Administrator
        {
            get
            {
                // BOL1 holds "1" for administrators, and any other value reads as 0. The setter
                // ignores values other than 0 and 1. Like every user property here, it needs a
                // prior Sync.
                if (this.itemUser.ItemDataRow["BOL1"].ToString() == "1")
                {
                    return 1;
                }

                return 0;
            }

            set
            {
                if ((value == 0) || (value == 1))
                {
                    this.itemUser.ItemDataRow["BOL1"] = value.ToString();
                }
            }
        }

        /// <summary>
        /// Gets or sets the dorneno direct.
        /// </summary>
        /// <value>The dorneno direct.</value>
        public int DornenoDirect
        {
            get
            {
                if (this.itemUser.IsUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DornenoDirect))
                {
                    return 1;
                }

                return 0;
            }

            set
            {
                if ((value == 0) || (value == 1))
                {
                    this.itemUser.SetUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DornenoDirect, value == 1);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the view client.
        /// </summary>
        /// <value>1 = true; 0 = false;.</value>
        public int ViewClient
        {
            get
            {
                if (this.itemUser.IsUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.ViewClientWithDMSU))
                {
                    return 1;
                }

                return 0;
            }

            // 0 sets the DceShell type and 1 sets ViewClientWithDMSU. Both use the single-argument
            // SetUserType, not the on/off form that DornenoDirect and DspUser use. Other values
            // change nothing.
            set
            {
                if (value == 0)
                {
                    this.itemUser.SetUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DceShell);
                    return;
                }
                else if (value == 1)
                {
                    this.itemUser.SetUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.ViewClientWithDMSU);
                }
            }
        }

        /// <summary>
        /// Gets or sets the DSP user.
        /// </summary>
        /// <value>The DSP user.</value>
        public int DspUser
        {
            get
            {
                if (this.itemUser.IsUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DSPUser))
                {
                    return 1;
                }

                return 0;
            }

            set
            {
                if ((value == 0) || (value == 1))
                {
                    this.itemUser.SetUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DSPUser, value == 1);
                }
            }
        }

        /// <summary>
        /// Gets the tables item.
        /// </summary>
        /// <value>The tables item.</value>
        private Dorneno.DornenoItem.DornenoItem ItTable
        {
            // Created once and reused by every SyncTableValue call. Only ItemKey is switched for
            // each value.
            get
            {
                if (itemTable == null)
                {
                    itemTable = Dorneno.DornenoItem.DornenoItem.GetItemFromType("TABLECON");
                    itemTable.Application = appObject;
                }

                return itemTable;
            }
        }

        /// <summary>
        /// Connects to the dorneno system using the dorneno directory file.
        /// </summary>
        /// <returns>True if ok; otherwise false.</returns>
        public bool ConnectDorneno()
        {
            // Does not connect. It only reports whether the existing connection failed.
            if (appObject.DataConn.DatabaseConnectionError)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the license data in the database.
        /// </summary>
        /// <returns>True if found; otherwise false.</returns>
        public bool HasLicenseData()
        {
            return appObject.Config.License.CheckLicense();
        }

        /// <summary>
        /// Starts synchronization process.
        /// </summary>
        /// <param name="tables">List of tables.</param>
        public void BeginSync(ArrayList tables)
        {
            // Import runs as mark and sweep. BeginSync marks every user and table value this
            // import created with toDeleteId. Sync and SyncTableValue put createdById back on each
            // one still found. EndSync handles whatever keeps the mark. The timeout applies to
            // every later command on this connection.
            appObject.DataConn.CommandTimeout = 90;
            // Set all imported users to deleted.
            string query = "UPDATE ITEM SET ITEM_CREATED_BY=" + appObject.DataConn.SqlEncode(toDeleteId) +
                " WHERE IT_PARENT_KEY='USERMENU' AND ITEMTYPE_KEY='USRINFO'" +
                " AND ITEM_CREATED_BY=" + appObject.DataConn.SqlEncode(createdById) + " AND ITEM_DELETED IS NULL";
            appObject.DataConn.SqlExec(query, Index.PK_ITEM);

            // Get tablecon keys for imported tables.
            tableKeys = string.Empty;
            // Each entry is "name" or "name|key" and is resolved by GetTableKey. Tables that
            // cannot be resolved are left out of tableKeys.
            if ((tables != null) && (tables.Count > 0))
            {
                // Get table keys.
                foreach (string s in tables)
                {
                    string key = GetTableKey(s);
                    if (key.Length > 0)
                    {
                        if (tableKeys.Length > 0)
                        {
                            tableKeys += ",";
                        }

                        tableKeys += appObject.DataConn.SqlEncode(key);
                    }
                }


                if (tableKeys.Length > 0)
                {
                    // Update createdby of all rows for values from tables that may have been imported.
                    try
                    {
                        // One key gives "=k", and several give " IN (k1,k2)". Only value rows
                        // created by this import are marked.
                        query = (tableKeys.IndexOf(',') > 0) ? (" IN (" + tableKeys + ")") : ("=" + tableKeys);
                        query = "UPDATE ITEM SET ITEM_CREATED_BY=" + appObject.DataConn.SqlEncode(toDeleteId) +
                            " WHERE IT_PARENT_KEY" + query + " AND ITEMTYPE_KEY='TABLECON'" +
                            " AND ITEM_CREATED_BY=" + appObject.DataConn.SqlEncode(createdById) + " AND ITEM_DELETED IS NULL";
                        appObject.DataConn.SqlExec(query, Index.PK_ITEM);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e);
                    }

                    // VALUE TABLE ITEMS THAT WERE CREATED IN DDTI BUT ARE NOT RELATED TO ANY USER - DELETE THEM
                    try
                    {
                        query = (tableKeys.IndexOf(',') > 0) ? (" IN (" + tableKeys + ")") : ("=" + tableKeys);
                        // Value rows with no COMPANY are tied to no login, because SyncTableValue
                        // always sets one. They are marked deleted now, whoever created them.
                        // Failures are traced and the sync continues.
                        query = "UPDATE ITEM SET ITEM_DELETED=" + appObject.DataConn.DateToSql(DateTime.Now, true) +
                            " WHERE IT_PARENT_KEY" + query + " AND ITEMTYPE_KEY='TABLECON' AND COMPANY IS NULL" +
                            " AND ITEM_DELETED IS NULL";
                        appObject.DataConn.SqlExec(query, Index.PK_ITEM);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e);
                    }
                }
            }
        }

        /// <summary>
        /// Synchronize ldap user info with dorneno user.
        /// </summary>
        /// <param name="dornenoUser">Dorneno user info.</param>
        /// <param name="commonSettings">Common settings.</param>
        /// <returns>True if ok; otherwise false.</returns>
        public bool Sync(DornenoUser dornenoUser, CommonSettings commonSettings)
        {
            if (commonSettings == null)
            {
                throw new ArgumentNullException(nameof(commonSettings));
            }
            else if (dornenoUser == null)
            {
                throw new ArgumentNullException(nameof(dornenoUser));
            }

            // Initially create user item.
            itemUser = new DornenoItemUser();
            // A fresh item per call, so nothing from the previous user carries over. The per-user
            // fields below are reset for the same reason.
            itemUser.Application = appObject;

            // Init user at one time.
            loginName = dornenoUser.LoginName;
            language = dornenoUser.Language;
            userProfile = dornenoUser.UserProfile;
            templateUser = string.Empty;
            isNewUser = false;

            this.itemFieldsCollection.Clear();

            if (dornenoUser.ItemFields != null && dornenoUser.ItemFields.Count > 0)
            {
                this.itemFieldsCollection.Add(dornenoUser.ItemFields);
            }

            try
            {
                itemUser.UserName = dornenoUser.LoginName;
                // There are three cases. With no row at all, a new user is created. A deleted row
                // is undeleted and treated as new. Otherwise the existing user is kept. A failed
                // undelete is ignored; the Exists check below then skips the rest, and false is
                // returned.
                if (!itemUser.ExistsOrDeleted)
                {
                    itemUser.NewItem(dornenoUser.LoginName);
                    isNewUser = true;
                }
                else if (!itemUser.Exists)
                {
                    // See if existing user can be reused.
                    try
                    {
                        itemUser.UndeleteItem();
                    }
                    catch
                    {
                    }

                    isNewUser = true;
                }

                if (itemUser.Exists)
                {
                    // Set user type and enabled initially for new users.
                    if (isNewUser)
                    {
                        itemUser.SetUserType(Dorneno.DornenoDoc.DornenoUser.DornenoUserType.DceShell);
                        // New users get the DceShell type. They start disabled only when
                        // AddAsDisabled is set.
                        itemUser.Enabled = (dornenoUser.AddAsDisabled) ? false : true;
                    }
                    else if (!itemUser.Enabled && commonSettings.EnableDisabledUsers)
                    {
                        // An existing disabled user is re-enabled only when the common settings
                        // ask for it.
                        itemUser.Enabled = true;
                    }

                    // Set and add user profiles.
                    if (dornenoUser.UserProfile.Length > 0)
                    {
                        // Existing users keep their profiles when DontChangeProfile is set. With
                        // AddProfile 1, the current keys are kept and count toward the limit.
                        if (isNewUser || !dornenoUser.DontChangeProfile)
                        {
                            string key;
                            string newProfiles = string.Empty;
                            string[] profiles = this.userProfile.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            int count = 0;

                            // Add (keep) existing
                            if (dornenoUser.AddProfile == 1)
                            {
                                newProfiles = itemUser.UserProfileKey;
                                count = newProfiles.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Length;
                            }

                            foreach (string prof in profiles)
                            {
                                bool found = DornenoUserProfile.FindByName(appObject, prof, out key);
                                // The pipes on both sides make this a whole-key match: "|A|B|"
                                // contains "|B|" but not "|AB|". A profile that does not exist is
                                // created in the user's language.
                                if (!found || !("|" + newProfiles + "|").Contains("|" + key + "|"))
                                {
                                    // Check max number of user profiles
                                    if (count < 7)
                                    {
                                        if (!found)
                                        {
                                            DornenoUserProfile.Create(appObject, prof, language, out key);
                                        }

                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            var dup = new DornenoUserProfile(key, appObject);
                                            dup.GetUsersLinkedToProfile();
                                            // Users already linked to the profile are refreshed at
                                            // once, before this user is committed.
                                            dup.UpdateUsersDetails();
                                            newProfiles = newProfiles + "|" + key;
                                            count++;
                                        }
                                    }
                                    else
                                    {
                                        Trace.WriteLine(
                                         string.Format("Cannot assign '{0}' userprofile to user '{1}' as maximum limit of userprofiles is reached.", prof, dornenoUser.LoginName), "Warning");
                                    }
                                }
                            }

                            // Remove | if necessary from begin and end.
                            newProfiles = newProfiles.Trim(new char[] { '|' });
                            // When nothing resolved, the user's current profile key stays as it
                            // was.
                            if (newProfiles.Length > 0)
                            {
                                itemUser.UserProfileKey = newProfiles;
                            }
                        }
                    }

                    // Clears the BeginSync mark so EndSync keeps this user. It takes effect only
                    // after CommitCurrentUser.
                    itemUser.ItemDataRow["ITEM_CREATED_BY"] = createdById;

                    // Set email notifications.
                    if (dornenoUser.EmailNotification == 1)
                    {
                        // 1 turns notifications on with the given duration and 0 turns them off.
                        // Any other value leaves the stored setting alone. The registration flags
                        // below follow the same rule and are touched only when EMAIL1 is supplied.
                        itemUser.ItemDataRow["BOL3"] = 1;
                        itemUser.ItemDataRow["NUM3"] = dornenoUser.EmailNotificationDuration;
                    }
                    else if (dornenoUser.EmailNotification == 0)
                    {
                        itemUser.ItemDataRow["BOL3"] = 0;
                    }

                    if (!string.IsNullOrEmpty(dornenoUser.ItemFields["EMAIL1"]))
                    {
                        itemUser.ItemDataRow["EMAIL1"] = dornenoUser.ItemFields["EMAIL1"];

                        if (dornenoUser.EmailRegistration == 1)
                        {
                            itemUser.EmailRegistration = true;
                        }
                        else if (dornenoUser.EmailRegistration == 0)
                        {
                            itemUser.EmailRegistration = false;
                        }

                        if (dornenoUser.SentEmailRegistration == 1)
                        {
                            itemUser.SentEmailRegistration = true;
                        }
                        else if (dornenoUser.SentEmailRegistration == 0)
                        {
                            itemUser.SentEmailRegistration = false;
                        }
                    }

                    if (dornenoUser.OverwriteUserRights == 1 || isNewUser)
                    {
                        string userProfileKey = string.Empty;
                        // Rights come from the first profile name only. A name that is not found
                        // passes an empty key.
                        DornenoUserProfile.FindByName(appObject, dornenoUser.UserProfile.Split('|')[0], out userProfileKey);
                        itemUser.UpdateUserRightsFromUserProfiles(userProfileKey);
                    }
                }

                return itemUser.Exists;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return false;
        }

        /// <summary>
        /// Checks if current user is using a license within domanis of current license.
        /// </summary>
        /// <returns>DornenoUserLicenseInfo</returns>
        public DornenoUserLicenseInfo CurrentUserLicenseOK()
        {
            DornenoUserLicenseInfo userLicenseInfo = null;
            string invalidLicenseMessage = string.Empty;
            Trace.WriteLine("Checking for allowed license using method 'UserTypeWithinLicense'", "Info");

            // Check license availability for current user
            if (!itemUser.Enabled || (!IsNewUser && (Administrator == 1)))
            {
                // Disabled users and existing administrators are not checked. A user beyond the
                // license is disabled here, but the change is stored only by CommitCurrentUser.
                // Needs a prior Sync.
                userLicenseInfo = new DornenoUserLicenseInfo(DornenoUserLicenseStatus.NotVerified, string.Empty);
            }
            else if (itemUser.Application.User.UserTypeWithinLicense(itemUser.UserType, out invalidLicenseMessage, false))
            {
                userLicenseInfo = new DornenoUserLicenseInfo(DornenoUserLicenseStatus.Available, string.Empty);
            }
            else
            {
                // Users beyond the licensed domain are disabled.
                itemUser.Enabled = false;
                userLicenseInfo = new DornenoUserLicenseInfo(DornenoUserLicenseStatus.NotAvailable, invalidLicenseMessage);
            }

            return userLicenseInfo;
        }

        /// <summary>
        /// Commits current user.
        /// </summary>
        /// <returns>True if ok; otherwise false.</returns>
        public bool CommitCurrentUser()
        {
            try
            {
                // Only keys that match a column on the user row are written; other keys are
                // skipped without notice. Values are converted by DornenoGlobal.Parse according to
                // the column name.
                foreach (string key in itemFieldsCollection)
                {
                    if (itemUser.ItemDataRow.Table.Columns.Contains(key))
                    {
                        itemUser.ItemDataRow[key] = DornenoGlobal.Parse(key, itemFieldsCollection[key]);
                    }
                }

                if (!string.IsNullOrEmpty(TemplateUser))
                {
                    // Runs after the field copy, so any column the template sets replaces the
                    // imported value.
                    itemUser.CopyPropertiesFromOtherUser(TemplateUser);
                }

                string actionBooksKey = "AB_ROOT_" + itemUser.UserName;


                itemUser.Commit();

                // Runs after Commit, so the user is stored first. InitActionBooks runs only when
                // the user's action book root is missing; for user U1 the key is AB_ROOT_U1.
                if (!Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(actionBooksKey, appObject).Exists)
                {
                    itemUser.InitActionBooks();
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return false;
        }

        /// <summary>
        /// Removes unavailable users from dorneno system, or updates user to indicated that they it unavailable in the external source.
        /// </summary>
        /// <param name="deleteUnavailableUsers">True if all users that were imported, but can not be found in the external source should be removed from dorneno.</param>
        public void EndSync(bool deleteUnavailableUsers)
        {
            // Delete old users
            string query;

            // Mark all users that do not exist anymore in device and should be deleted.
            if (deleteUnavailableUsers)
            {
                // Users still carrying toDeleteId were not seen in this import. They are either
                // marked deleted now, or only flagged with BOL6 = 1 and kept.
                query = "UPDATE ITEM SET ITEM_DELETED=" + appObject.DataConn.DateToSql(DateTime.Now, true) + " WHERE IT_PARENT_KEY='USERMENU' AND ITEMTYPE_KEY='USRINFO'" +
                    " AND ITEM_CREATED_BY=" + appObject.DataConn.SqlEncode(toDeleteId) + " AND ITEM_DELETED IS NULL";
                appObject.DataConn.SqlExec(query, Index.PK_ITEM);
            }
            else
            {
                query = "UPDATE ITEM SET BOL6='1' WHERE IT_PARENT_KEY='USERMENU' AND ITEMTYPE_KEY='USRINFO'" +
                " AND ITEM_CREATED_BY=" + appObject.DataConn.SqlEncode(toDeleteId) + " AND ITEM_DELETED IS NULL";
                appObject.DataConn.SqlExec(query, Index.PK_ITEM);
            }

            // Tables were synced; set changed flags, but maybe they were already deleted.
            if (tableKeys.Length > 0)
            {
                try
                {
                    query = (tableKeys.IndexOf(',') > 0) ? (" IN (" + tableKeys + ")") : ("=" + tableKeys);
                    // Values still marked were not seen by SyncTableValue. BOL1 is the same column
                    // that SyncTableValue sets to "1" for a disabled value.
                    query = "UPDATE ITEM SET BOL1='1' WHERE IT_PARENT_KEY" + query + " AND ITEMTYPE_KEY='TABLECON'" +
                        " AND ITEM_CREATED_BY=" + appObject.DataConn.SqlEncode(toDeleteId) + " AND ITEM_DELETED IS NULL";
                    appObject.DataConn.SqlExec(query, Index.PK_ITEM);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Lists the unlicensed users.
        /// </summary>
        /// <param name="maxShown">The Maximum result.</param>
        /// <returns>String of login names separated by new lines, and for each line followed by description between brackets.</returns>
        public string ListUnlicensedUsers(int maxShown)
        {
            string usersText = string.Empty;

            int count = 0;

            // Users flagged with BOL6 by EndSync are left out.
            string query = "SELECT TEXT7, NUM5 FROM ITEM WHERE IT_PARENT_KEY='USERMENU' AND ITEMTYPE_KEY='USRINFO'" +
                  " AND ITEM_DELETED IS NULL AND (BOL6 IS NULL OR BOL6='0') ORDER BY TEXT7";

            DataSet data = new DataSet("ITEM");
            appObject.DataConn.SqlQuery(query, data, "ITEM", Index.PK_ITEM);
            foreach (DataRow row in data.Tables[0].Rows)
            {
                string loginname = DornenoGlobal.ConvertNullAndTrim(row["TEXT7"]).ToUpper();
                int usertype = DornenoGlobal.ConvertNullToInt32(row["NUM5"]);

                string text;
                if (!itemUser.Application.User.UserTypeWithinLicense(usertype, out text, false))
                {
                    // number declares possibility to add information.
                    if (usersText.Length > 0)
                    {
                        usersText += "\n";
                    }

                    usersText += loginname + ": " + text;
                    count++;
                    // The limit is checked after adding, so a maxShown of 0 or less still returns
                    // one entry. Output example: "U1: text\nU2: text". Needs itemUser from a prior
                    // Sync.
                    if (count >= maxShown)
                    {
                        break;
                    }
                }
            }

            return usersText;
        }

        /// <summary>
        /// Sync table value of user.
        /// </summary>
        /// <param name="nameOfLogin">Login name.</param>
        /// <param name="passTable">Pass table.</param>
        /// <param name="passTableValue">Pass table value.</param>
        /// <param name="passTableDescription">Pass table description.</param>
        /// <param name="passTableValueDisabled">Pass table value disabled.</param>
        /// <returns>True if ok; otherwise false.</returns>
        public bool SyncTableValue(string nameOfLogin, string passTable, string passTableValue, string passTableDescription, bool passTableValueDisabled)
        {
            string tableKey = GetTableKey(passTable);
            if (tableKey.Length > 0)
            {
                // Logins are stored upper-case in COMPANY, so the lookup and the stored value use
                // the same case.
                nameOfLogin = nameOfLogin.ToUpper();

                string query = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=" + appObject.DataConn.SqlEncode(tableKey) +
                    " AND COMPANY=" + appObject.DataConn.SqlEncode(nameOfLogin);
                string itemKey = appObject.DataConn.SqlFirstString(query, Index.IX_TABLECON_COMPANY);

                if (itemKey.Length > 0)
                {
                    ItTable.ItemKey = itemKey;
                }
                else
                {
                    ItTable.NewItem(tableKey, "TABLECON");
                }

                // If NewItem leaves no key, nothing is written but true is still returned. False
                // only means the table could not be resolved.
                if (ItTable.ItemKey.Length > 0)
                {
                    if (ItTable.IsDeleted)
                    {
                        ItTable.UndeleteItem();
                    }

                    // Use item row directly to prevent 50 fields.
                    ItTable.ItemDataRow["COMPANY"] = nameOfLogin;
                    ItTable.ItemDataRow["SUBJECT1"] = passTableValue;
                    ItTable.ItemDataRow["TEXT1"] = passTableDescription;
                    ItTable.ItemDataRow["BOL1"] = (passTableValueDisabled) ? "1" : "0";
                    // Clears the BeginSync mark so EndSync does not flag this value.
                    ItTable.ItemDataRow["ITEM_CREATED_BY"] = createdById;

                    ItTable.Commit();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets table key.
        /// </summary>
        /// <param name="table">Table.</param>
        /// <returns>Table key.</returns>
        private string GetTableKey(string table)
        {
            // Accepts "name" or "name|key". Only the last resolved name is cached, and by name
            // only: "T|K2" after "T|K1" returns K1 and skips the undelete below.
            string tabname = string.Empty;
            string tabKey = string.Empty;

            string[] firstSplit = table.Split('|');

            bool exists = false;

            try
            {
                tabname = firstSplit[0];

                if (tabname == saveTableName)
                {
                    return saveTableKey;
                }

                if (firstSplit.Length > 1)
                {
                    tabKey = firstSplit[1];
                    exists = appObject.Item.ItemExistsOrDeleted(tabKey);
                }
                else
                {
                    string query = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY='TABLEMENU' AND ITEMTYPE_KEY='CONTAINER'" +
                        " AND ITEMTYPE_KEY2='TABLECON' AND TEXT1=" + appObject.DataConn.SqlEncode(tabname);

                    tabKey = appObject.DataConn.SqlFirstString(query, Index.PK_ITEM);

                    exists = tabKey.Length > 0;
                }

                if (exists)
                {
                    // An existing table and its link under TABLEMENU are both undeleted.
                    string query = "UPDATE ITEM SET ITEM_DELETED=NULL WHERE ITEM_KEY=" +
                        appObject.DataConn.SqlEncode(tabKey) + " AND ITEM_DELETED IS NOT NULL";
                    appObject.DataConn.SqlExec(query);

                    query = "UPDATE ITEMREL SET ITEMREL_DELETED=NULL WHERE PARENT_KEY='TABLEMENU' AND CHILD_KEY=" +
                        appObject.DataConn.SqlEncode(tabKey) + " AND ITEMREL_DELETED IS NOT NULL";
                    appObject.DataConn.SqlExec(query, Index.PK_ITEMREL);
                }
                else
                {
                    // Add new value table.
                    DornenoItemTable newTable = new DornenoItemTable();
                    newTable.Application = appObject;

                    // With only a name, tabKey is still empty when passed to NewItem. If NewItem
                    // fails, the given key, possibly empty, is returned and cached for that name.
                    if (newTable.NewItem(tabKey, tabname))
                    {
                        tabKey = newTable.ItemKey;
                    }
                }
            }
            catch (Exception e)
            {
                // Not cached: the next call tries again
                Trace.WriteLine(e);
                return string.Empty;
            }

            saveTableName = tabname;
            saveTableKey = tabKey;

            return tabKey;
        }
    }
}
