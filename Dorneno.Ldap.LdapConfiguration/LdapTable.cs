/*
 * Reads each Tables/Table element of a directory node into an object with a name, item key, value,
 * description and include and exclude lists. LdapDirectory runs Create with the directory element
 * as its section and keeps the returned List<LdapTable>.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Xml;

    public class LdapTable : System.Configuration.IConfigurationSectionHandler
    {
        private ArrayList include;
        private string name;
        private string itemKey;
        private string value;
        private string description;
        private ArrayList exclude;

        private string tableValueDisabled = string.Empty;

        /// <summary>
        /// Starts both lists empty so Include and Exclude are never null; Create replaces them with
        /// the lists it reads, which are never null either.
        /// </summary>
        public LdapTable()
        {               
            this.include = new ArrayList();
            this.exclude = new ArrayList();
        }

        public ArrayList Include => this.include;

        public ArrayList Exclude => this.exclude;

        public string Name => this.name;

        public string ItemKey => this.itemKey;

        public string Description => this.description;

        public string Value => this.value;

        public string TableValueDisabled => this.tableValueDisabled;

        public object Create(object parent, object configContext, XmlNode section)
        {
            IList<LdapTable> ldapTableList = new List<LdapTable>();
            try
            {
                LdapTable ldapTObject;

                // An absent Tables element yields an empty list; an exception from any table
                // aborts the list and is passed to the caller.
                foreach (XmlNode node in section.SelectNodes("Tables/Table"))
                {
                    ldapTObject = new LdapTable();
                    Hashtable nodeHashTable = new Hashtable();
                    nodeHashTable = LdapGlobal.Create(node, nodeHashTable);

                    try
                    {
                        ArrayList IncludeNodeList = new ArrayList();
                        // Each direct child element of includes contributes its text, whatever its
                        // name, and a missing includes element gives an empty list; the excludes
                        // list below follows the same rule.
                        IncludeNodeList = LdapGlobal.Create(node.SelectSingleNode("includes"), IncludeNodeList);
                        ldapTObject.include = IncludeNodeList;
                    }
                    catch
                    {
                    }

                    try
                    {
                        ArrayList ExcludeNodeList = new ArrayList();
                        ExcludeNodeList = LdapGlobal.Create(node.SelectSingleNode("excludes"), ExcludeNodeList);
                        ldapTObject.exclude = ExcludeNodeList;
                    }
                    catch
                    {
                    }

                    // Keys are matched with case, so the elements must be spelt name, itemkey,
                    // VALUE and DESCRIPTION exactly; a missing element gives an empty string, and
                    // every value is trimmed.
                    ldapTObject.name = nodeHashTable["name"] != null ? nodeHashTable["name"].ToString().Trim() : string.Empty;
                    ldapTObject.itemKey = nodeHashTable["itemkey"] != null ? nodeHashTable["itemkey"].ToString().Trim() : string.Empty;
                    ldapTObject.value = nodeHashTable["VALUE"] != null ? nodeHashTable["VALUE"].ToString().Trim() : string.Empty;
                    ldapTObject.description = nodeHashTable["DESCRIPTION"] != null ? nodeHashTable["DESCRIPTION"].ToString().Trim() : string.Empty;
                    ldapTableList.Add(ldapTObject);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ldapTableList;
        }
    }
}
