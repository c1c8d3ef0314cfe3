/*
 * Reads each DIRECTORIES/DIRECTORY element of the section into its own object. Each object holds
 * the directory path, the listed groups and users, the query texts and an XSL path, plus the
 * results of the UserProfile, LdapTable and FieldMapping handlers run on that directory element.
 * Create returns these as a List<LdapDirectory> rather than as one object, and
 * LdapConfigurationManager casts it back.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml;

    public class LdapDirectory : System.Configuration.IConfigurationSectionHandler
    {
        private string directoryEntry; // GUID of AD/LDap/OU Path
        private string[] directoryGroups; // Array of groups in that directory
        private string query; // execute query if configured
        private string groupQuery; // execute Group object query
        private string userQuery; // execute User obejct query
        private string[] directoryUsers; // Array of users in that directory
        private List<UserProfile> profileList; // List of User company/domain profiles
        private List<LdapTable> ldapTableList; // List of LDAP attribute list
        private FieldMapping fieldMappingList; // Attributes List
        private string xslFilePath; // xsl file to chnage the LDAP data

        public string DirectoryEntry => this.directoryEntry;

        public string[] DirectoryGroups => this.directoryGroups;

        public string Query => this.query;

        public string GroupQuery => this.groupQuery;

        public string UserQuery => this.userQuery;

        public string[] DirectoryUsers => this.directoryUsers;

        public List<UserProfile> ProfileList => this.profileList;

        public List<LdapTable> LdapTableList => this.ldapTableList;

        public FieldMapping FieldMappingList => this.fieldMappingList;

        public string XslPath => this.xslFilePath;

        /// <summary>
        /// Returns an empty list when the section has no DIRECTORY elements; an exception from this
        /// method or any nested handler aborts the whole list and reaches the caller.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            IList<LdapDirectory> ldapDirectories = new List<LdapDirectory>();
            try
            {
                LdapDirectory ldapDir;
                Hashtable nodeHashTable = new Hashtable();
                foreach (XmlNode node in section.SelectNodes("DIRECTORIES/DIRECTORY"))
                {
                    ldapDir = new LdapDirectory();
                    // The Hashtable is replaced for each directory, so no values carry over; its
                    // keys are element names with case kept, so "DirectoryEntry" or "Query" spelt
                    // in another case are not found.
                    nodeHashTable = LdapGlobal.Create(node, nodeHashTable);
                    // These text values are stored untrimmed, unlike those of the mail
                    // directories.
                    ldapDir.directoryEntry = nodeHashTable["DirectoryEntry"] != null ? nodeHashTable["DirectoryEntry"].ToString() : string.Empty;

                    // Gives the texts of the DirectoryGroup elements under DirectoryGroups, or an
                    // empty array when that element is absent.
                    string[] groups = LdapGlobal.Create(node.SelectSingleNode("DirectoryGroups"), "DirectoryGroup");
                    ldapDir.directoryGroups = groups;

                    ldapDir.query = nodeHashTable["Query"] != null ? nodeHashTable["Query"].ToString() : string.Empty;
                    ldapDir.groupQuery = nodeHashTable["GroupQuery"] != null ? nodeHashTable["GroupQuery"].ToString() : string.Empty;
                    ldapDir.userQuery = nodeHashTable["UserQuery"] != null ? nodeHashTable["UserQuery"].ToString() : string.Empty;

                    ldapDir.xslFilePath = nodeHashTable["xslExtensionPath"] != null ? nodeHashTable["xslExtensionPath"].ToString() : string.Empty;

                    string[] users = LdapGlobal.Create(node.SelectSingleNode("DirectoryUsers"), "DirectoryUser");
                    ldapDir.directoryUsers = users;

                    // User profile
                    UserProfile profile = new UserProfile();
                    // The nested handlers receive the DIRECTORY element as their section, so their
                    // paths such as Tables/Table are resolved relative to each directory.
                    ldapDir.profileList = (List<UserProfile>)profile.Create(parent, configContext, node);

                    // LdapTables
                    LdapTable ldapTable = new LdapTable();
                    ldapDir.ldapTableList = (List<LdapTable>)ldapTable.Create(parent, configContext, node);

                    // LDAP Attribute list
                    FieldMapping targetfields = new FieldMapping();
                    ldapDir.fieldMappingList = (FieldMapping)targetfields.Create(parent, configContext, node);

                    ldapDirectories.Add(ldapDir);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ldapDirectories;
        }
    }
}
