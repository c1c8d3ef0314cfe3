/*
 * Collects the direct child elements of a directory node into a name/value collection of field
 * mappings, leaving out the elements that hold the directory's structure and queries.
 * LdapDirectory calls Create once per directory node and keeps the returned object.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Xml;

    public class FieldMapping : System.Configuration.IConfigurationSectionHandler
    {
        private NameValueCollection targetMappings;

        public NameValueCollection TargetMappings => this.targetMappings;

        public object Create(object parent, object configContext, XmlNode section)
        {
            FieldMapping myDestinationObject = new FieldMapping();
            try
            {
                Hashtable myNodeHashTable = new Hashtable();
                myDestinationObject.targetMappings = new NameValueCollection();

                NameValueCollection CustomLdapMapping = new NameValueCollection();

                // The Hashtable keeps the first of any repeated elements and is keyed by element
                // name with case kept; Hashtable order is unspecified, so the mappings do not
                // follow document order.
                myNodeHashTable = LdapGlobal.Create(section, myNodeHashTable);
                foreach (DictionaryEntry item in myNodeHashTable)
                {
                    string key = item.Key.ToString().Trim().ToUpper();
                    // Names are compared uppercased, so "Query" and "query" are both skipped;
                    // child elements not in this list, such as GroupQuery or UserQuery, become
                    // mappings.
                    switch (key)
                    {
                        case "DIRECTORYENTRY":
                        case "DIRECTORYGROUPS":
                        case "DIRECTORYUSERS":
                        case "USERPROFILES":
                        case "TABLES":
                        case "QUERY":
                        case "XSLEXTENSIONPATH":
                            continue;
                    }

                    // Every enumerated key is present, so each remaining element is added under
                    // its original name with its trimmed text.
                    if (myNodeHashTable.Contains(item.Key.ToString()))
                    {
                        CustomLdapMapping.Add(item.Key.ToString(), myNodeHashTable[item.Key.ToString()] != null ? myNodeHashTable[item.Key.ToString()].ToString().Trim() : string.Empty);
                    }
                }

                myDestinationObject.targetMappings = CustomLdapMapping;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return myDestinationObject;
        }
    }
}
