/*
 * Holds a directory group: the member names taken from its membership attribute and, once linked,
 * the matching user objects. LdapQuery.AddGroups passes each raw membership value to AddMembers,
 * which normalises it with CheckGroupMember into a lowercase name.
 * LdapQuery.CreateRelationBetweenObjects later calls LinkGroupsToUsers with the whole search
 * result, which looks those names up against each object's uppercased ObjectName. XML output wraps
 * the fields written by LdapObject.WriteXml in an LdapGroup element.
 */
namespace Dorneno.Ldap.ObjectSearcher
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.Runtime.Serialization;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using SysDS = System.DirectoryServices;

    /// <summary>
    /// Container for ldap group objects
    /// </summary>
    [Serializable]
    [DataContract]
    public class LdapGroup : LdapObject, IXmlSerializable
    {
        /// <summary>
        /// Filled only by LinkGroupsToUsers with the resolved objects; it is never cleared, so
        /// linking the same group twice adds each user again.
        /// </summary>
        private List<LdapObject> ldapUser;
        /// <summary>
        /// Normalised member names, lowercase as produced by CheckGroupMember; may hold empty
        /// strings and the UserNotFound marker, and duplicates are kept.
        /// </summary>
        [DataMember]
        private List<string> member;


        /// <summary>
        /// Gets List of group members
        /// </summary>
        public List<string> Member
        {
            get
            {
                return this.member;
            }
        }

        /// <summary>
        /// Gets or sets ldapUser
        /// </summary>
        public List<LdapObject> Users
        {
            get
            {
                return this.ldapUser;
            }

            set
            {
                this.ldapUser = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the LdapGroup class
        /// </summary>
        public LdapGroup()
        {
            // Both lists start empty so AddMembers and LinkGroupsToUsers can append without null
            // checks.
            this.Users = new List<LdapObject>();
            this.member = new List<string>();
        }

        #region "IXmlSerializable Members"
        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
        }

        /// <summary>
        /// Errors are traced and swallowed, so a failure leaves the writer with whatever was
        /// written so far.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            try
            {
                writer.WriteStartElement("LdapGroup");
                // Binds to the public LdapObject.WriteXml, because an explicit interface member
                // cannot be called by simple name; there is no recursion, and Member and Users are
                // not part of the output.
                this.WriteXml(writer);
                writer.WriteEndElement();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
            }
        }
        #endregion

        /// <summary>
        /// Links Groups to corresponding Users 
        /// </summary>
        /// <param name="ldapObjects">List of objects</param>
        internal void LinkGroupsToUsers(List<LdapObject> ldapObjects)
        {
            // Needs both a search result and at least one member name; otherwise Users is left as
            // it is.
            if (ldapObjects != null && this.member.Count > 0)
            {
                // Each member name is looked up on its own, so a failure on one name is traced and
                // the loop moves to the next.
                foreach (string username in this.member)
                {
                    try
                    {
                        Console.WriteLine("User: {0}", username);
                        // GetItemsByName uppercases the lowercase member name to meet the
                        // uppercased ObjectName set by LdapQuery; every match is scanned, and
                        // objects of other types are filtered out by the checks below.
                        foreach (LdapObject user in this.GetItemsByName(ldapObjects, username))
                        {
                            Console.WriteLine("User type :{0}", user.ObjectType);
                            Console.WriteLine("User member: {0}", user.ObjectName);
                            // Only objects tagged User or inetOrgPerson are linked; a group that
                            // is a member of this group is not added to Users.
                            if (user.ObjectType == "User")
                            {
                                System.Diagnostics.Trace.WriteLine("Adding user:" + user.ObjectName, "Critical");
                                this.Users.Add(user);
                            }
                            else if (user.ObjectType == "inetOrgPerson")
                            {
                                Console.WriteLine("Adding User :{0}", user.ObjectName);
                                this.Users.Add(user);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(e, "Error");
                    }
                }
            }
        }

        /// <summary>
        /// Reduces one raw membership value to a bare lowercase name. Example: CN=Doe\,
        /// Jo,OU=Staff,O=Example lowercases to cn=doe\, jo,ou=staff,o=example, loses cn=, is cut at
        /// ,ou= to doe\, jo and loses the backslash, giving doe, jo. A null value gives an empty
        /// string and an exception gives UserNotFound.
        /// </summary>
        private string CheckGroupMember(object propVal, string userIdentifier)
        {
            try
            {
                if (propVal != null) // Check for null
                {
                    string groupMember = propVal.ToString().ToLower(CultureInfo.InvariantCulture).Trim();
                    System.Diagnostics.Trace.WriteLine("Ldap user prop " + groupMember, "Critical");

                    // The value is already lowercase, so prefixes written as CN= or UID= in the
                    // directory match too.
                    if (groupMember.StartsWith("cn="))
                    {
                        groupMember = groupMember.Substring(3);

                        // The three cuts run in turn on the shortened string, so the name ends at
                        // the earliest of ,ou=, ,o= or ,cn=; a match at position zero is not cut
                        // because the test is greater than zero.
                        if (groupMember.IndexOf(",ou=", StringComparison.InvariantCulture) > 0)
                        {
                            groupMember = groupMember.Substring(0, groupMember.IndexOf(",ou=", StringComparison.InvariantCulture));
                        }
                        if (groupMember.IndexOf(",o=", StringComparison.InvariantCulture) > 0)
                        {
                            groupMember = groupMember.Substring(0, groupMember.IndexOf(",o=", StringComparison.InvariantCulture));
                        }
                        if (groupMember.IndexOf(",cn=", StringComparison.InvariantCulture) > 0)
                        {
                            groupMember = groupMember.Substring(0, groupMember.IndexOf(",cn=", StringComparison.InvariantCulture));
                        }
                        //Remove backslashes
                        groupMember = groupMember.Replace("\\", string.Empty);

                        System.Diagnostics.Trace.WriteLine("User being added '" + groupMember + "'", "Critical");
                        return groupMember;
                    }
                    else if (groupMember.StartsWith("uid="))
                    {
                        //e.g. uid=jdoe,ou=Staff,o=Example
                        groupMember = groupMember.Split(',')[0].Substring("uid=".Length);

                        // The value has already been cut at its first comma, so
                        // uid=jdoe,ou=Staff,o=Example is jdoe by this point.
                        if (groupMember.IndexOf(",ou=", StringComparison.InvariantCulture) > 0)
                        {
                            groupMember = groupMember.Substring(0, groupMember.IndexOf(",ou=", StringComparison.InvariantCulture));
                        }
                        if (groupMember.IndexOf(",o=", StringComparison.InvariantCulture) > 0)
                        {
                            groupMember = groupMember.Substring(0, groupMember.IndexOf(",o=", StringComparison.InvariantCulture));
                        }
                        if (groupMember.IndexOf(",cn=", StringComparison.InvariantCulture) > 0)
                        {
                            groupMember = groupMember.Substring(0, groupMember.IndexOf(",cn=", StringComparison.InvariantCulture));
                        }
                        //Remove backslashes
                        groupMember = groupMember.Replace("\\", string.Empty);
                        System.Diagnostics.Trace.WriteLine("usernames adding as group member" + groupMember, "Critical");

                        return groupMember;
                    }
                    else
                    {
                        // Any other form, such as a bare name or a DN led by another attribute, is
                        // returned whole, lowercased and trimmed.
                        return groupMember;
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message, "Error");
            }

            // Reached only after an exception; AddMembers stores this marker like any other name.
            return "UserNotFound";
        }

        /// <summary>
        /// Gets the list of users for search text
        /// </summary>
        /// <param name="ldapObjects">List of ldap objects</param>
        /// <param name="searchText">Search text for which object needs to be returned</param>
        /// <returns>List of users</returns>
        private List<LdapObject> GetItemsByName(List<LdapObject> ldapObjects, string searchText)
        {
            // Exact comparison of ObjectName against the uppercased search text; a null ObjectName
            // throws, and LinkGroupsToUsers traces that and moves to the next member.
            List<LdapObject> filteredObjects = ldapObjects.FindAll(nav =>
            {
                if (nav.ObjectName.CompareTo(searchText.ToUpper()) != 0)
                {
                    return false;
                }

                return true;
            });
            return filteredObjects;
        }

        internal void AddMembers(object propVal, string userIdentifier)
        {
            // Every call appends, even for an empty or UserNotFound result, so Member keeps one
            // entry per membership value read.
            this.member.Add(CheckGroupMember(propVal, userIdentifier));
        }
    }
}
