namespace Dorneno.Ldap.ObjectSearcher
{
    using System.Collections.Generic;
    using System;

    /// <summary>
    /// Responsible for searching the ldap object i.e., Users and groups for query object
    /// </summary>
    public abstract class Searcher : IDisposable
    {
        private LdapQuery queryObject;

        /// <summary>
        /// Initializes a new instance of the Searcher class.
        /// </summary>
        /// <param name="queryObject">Query object to be seraches for</param>
        public Searcher(LdapQuery queryObject)
        {
            // The query object is stored as given, and null is not rejected.
            this.queryObject = queryObject;
        }
        /// <summary>
        /// Executes the Searcher
        /// </summary>
        /// <returns>List of ldap objects</returns>
        public virtual List<LdapObject> Search()
        {
            // The base returns null, not an empty list. Callers must handle null unless a derived
            // class overrides Search.
            return null;
        }

        /// <summary>
        /// Disposes all resources used by searcher
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
