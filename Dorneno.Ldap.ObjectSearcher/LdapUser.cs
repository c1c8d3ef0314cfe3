/*
 * Represents a directory user that records the groups it belongs to as lower-cased names and later
 * resolves those names to group objects. Names arrive through AddMemberOfGroup, either as raw
 * distinguished-name values, which are cut down to their leading common name, or as plain strings.
 * LinkUsersToGroups must then be called with the full result list to fill Groups. Of the two
 * lists, only the name list is marked for data-contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Dorneno.Ldap.ObjectSearcher
{
    [Serializable]
    [DataContract]
    public class LdapUser : LdapObject, System.Xml.Serialization.IXmlSerializable
    {
        /// <summary>
        /// Resolved group objects, filled only by LinkUsersToGroups; it is not a data member, so it
        /// is not carried through data-contract serialization.
        /// </summary>
        private List<LdapObject> ldapGroup;

        [DataMember]
        private List<String> memberOf;

        public LdapUser()
        {
            this.Groups = new List<LdapObject>();
            this.memberOf = new List<String>();
        }

        public List<LdapObject> Groups
        {
            get { return this.ldapGroup; }
            set { this.ldapGroup = value; }
        }

        public List<string> MemberOfGroup
        {
            get { return this.memberOf; }
        }

        /// <summary>
        /// Unlike the string overload, this adds with no duplicate check, and values not in the cn=
        /// form keep their original case.
        /// </summary>
        public void AddMemberOfGroup(object val)
        {
            this.memberOf.Add(this.CheckGroupMember(val));
        }

        public void AddMemberOfGroup(string group)
        {
            // Empty strings are dropped and names are stored lower-cased, so "Admins" and "admins"
            // count as one entry; a null group throws.
            if ((group.Length > 0) && !this.memberOf.Contains(group.ToLower()))
                this.memberOf.Add(group.ToLower());
        }

        /// <summary>
        /// Worked example: "CN=Admins,OU=Groups,O=Corp" becomes "cn=admins,ou=groups,o=corp", then
        /// "admins,ou=groups,o=corp" once the prefix is removed, then "admins" at the ",ou=" cut.
        /// </summary>
        private string CheckGroupMember(object propVal)
        {
            try
            { 
                string groupName = propVal.ToString().ToLower().Trim();

                Trace.WriteLine($"Group property to add {groupName}", "Critical");

                if (groupName.StartsWith("cn="))
                {
                    groupName = groupName.Substring(3);
                    // Each cut keeps only the text before the marker; the greater-than-zero test
                    // ignores a match at position zero.
                    if (groupName.IndexOf(",ou=") > 0)
                        groupName = groupName.Substring(0, groupName.IndexOf(",ou="));

                    if (groupName.IndexOf(",o=") > 0)
                        groupName = groupName.Substring(0, groupName.IndexOf(",o="));

                    if (groupName.IndexOf(",cn=") > 0)
                        groupName = groupName.Substring(0, groupName.IndexOf(",cn="));

                    // Removes escape backslashes, so "smith\, john" yields "smith, john".
                    groupName = groupName.Replace("\\", string.Empty);

                    Trace.WriteLine($"Group being added '{groupName} '", "Critical");
                    return groupName;
                }
            }
            catch { }

            // Reached for input without the cn= prefix or after an exception; this value is
            // neither lower-cased nor trimmed.
            return propVal.ToString();
        }

        internal void LinkUsersToGroups(List<LdapObject> ldapObjects)
        {
            if ((ldapObjects != null) && (memberOf.Count > 0))
            {
                foreach (string s in this.memberOf)
                {
                    List<LdapObject> namedObjects = GetItemsByName(ldapObjects, s);
                    foreach (LdapObject l in namedObjects)
                    {
                        // Only objects typed "Group" are linked; each call appends again, so
                        // repeated calls leave duplicates in Groups.
                        if (l.ObjectType == "Group")
                            this.Groups.Add(l);
                    }
                }
            }
        }

        private List<LdapObject> GetItemsByName(List<LdapObject> ldapObjects, string searchText)
        {
            List<LdapObject> ldapList;
            ldapList = ldapObjects.FindAll(delegate (LdapObject nav) {
                // Stored names are lower-case but compared against the upper-cased search text, so
                // only objects whose ObjectName is held in upper case match.
                if (nav.ObjectName.CompareTo(searchText.ToUpper()) != 0)
                    return false;
                else
                    return true;
            });
            return ldapList;
        }

        #region IXmlSerializable Members

        System.Xml.Schema.XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema()
        {
            return null;
        }

        void System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
        }
        

        void System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("LdapUser");
            // This binds to another WriteXml member of the class, not to this explicit interface
            // implementation, which C# reaches only through the interface; its output is wrapped
            // in an LdapUser element.
            this.WriteXml(writer);
            writer.WriteEndElement();
            
        }
        #endregion
    }
}
