using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;

namespace Dorneno.Ldap.ImportUser
{
    /// <summary>
    ///   Group from LDAP used in mapping configuration.
    /// </summary>
    public class DornenoGroup
    {
        /// <summary>
        /// List of users
        /// </summary>
        private List<string> member;

        /// <summary>
        /// Group Name
        /// </summary>
        private string groupName;

        /// <summary>
        /// Initializes a new instance of the <see cref="DornenoGroup"/> class.
        /// </summary>
        public DornenoGroup()
        {
            member = new List<string>();
        }

        /// <summary>
        /// Gets or sets the members in a group.
        /// </summary>
        /// <value>The members in a group.</value>
        public List<string> Members
        {
            get { return member; }
            // A null value makes a later ReadMembers call throw when it adds.
            set { member = value; }
        }

        /// <summary>
        /// Gets or sets the name of the group.
        /// </summary>
        /// <value>The name of the group.</value>
        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; }
        }

        /// <summary>
        /// Reads the members.
        /// </summary>
        /// <param name="group">The Group.</param>
        /// <param name="profile">The User Profile.</param>
        /// <returns>Long - Number of users in group</returns>
        public long ReadMembers(LdapGroup group, UserProfile profile)
        {
            if (GroupUsedInConfig(profile, group.ObjectName))
            {
                Trace.WriteLine("Group Used in config", "Critical");
                foreach (string s in group.Member)
                {
                    Trace.WriteLine("Adding user to group member property [" + s + "]", "Critical");
                    // Members are appended without removing duplicates, so repeated calls
                    // accumulate entries.
                    member.Add(s);
                }

                // This is the count for this group only, not the accumulated size of Members.
                return group.Member.Count;
            }

            // An unused group adds no members and reports zero.
            return 0;
        }

        /// <summary>
        /// Checks if the group is used in the configuration.
        /// </summary>
        /// <param name="profile">The User Profile.</param>
        /// <param name="commonName">The common name.</param>
        /// <returns>Is Group used in config</returns>
        private bool GroupUsedInConfig(UserProfile profile, string commonName)
        {
            ArrayList include = new ArrayList();
            ArrayList exclude = new ArrayList();

            Trace.WriteLine("Group Name= " + commonName, "Critical");
            include = profile.Includes;
            exclude = profile.Excludes;

            // A null or empty include list means every group counts as used unless an exclude
            // entry matches it.
            bool used = (include == null || include.Count == 0);
            if (include != null)
            {
                foreach (string inc in include)
                {
                    // Matching is a case-insensitive suffix test on ":" plus the name, so
                    // "X:Admins" matches "admins"; an entry without a colon never matches.
                    if (inc.ToUpper().EndsWith(":" + commonName.ToUpper()))
                    {
                        Trace.WriteLine(commonName + " matched in profile", "Critical");
                        used = true;
                        break;
                    }
                }
            }

            // Excludes are checked after includes, so a group named in both lists is not used.
            if (exclude != null)
            {
                foreach (string exl in exclude)
                {
                    if (exl.ToUpper().EndsWith(":" + commonName.ToUpper()))
                    {
                        used = false;
                        break;
                    }
                }
            }

            return used;
        }
    }
}
