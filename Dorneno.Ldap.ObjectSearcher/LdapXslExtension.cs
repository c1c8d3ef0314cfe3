/*
 * Exposes directory searches to XSL transforms as an extension object built around one shared
 * LdapQuery. Search runs the query, serializes the resulting objects to an XML string, reloads
 * that string into an XmlDocument and returns an iterator the stylesheet can walk. ChangeServer
 * rewrites the server, account and authentication settings on that same query object, so it
 * affects every later Search call made through this instance. Assigning QueryObject replaces the
 * whole connection at once.
 */
using System;
using System.Collections.Generic;
using Dorneno.LDAP.ObjectSearcher;

namespace Dorneno.Ldap.ObjectSearcher
{
    public class LdapXslExtension
    {
        private LdapQuery ldapQuery;

        public LdapXslExtension(LdapQuery ldapQuery)
        {
            this.ldapQuery = ldapQuery;
        }

        public LdapQuery QueryObject
        {
            get { return this.ldapQuery; }
            set { this.ldapQuery = value; }
        }

        /// <summary>
        /// Search extension for XSL
        /// </summary>
        /// <param name="query">Query String</param>
        /// <param name="filter">Search filter Results</param>
        /// <returns></returns>
        public System.Xml.XPath.XPathNodeIterator Search(string query, string filter)
        {
            // This stays null when any step fails, so the stylesheet receives null instead of an
            // exception.
            System.Xml.XPath.XPathNodeIterator xpathNodeIter = null;
            try
            {
                System.Diagnostics.Trace.WriteLine($"Quering Ldap Qyery:{query} \t Filter: {filter}", "Critical");
                // A null result would fail on the Count read below and end in the catch.
                List<LdapObject> items = QueryObject.Search(query, filter);

                System.Diagnostics.Trace.WriteLine($"Quering Result Nodes Found {items.Count}", "Critical");

                // The string is parsed again because XPath navigation needs a loaded document, not
                // text.
                string serializeItems = Serializer.Serialize(items);

                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

                xmlDoc.LoadXml(serializeItems);

                if (xmlDoc.DocumentElement != null)
                    System.Diagnostics.Trace.WriteLine($"LdapObject Serialized Nodes in XML: {xmlDoc.DocumentElement.ChildNodes.Count}", "Critical");

                System.Xml.XPath.XPathNavigator xpathNav = xmlDoc.CreateNavigator();

                // The navigator starts on the document root, so "." returns a single node whose
                // children are the serialized objects.
                xpathNodeIter = xpathNav.Select(".");
            }
            catch (Exception eX)
            {
                // Query, serialization and XML parse errors all end here: each is logged and then
                // swallowed.
                System.Diagnostics.Trace.WriteLine(eX,"Error");
                System.Diagnostics.Trace.WriteLine("Cannot create XPathNavigator");
            }

            return xpathNodeIter;
        }

        /// <summary>
        /// Changes the Server
        /// </summary>
        /// <param name="serverName">Server Name</param>
        /// <param name="userName">User Name</param>
        /// <param name="encryptedPassword">Encrypted Password</param>
        /// <param name="authenticationMode">Authentication Type Mode</param>
        public void ChangeServer(string serverName, string userName, string encryptedPassword, string authenticationMode)
        {
            // All four values are set on the shared query, so later Search calls connect with
            // them.
            QueryObject.Server = serverName;
            QueryObject.UserName = userName;
            QueryObject.EncryptedPassword = encryptedPassword;
            // The mode text is looked up against fixed names rather than parsed, so any
            // unrecognized text falls back to None.
            QueryObject.AuthenticationMethod = GetAuthenticationType(authenticationMode);
        }

        /// <summary>
        /// Gets the Authention Type
        /// </summary>
        /// <param name="authType">Authentication type in String format</param>
        /// <returns>AuthenticationType</returns>
        private System.DirectoryServices.AuthenticationTypes GetAuthenticationType(string authType)
        {
            // Matching is exact and case-sensitive, so "fastbind" or "anonymous" map to None, and
            // null maps to None as well.
            if (authType != null)
            {
                switch (authType)
                {
                    case "Anonymous":
                        return System.DirectoryServices.AuthenticationTypes.Anonymous;
                    case "Delegation":
                        return System.DirectoryServices.AuthenticationTypes.Delegation;
                    case "Encryption":
                        return System.DirectoryServices.AuthenticationTypes.Encryption;
                    case "Fastbind":
                        return System.DirectoryServices.AuthenticationTypes.FastBind;
                    case "None":
                        return System.DirectoryServices.AuthenticationTypes.None;
                    case "ReadonlyServer":
                        return System.DirectoryServices.AuthenticationTypes.ReadonlyServer;
                    case "Sealing":
                        return System.DirectoryServices.AuthenticationTypes.Sealing;
                    case "Secure":
                        return System.DirectoryServices.AuthenticationTypes.Secure;
                    // SecureSocketLayer is given the same Encryption value as the "Encryption"
                    // case.
                    case "SecureSocketLayer":
                        return System.DirectoryServices.AuthenticationTypes.Encryption;
                    case "ServerBind":
                        return System.DirectoryServices.AuthenticationTypes.ServerBind;
                    case "Signing":
                        return System.DirectoryServices.AuthenticationTypes.Signing;
                }
            }
            return System.DirectoryServices.AuthenticationTypes.None;
        }
    }
}
