/*
 * Drives LdapQuery over several LDAP filters and concatenates the results: each group filter runs
 * first under the group base, then each user filter under the user base, with either base falling
 * back to QueryRoot when blank. The combined list keeps that order, groups before users, and an
 * entry matching more than one filter appears once per match. Dispose drops the filters and the
 * query reference, after which Search returns an empty list.
 */
namespace Dorneno.Ldap.ObjectSearcher
{
    using System.Collections.Generic;

    /// <summary>
    /// Responsible for searching the ldap object i.e., Users and groups for query object
    /// </summary>
    public class LdapSearcher : Searcher
    {
        /// <summary>
        /// Kept here as well as in the base class, whose copy is private.
        /// </summary>
        private LdapQuery queryObject;
        /// <summary>
        /// Fallback base for group and user searches when their own base is null, empty or
        /// whitespace.
        /// </summary>
        private string queryRoot = string.Empty;
        private string groupQueryRoot = string.Empty;
        private string userQueryRoot = string.Empty;
        /// <summary>
        /// Null means no user search; null or empty entries inside are skipped.
        /// </summary>
        private string[] userFilters;

        private string[] groupFilters;

        /// <summary>
        /// Initializes a new instance of the Searcher class.
        /// </summary>
        /// <param name="queryObject">Query object to be seraches for</param>
        public LdapSearcher(LdapQuery queryObject)
            : base(queryObject)
        {
            this.queryObject = queryObject;
        }

        /// <summary>
        /// Gets or sets QueryRoot
        /// </summary>
        public string QueryRoot
        {
            get
            {
                return this.queryRoot;
            }

            set
            {
                this.queryRoot = value;
            }
        }

        /// <summary>
        /// Gets or sets Group Query Root, Group base
        /// </summary>
        public string GroupQueryRoot
        {
            get
            {
                return this.groupQueryRoot;
            }

            set
            {
                this.groupQueryRoot = value;
            }
        }

        /// <summary>
        /// Gets or sets User Query Root, User Base
        /// </summary>
        public string UserQueryRoot
        {
            get
            {
                return this.userQueryRoot;
            }

            set
            {
                this.userQueryRoot = value;
            }
        }

        /// <summary>
        /// Gets or sets UserFilters
        /// </summary>
        public string[] UserFilters
        {
            get
            {
                return this.userFilters;
            }

            set
            {
                this.userFilters = value;
            }
        }

        /// <summary>
        /// Gets or sets GroupFilters
        /// </summary>
        public string[] GroupFilters
        {
            get
            {
                return this.groupFilters;
            }

            set
            {
                this.groupFilters = value;
            }
        }

        /// <summary>
        /// Executes the Searcher
        /// </summary>
        /// <returns>List of ldap objects</returns>
        public override List<LdapObject> Search()
        {
            // Final list: every group found, then every user.
            List<LdapObject> SearchResult = new List<LdapObject>();
            List<LdapObject> groups = new List<LdapObject>();
            List<LdapObject> users = new List<LdapObject>();
            if (GroupFilters != null)
            {
                foreach (string groupFilter in GroupFilters)
                {
                    if (!string.IsNullOrEmpty(groupFilter))
                    {
                        System.Diagnostics.Trace.WriteLine("Searching groups for filter : " + groupFilter, "Critical");
                        System.Console.WriteLine("Searching groups for filter: {0}", groupFilter);
                        // Example: with GroupQueryRoot blank and QueryRoot ou=Groups, the search
                        // runs under ou=Groups; each filter is a separate LdapQuery.Search call,
                        // and a failing one only contributes nothing.
                        string groupQueryRoot = string.IsNullOrWhiteSpace(GroupQueryRoot) ? QueryRoot : GroupQueryRoot;
                        groups.AddRange(queryObject.Search(groupQueryRoot, groupFilter));
                    }
                }

                System.Diagnostics.Trace.WriteLine("Total Group Found : " + groups.Count, "Info");
                // Groups are appended before any user search runs, which fixes the order of the
                // result.
                SearchResult.AddRange(groups);
            }

            if (UserFilters != null)
            {
                foreach (string userFilter in UserFilters)
                {
                    if (!string.IsNullOrEmpty(userFilter))
                    {
                        System.Diagnostics.Trace.WriteLine("Searching Users for filter : " + userFilter, "Info");
                        System.Console.WriteLine("Searching users for filter: {0}", userFilter);
                        // Same fallback as for groups, checked per filter.
                        string userQueryRoot = string.IsNullOrWhiteSpace(UserQueryRoot) ? QueryRoot : UserQueryRoot;
                        users.AddRange(queryObject.Search(userQueryRoot, userFilter));
                    }
                }

                System.Diagnostics.Trace.WriteLine("Total User Found : " + users.Count, "Critical");
                SearchResult.AddRange(users);
            }

            return SearchResult;
        }

        /// <summary>
        /// Disposes all resources used by searcher
        /// </summary>
        public override void Dispose()
        {
            System.Diagnostics.Trace.WriteLine("Disposing Searcher", "Info");
            base.Dispose();
            // With the filters null, a later Search skips both loops and returns an empty list.
            this.userFilters = null;
            this.groupFilters = null;
            this.queryObject = null;

            // Forces a full garbage collection on each Dispose.
            System.GC.Collect();
        }
    }
}
