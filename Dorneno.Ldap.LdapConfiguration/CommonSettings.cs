/*
 * Turns the general options of the import configuration into one settings object: log verbosity
 * and dump path, name prefixes to strip, properties to force, account flags, bind credentials and
 * authentication type, mail settings, and the object classes, container attributes and identifier
 * attributes used in directory queries. Create reads the section's direct child elements into a
 * name/value collection through LdapGlobal. It starts from a fresh instance whose constructor sets
 * the defaults, then overwrites each field from the collection or with a fixed fallback.
 * SetAuthenticationType maps a text name to a DirectoryServices flag, and a nested comparer orders
 * the prefix list longest first.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.DirectoryServices;
    using System.Xml;

    public class CommonSettings : System.Configuration.IConfigurationSectionHandler
    {
        private string verbose; // verbose option determining verbosity level in log
        private string dump; // path to the dump file
        /// <summary>
        /// After Create, holds lowercase entries sorted longest first, each ending in an apostrophe
        /// or in an added trailing space.
        /// </summary>
        private ArrayList prefixes; // list with prefixes that should be filtered from name
        private ArrayList forceProperty; // a list of properties that must always be present
        /// <summary>
        /// After Create, 1 when USERSCREATEDBYLDAP is absent, 0 or 1 when set to that, and -1 for
        /// any other value from 2 to 255.
        /// </summary>
        private int userCreatedByLdap = default(int); // Flag to indicate whether the user that is imported should be created in the domain, and enabled
        private string userID; // credentials to import users
        private string password; // credentials to import users
        private string fromEmailID; // from email id
        private string toEmailID; // to email id
        private string serverName; // email server name
        private AuthenticationTypes authenticationType; // authentication type
        private bool enableDisabledUsers; // enable disabled users 
        private bool deleteUnavailableUsers; // delete unavailable users
        private string dontCheckLicense; // dont CheckLicense
        private Dictionary<string, string> objectContainer; // object container
        private Dictionary<string, string> objectclass; // object classes
        private string userIdentifier = string.Empty; // userIdentifier
        private string groupIdentifier = string.Empty; // group identifier

        /// <summary>
        /// Sets the defaults for EnableDisabledUsers (true), DeleteUnavailableUsers and
        /// UseOIDDisplayName (false); Create changes these only when the matching key has a
        /// non-empty value. Create always reassigns the object class, container and identifier
        /// entries, and when GroupContainer is absent it uses "memberof" as its own fallback, not
        /// the "memberOf" set here.
        /// </summary>
        public CommonSettings()
        {
            // object containers for query
            this.objectContainer = new Dictionary<string, string>();
            this.objectContainer.Add("GroupContainer", "memberOf");
            this.objectContainer.Add("UserContainer", "member");

            // object classes for query
            this.objectclass = new Dictionary<string, string>();
            this.objectclass.Add("Group", "group");
            this.objectclass.Add("User", "user");

            this.userIdentifier = "cn";
            this.groupIdentifier = "cn";

            // by default enableDisabledUsers is set to true and deleteUnavailableUsers to false
            this.enableDisabledUsers = true;
            this.deleteUnavailableUsers = false;
            this.UseOIDDisplayName = false;
        }

        public string Verbose => this.verbose;

        public string Dump => this.dump;

        public ArrayList Prefixes => this.prefixes;

        public ArrayList ForceProperty => this.forceProperty;

        public int UserCreatedByLdap => this.userCreatedByLdap;

        public string UserID => this.userID;

        public string Password => this.password;

        public AuthenticationTypes AuthenticationType => this.authenticationType;

        public string FromEmailID => this.fromEmailID;

        public string ToEmailID => this.toEmailID;

        public string ServerName => this.serverName;

        public string DontCheckLicense => this.dontCheckLicense;

        public Dictionary<string, string> ObjectClass => this.objectclass;

        public Dictionary<string, string> ObjectContainer => this.objectContainer;

        public string UserIdentifier => this.userIdentifier;

        public string GroupIdentifier => this.groupIdentifier;

        public bool EnableDisabledUsers => this.enableDisabledUsers;

        public bool DeleteUnavailableUsers => this.deleteUnavailableUsers;

        public bool UseOIDDisplayName { get; private set; }

        /// <summary>
        /// Ignores the instance it is called on and returns a new CommonSettings built from the
        /// section's direct child elements. Any exception is passed on to the caller, for example a
        /// FormatException or OverflowException from a non-numeric or negative USERSCREATEDBYLDAP,
        /// so one bad value fails the whole section.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            CommonSettings myCommonSettingsObject = new CommonSettings();
            try
            {
                NameValueCollection myNodeHashTable = new NameValueCollection();
                // The collection returned by LdapGlobal replaces the empty one; its keys are
                // element names matched without regard to case, and a repeated element keeps its
                // last value, so <Dump> and <DUMP> both feed the DUMP lookup.
                myNodeHashTable = LdapGlobal.Create(section, myNodeHashTable);
                myCommonSettingsObject.dump = myNodeHashTable["DUMP"] != null ? myNodeHashTable["DUMP"].ToString().Trim() : string.Empty;
                myCommonSettingsObject.verbose = myNodeHashTable["VERBOSE"] != null ? myNodeHashTable["VERBOSE"].ToString().Trim() : string.Empty;

                string prefixes = myNodeHashTable["PREFIXES"] != null ? myNodeHashTable["PREFIXES"].ToString().Trim() : string.Empty;
                if (prefixes.Length == 0)
                {
                    // Used only when PREFIXES is missing or blank after trimming; a configured
                    // list replaces this default entirely rather than adding to it.
                    prefixes = "a|aan|aan de|aan den|aan der|aan het|aan t|aan 't|af|al|am|am de|auf|auf dem|auf den|auf der|auf ter|aus|aus dem|aus den|aus der|aus m|aus 'm|ben|bij|bij de|bij den|bij het|bij t|bij 't|bin|boven d|boven d'|d|d'|da|dal|dal'|dalla|das|de|de die|de die le|de l|de l'|de la|de las|de le|de van der|deca|degli|dei|del|della|den|der|des|di|die le|do|don|dos|du|el|het|i|im|in|in de|in den|in der|in het|in t|in 't|l|l'|la|las|le|les|lo|los|of|onder|onder de|onder den|onder het|onder t|onder 't|op|op de|op den|op der|op gen|op het|op t|op 't|op ten|over|over de|over den|over het|over t|over 't|s|'s|s'|t|'t|te|ten|ter|tho|thoe|thor|to|toe|tot|uijt|uijt de|uijt den|uijt 't|uijt te de|uijt ten|uit|uit de|uit den|uit het|uit t|uit 't|uit te de|uit ten|unter|van|van de|van de l|van de l'|van den|van der|van gen|van het|van la|van t|van 't|van ter|van van de|ver|vom|von|von dem|von den|von der|von t|von 't|voor|voor de|voor den|voor in t|voor in 't|voor 't|vor|vor der|zu|zum|zur";
                }

                myCommonSettingsObject.prefixes = new ArrayList();
                // Entries are lowercased and split on '|', and empty entries are dropped, so
                // "Van||De" yields "van" and "de"; spaces inside an entry are kept, because only
                // the ends of the whole string were trimmed.
                foreach (string prefix in prefixes.ToLower().Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    // RemoveEmptyEntries means no entry is empty here; an entry ending in an
                    // apostrophe is stored as is ("d'"), and any other gets a space appended
                    // ("van" becomes "van ").
                    if (prefix.Substring(prefix.Length - 1) == "'")
                    {
                        myCommonSettingsObject.prefixes.Add(prefix);
                    }
                    else
                    {
                        myCommonSettingsObject.prefixes.Add(prefix + " ");
                    }
                }

                IComparer myComparer = new DornenoSortByDescLength();
                // Descending length puts longer prefixes ahead of their shorter starts, for
                // example "van de " (7 characters) before "van " (4); ArrayList.Sort is not
                // stable, so entries of equal length may end up in any order.
                myCommonSettingsObject.prefixes.Sort(myComparer);

                // Unlike prefixes, these values are lowercased but neither trimmed nor cleared of
                // empty entries, so "Mail| phone||" gives "mail", " phone", "" and ""; a missing
                // key leaves an empty list.
                string[] forceProperties = myNodeHashTable["FORCEPROPERTIES"] != null ? myNodeHashTable["FORCEPROPERTIES"].ToString().ToLower().Split("|".ToCharArray()) : null;
                myCommonSettingsObject.forceProperty = new ArrayList();
                if (forceProperties != null)
                {
                    foreach (string property in forceProperties)
                    {
                        myCommonSettingsObject.forceProperty.Add(property);
                    }
                }

                // Convert.ToByte accepts 0 to 255: "0" gives 0, "1" gives 1, and "7" gives 7,
                // which the next check turns into -1.
                myCommonSettingsObject.userCreatedByLdap = myNodeHashTable["USERSCREATEDBYLDAP"] == null ? 1 : Convert.ToByte(myNodeHashTable["USERSCREATEDBYLDAP"].ToString());
                if (myCommonSettingsObject.userCreatedByLdap > 1)
                {
                    myCommonSettingsObject.userCreatedByLdap = -1;
                }

                // Get the credentials to search the directory with
                myCommonSettingsObject.userID = myNodeHashTable["USERID"] != null ? myNodeHashTable["USERID"].ToString().Trim() : string.Empty;
                myCommonSettingsObject.password = myNodeHashTable["PASSWORD"] != null ? myNodeHashTable["PASSWORD"].ToString().Trim() : string.Empty;
                // The type name is trimmed and matched by SetAuthenticationType; a missing key
                // gives AuthenticationTypes.None, the same as an unknown name.
                myCommonSettingsObject.authenticationType = myNodeHashTable["AUTHENTICATIONTYPE"] != null ? this.SetAuthenticationType(myNodeHashTable["AUTHENTICATIONTYPE"].ToString().Trim()) : AuthenticationTypes.None;

                // get the email settings
                myCommonSettingsObject.fromEmailID = myNodeHashTable["FROMEMAILID"] != null ? myNodeHashTable["FROMEMAILID"].ToString().Trim() : string.Empty;
                myCommonSettingsObject.toEmailID = myNodeHashTable["TOEMAILID"] != null ? myNodeHashTable["TOEMAILID"].ToString().Trim() : string.Empty;
                myCommonSettingsObject.serverName = myNodeHashTable["SMTPSERVERNAME"] != null ? myNodeHashTable["SMTPSERVERNAME"].ToString().Trim() : string.Empty;

                // Get the dont check license value
                myCommonSettingsObject.dontCheckLicense = myNodeHashTable["DontCheckLicense"] != null ? myNodeHashTable["DontCheckLicense"].ToString().Trim() : string.Empty;

                // get the object classes
                myCommonSettingsObject.objectclass["Group"] = myNodeHashTable["ObjectClassGroup"] != null ? myNodeHashTable["ObjectClassGroup"].ToString().Trim() : "group";
                myCommonSettingsObject.objectclass["User"] = myNodeHashTable["ObjectClassUser"] != null ? myNodeHashTable["ObjectClassUser"].ToString().Trim() : "user";

                // Get the object container
                myCommonSettingsObject.objectContainer["GroupContainer"] = myNodeHashTable["GroupContainer"] != null ? myNodeHashTable["GroupContainer"].ToString().Trim() : "memberof";
                // Together with the GroupContainer assignment above, a missing key falls back to
                // "memberof" for groups and "member" for users; configured values are only
                // trimmed, so their case is kept as written.
                myCommonSettingsObject.objectContainer["UserContainer"] = myNodeHashTable["UserContainer"] != null ? myNodeHashTable["UserContainer"].ToString().Trim() : "member";

                // Get the User Identifier
                myCommonSettingsObject.userIdentifier = myNodeHashTable["UserIdentifier"] != null ? myNodeHashTable["UserIdentifier"].ToString().Trim() : "cn";

                // Get the Group Identifier
                myCommonSettingsObject.groupIdentifier = myNodeHashTable["GroupIdentifier"] != null ? myNodeHashTable["GroupIdentifier"].ToString().Trim() : "cn";

                // Enable the disabled users or not
                if (!string.IsNullOrEmpty(myNodeHashTable["EnableDisabledUsers"]))
                {
                    // Only the exact trimmed text "0" turns this off; "false", "no" or any other
                    // non-empty value gives true, and a missing or empty key keeps the
                    // constructor's true.
                    myCommonSettingsObject.enableDisabledUsers = string.Compare(myNodeHashTable["EnableDisabledUsers"].ToString().Trim(), "0") == 0 ? false : true;
                }

                // Delete the unavailable users or not
                if (!string.IsNullOrEmpty(myNodeHashTable["DeleteUnavailableUsers"]))
                {
                    // The reverse rule applies here: only the exact trimmed text "1" turns this
                    // on, and "true" or "yes" give false.
                    myCommonSettingsObject.deleteUnavailableUsers = string.Compare(myNodeHashTable["DeleteUnavailableUsers"].ToString().Trim(), "1") == 0 ? true : false;
                }

                // Flag to determine OID or DisplayName property for user profile as DisplayName attribute is not considered.
                if (!string.IsNullOrEmpty(myNodeHashTable["UseOIDDisplayName"]))
                {
                    // Same rule as DeleteUnavailableUsers: only "1" sets the flag.
                    myCommonSettingsObject.UseOIDDisplayName = string.Compare(myNodeHashTable["UseOIDDisplayName"].ToString().Trim(), "1") == 0 ? true : false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return myCommonSettingsObject;
        }

        /// <summary>
        /// Matches the name exactly, including case, so "FastBind" or "fastbind" fall to None just
        /// like an unknown name; the accepted spelling is "Fastbind".
        /// </summary>
        public AuthenticationTypes SetAuthenticationType(string type)
        {
            switch (type)
            {
                case "Anonymous": return AuthenticationTypes.Anonymous;
                case "Delegation": return AuthenticationTypes.Delegation;
                case "Encryption": return AuthenticationTypes.Encryption;
                case "Fastbind": return AuthenticationTypes.FastBind;
                case "None": return AuthenticationTypes.None;
                case "ReadonlyServer": return AuthenticationTypes.ReadonlyServer;
                case "Sealing": return AuthenticationTypes.Sealing;
                case "Secure": return AuthenticationTypes.Secure;
                // This name maps to Encryption, which in DirectoryServices has the same value as
                // SecureSocketsLayer.
                case "SecureSocketLayer": return AuthenticationTypes.Encryption;
                case "ServerBind": return AuthenticationTypes.ServerBind;
                case "Signing": return AuthenticationTypes.Signing;
                default: return AuthenticationTypes.None;
            }
        }

        private class DornenoSortByDescLength : IComparer
        {
            int IComparer.Compare(object x, object y)
            {
                int idx = 0, idy = 0;
                try
                {
                    idx = x.ToString().Length;
                    idy = y.ToString().Length;
                }
                catch
                {
                }

                // Returns the length of y minus the length of x, so for "van de " (7) and "van "
                // (4) the result is -3 and the longer entry sorts first. If ToString throws, for
                // example on a null item, any length not yet read stays 0.
                return idy - idx;
            }
        }
    }
}
