/*
 * Reads each EMAILDIRECTORIES/EMAILDIRECTORY element of the section into an object holding the
 * directory path, users, query, output file, XSL path and up to two field mappings. Create returns
 * the objects as a List<LdapEmailDirectory> for LdapConfigurationManager to cast.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Xml;

    public class LdapEmailDirectory : System.Configuration.IConfigurationSectionHandler
    {
        private string directoryEntry; // GUID of AD/LDap/OU Path
        private string query; // execute query if configured
        private string[] directoryUsers; // Array of users in that directory
        /// <summary>
        /// Taken from the OUTPUTFILE element; empty when that element is absent.
        /// </summary>
        private string outPutFile;
        private NameValueCollection fieldMappings;
        private string xslFilePath; // xsl file to chnage the LDAP data

        public string DirectoryEntry => this.directoryEntry;

        public string Query => this.query;

        public string OutPutFile => this.outPutFile;

        public string[] DirectoryUsers => this.directoryUsers;

        public NameValueCollection FieldMappings => this.fieldMappings;

        public string XslPath => this.xslFilePath;

        /// <summary>
        /// Returns an empty list when no such elements exist; any exception aborts the list and is
        /// passed to the caller.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            IList<LdapEmailDirectory> ldapDirectories = new List<LdapEmailDirectory>();
            try
            {
                LdapEmailDirectory ldapDir;
                NameValueCollection nodeHashTable = new NameValueCollection();
                foreach (XmlNode node in section.SelectNodes("EMAILDIRECTORIES/EMAILDIRECTORY"))
                {
                    ldapDir = new LdapEmailDirectory();
                    // A NameValueCollection is used here, so lookups ignore case and a repeated
                    // element keeps its last value; every stored value is trimmed.
                    nodeHashTable = LdapGlobal.Create(node, nodeHashTable);
                    ldapDir.directoryEntry = nodeHashTable["DirectoryEntry"] != null ? nodeHashTable["DirectoryEntry"].ToString().Trim() : string.Empty;
                    // Gives an empty array when no DirectoryUsers element exists.
                    string[] users = LdapGlobal.Create(node.SelectSingleNode("DirectoryUsers"), "DirectoryUser");

                    ldapDir.directoryUsers = users;
                    ldapDir.query = nodeHashTable["Query"] != null ? nodeHashTable["Query"].ToString().Trim() : string.Empty;
                    ldapDir.outPutFile = nodeHashTable["OUTPUTFILE"] != null ? nodeHashTable["OUTPUTFILE"].ToString().Trim() : string.Empty;
                    // Only DISPLAYNAME and EMAIL are copied, each only when present, so
                    // FieldMappings holds zero, one or two entries and never any other field.
                    ldapDir.fieldMappings = new NameValueCollection();
                    if (nodeHashTable["DISPLAYNAME"] != null)
                    {
                        ldapDir.fieldMappings.Add("DISPLAYNAME", nodeHashTable["DISPLAYNAME"] != null ? nodeHashTable["DISPLAYNAME"].ToString().Trim() : string.Empty);
                    }

                    if (nodeHashTable["EMAIL"] != null)
                    {
                        ldapDir.fieldMappings.Add("EMAIL", nodeHashTable["EMAIL"] != null ? nodeHashTable["EMAIL"].ToString().Trim() : string.Empty);
                    }

                    ldapDir.xslFilePath = nodeHashTable["xslExtensionPath"] != null ? nodeHashTable["xslExtensionPath"].ToString().Trim() : string.Empty;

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
