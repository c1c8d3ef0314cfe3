using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;

namespace Dorneno.Ldap.ImportUser
{
    /// <summary>
    ///   User from LDAP mapped to a Dorneno user by the configuration.
    /// </summary>
    public class DornenoUser
    {
        /// <summary>
        /// LDAP configuration
        /// </summary>
        private LdapConfigurationManager ldapConfig;

        /// <summary>
        /// Groups read from the directory
        /// </summary>
        private List<DornenoGroup> groups = new List<DornenoGroup>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DornenoUser"/> class.
        /// </summary>
        /// <param name="ldapConfig">The LDAP configuration.</param>
        public DornenoUser(LdapConfigurationManager ldapConfig)
        {
            this.ldapConfig = ldapConfig;
        }

        public string LoginName { get; set; } = string.Empty;

        public string Language { get; set; } = string.Empty;

        /// <summary>
        /// Gets the names of the matched user profiles, separated by '|'.
        /// </summary>
        public string UserProfile { get; private set; } = string.Empty;

        public string TemplateUser { get; private set; } = string.Empty;

        public bool AddAsDisabled { get; private set; }

        public bool DontChangeProfile { get; private set; }

        public int AddProfile { get; private set; } = -1;

        public int EmailNotification { get; private set; } = -1;

        public int EmailNotificationDuration { get; private set; } = 6;

        public int EmailRegistration { get; private set; } = -1;

        public int SentEmailRegistration { get; private set; } = -1;

        public int OverwriteUserRights { get; private set; } = -1;

        /// <summary>
        /// Gets the user type settings: Administrator, ViewClient, DornenoDirect and DspUser.
        /// </summary>
        public NameValueCollection UserProperties { get; } = new NameValueCollection();

        /// <summary>
        /// Gets the Dorneno item fields mapped from LDAP attributes.
        /// </summary>
        public NameValueCollection ItemFields { get; } = new NameValueCollection();

        /// <summary>
        /// Gets the matched table: its name, with '|' and its item key when it has one.
        /// </summary>
        public string Table { get; private set; } = string.Empty;

        public string TableValue { get; private set; } = string.Empty;

        public string TableDescription { get; private set; } = string.Empty;

        public bool TableValueDisabled { get; private set; }

        /// <summary>
        /// Sets the groups read from the directory.
        /// </summary>
        /// <param name="groups">The groups.</param>
        public void SetGroups(List<DornenoGroup> groups)
        {
            this.groups = groups;
        }

        /// <summary>
        /// Matches the user profiles; the first matched profile gives the settings.
        /// </summary>
        /// <param name="obj">The LDAP user.</param>
        /// <param name="profiles">The user profiles.</param>
        public void MatchUserProfile(LdapObject obj, List<UserProfile> profiles)
        {
            // Only the first matching profile supplies the settings below. Later matches only add
            // their name to UserProfile, so the order of the profiles decides which settings
            // apply.
            List<string> names = new List<string>();
            foreach (UserProfile profile in profiles)
            {
                if (!this.UsedInConfig(obj, profile.Includes, profile.Excludes))
                {
                    continue;
                }

                // Every setting is taken from the same profile, so settings from different
                // profiles are never mixed.
                if (names.Count == 0)
                {
                    Language = profile.Language;
                    TemplateUser = profile.TemplateUser;
                    AddAsDisabled = profile.AddAsDisabled;
                    DontChangeProfile = profile.DonotChangeProfile;
                    AddProfile = profile.AddProfile;
                    EmailNotification = profile.ProfileEmailNotification;
                    EmailNotificationDuration = profile.ProfileEmailNotificationDuration;
                    EmailRegistration = profile.EmailRegistration;
                    SentEmailRegistration = profile.SentEmailRegistration;
                    OverwriteUserRights = profile.OverwriteUserRights;
                    UserProperties["Administrator"] = profile.Administrator.ToString();
                    UserProperties["ViewClient"] = profile.ViewClient.ToString();
                    UserProperties["DornenoDirect"] = profile.DornenoDirect.ToString();
                    UserProperties["DspUser"] = profile.DspUser.ToString();
                }

                Trace.WriteLine(obj.ObjectName + " matched profile " + profile.ProfileName, "Critical");
                names.Add(profile.ProfileName);
            }

            // For example, matches "Sales" then "Admins" give "Sales|Admins". With no match this
            // is an empty string, and the other settings keep their defaults.
            UserProfile = string.Join("|", names);
        }

        /// <summary>
        /// Matches the tables; the first matched table gives the table value.
        /// </summary>
        /// <param name="obj">The LDAP user.</param>
        /// <param name="tables">The tables.</param>
        public void MatchTables(LdapObject obj, List<LdapTable> tables)
        {
            // The first matching table wins and the loop returns at once. With no match, the Table
            // properties keep the values they already had.
            foreach (LdapTable table in tables)
            {
                if (this.UsedInConfig(obj, table.Include, table.Exclude))
                {
                    // For example, Name "Dept" with ItemKey "42" gives "Dept|42", and an empty
                    // ItemKey gives "Dept".
                    Table = table.ItemKey.Length > 0 ? table.Name + "|" + table.ItemKey : table.Name;
                    // A missing attribute gives an empty string, so these properties are never
                    // null.
                    TableValue = GetValue(obj, table.Value) ?? string.Empty;
                    TableDescription = GetValue(obj, table.Description) ?? string.Empty;
                    // Only the exact string "1" marks the table value as disabled.
                    TableValueDisabled = table.TableValueDisabled == "1";
                    return;
                }
            }
        }

        /// <summary>
        /// Fills login name, language and item fields from the field mappings of the directory.
        /// </summary>
        /// <param name="obj">The LDAP user.</param>
        /// <param name="dir">The LDAP directory.</param>
        public void FillExtraProperties(LdapObject obj, LdapDirectory dir)
        {
            NameValueCollection mappings = dir.FieldMappingList.TargetMappings;
            // Each key is a Dorneno field, and its value is the name of the LDAP attribute that
            // feeds it.
            foreach (string field in mappings)
            {
                string value = GetValue(obj, mappings[field]);
                // When the object lacks the attribute, the field is skipped. An earlier value,
                // such as Language taken from a profile, then stays in place.
                if (value == null)
                {
                    continue;
                }

                // Cleaning runs in a fixed order: single characters listed for this field, then
                // strings listed for this field, then the global find-and-replace. Changing the
                // order can change the result, for example when a removed character is part of a
                // find string.
                foreach (char c in ldapConfig.RemoveCharList.RemoveChar[field] ?? string.Empty)
                {
                    value = value.Replace(c.ToString(), string.Empty);
                }

                foreach (string pattern in ldapConfig.RemoveStringList.Patterns.GetValues(field) ?? new string[0])
                {
                    value = value.Replace(pattern, string.Empty);
                }

                // Find-and-replace applies to every field, not only to this one, in the order of
                // the collection's keys.
                NameValueCollection replace = ldapConfig.FindAndReplace.FindAndReplace;
                foreach (string find in replace)
                {
                    value = value.Replace(find, replace[find]);
                }

                // Field names are compared in upper case, so "LoginName" and "LOGINNAME" both set
                // LoginName. Any other field goes to ItemFields and overwrites an earlier value
                // with the same key.
                switch (field.ToUpper())
                {
                    case "LOGINNAME":
                        LoginName = value;
                        break;
                    case "LANGUAGE":
                        Language = value;
                        break;
                    default:
                        ItemFields[field] = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the user's display name and e-mail address to the e-mail directory file.
        /// </summary>
        /// <param name="obj">The LDAP object.</param>
        /// <param name="emailDir">The e-mail directory configuration.</param>
        /// <param name="writer">The e-mail directory file.</param>
        public void ReadEmailDirectory(LdapObject obj, LdapEmailDirectory emailDir, TextWriter writer)
        {
            string display = GetValue(obj, emailDir.FieldMappings["DISPLAYNAME"]);
            string email = GetValue(obj, emailDir.FieldMappings["EMAIL"]);
            // A line is written only for users that have both attributes. Display name and address
            // are separated by a tab.
            if (obj.ObjectType == "User" && display != null && email != null)
            {
                writer.WriteLine(display + "\t" + email);
            }
        }

        /// <summary>
        /// Gets the (first) value of an LDAP attribute, named in any case.
        /// </summary>
        /// <param name="obj">The LDAP object.</param>
        /// <param name="attribute">The attribute name.</param>
        /// <returns>The value; null when the object does not have the attribute.</returns>
        private static string GetValue(LdapObject obj, string attribute)
        {
            // The first property whose name matches, ignoring case, gives the value.
            foreach (KeyValuePair<string, object> property in obj.ObjProperties)
            {
                if (string.Equals(property.Key, attribute, StringComparison.OrdinalIgnoreCase))
                {
                    // A multi-valued attribute arrives as an object array, and only its first
                    // element is used.
                    object[] values = property.Value as object[];
                    return (values != null ? values[0] : property.Value).ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if an include or exclude entry 'kind:name' names one of the user's groups or the user itself;
        /// no includes means every user, and an exclude wins.
        /// </summary>
        /// <param name="obj">The LDAP user.</param>
        /// <param name="include">The includes.</param>
        /// <param name="exclude">The excludes.</param>
        /// <returns>Is user used in config</returns>
        private bool UsedInConfig(LdapObject obj, ArrayList include, ArrayList exclude)
        {
            // The user's own name is checked as well as its groups, so an entry can name the user
            // directly.
            List<string> names = new List<string> { obj.ObjectName };
            foreach (DornenoGroup group in this.groups)
            {
                // Group membership is decided by comparing member names case-insensitively, not by
                // any membership attribute.
                if (group.Members.Exists(member => string.Equals(member, obj.ObjectName, StringComparison.OrdinalIgnoreCase)))
                {
                    names.Add(group.GroupName);
                }
            }

            // A null or empty include list means every user. The exclude list is checked
            // afterwards, so an exclude overrides an include.
            bool used = include == null || include.Count == 0 || Named(include, names);
            return used && !(exclude != null && Named(exclude, names));
        }

        private static bool Named(ArrayList entries, List<string> names)
        {
            foreach (string entry in entries)
            {
                // Only the part after the colon is compared, ignoring case, so the kind before it
                // is not checked. For example, "group:Sales" matches a group named "sales".
                if (names.Exists(name => entry.EndsWith(":" + name, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
