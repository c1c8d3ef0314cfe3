/*
 * Runs directory searches through System.DirectoryServices and turns each hit into an LdapUser or
 * LdapGroup. Search builds a DirectorySearcher from Server, the credentials and a sub-path in
 * GetDirectorySearcher; FillObjects then pages through the results, types each entry by its
 * objectClass values in GetLdapObjectType and copies its attributes and membership values in
 * AddUsers or AddGroups. The ObjectClass and ObjectContainer dictionaries and the UserIdentifier
 * and GroupIdentifier attribute names must be set before searching, because every entry is typed
 * and named from them. Errors inside Search are traced and swallowed, so an empty or shorter list,
 * not an exception, reports a failed query.
 */
namespace Dorneno.Ldap.ObjectSearcher
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Reflection;

    /// <summary>
    /// Responsible for querying the LDAP server
    /// </summary>
    public class LdapQuery
    {
        /// <summary>
        /// Base ADsPath that query sub-paths are appended to after a slash; an empty value makes
        /// GetDirectorySearcher and LdapDirectoryEntry return null.
        /// </summary>
        private string server;
        private string username;
        /// <summary>
        /// Passed to DirectoryEntry as given; credentials are applied only when both this and the
        /// user name are non-empty.
        /// </summary>
        private string password;
        /// <summary>
        /// None, which is zero, means the entry's own default authentication is left untouched.
        /// </summary>
        private AuthenticationTypes authentication;
        /// <summary>
        /// Replaced by each GetDirectorySearcher call with the entry that search used, and read by
        /// FillObjectProperties.
        /// </summary>
        private DirectoryEntry directoryEntry;

        /// <summary>
        /// Keys User and Group name the objectClass values to treat as users and groups; an empty
        /// value falls back to person or group. Both keys must exist, or GetLdapObjectType throws
        /// for every entry and each one is skipped.
        /// </summary>
        private Dictionary<string, string> objectClass;
        /// <summary>
        /// Keys UserContainer and GroupContainer name the fallback membership attributes, read only
        /// when member, memberOf and groupMembership are absent.
        /// </summary>
        private Dictionary<string, string> objectContainer;

        /// <summary>
        /// Attribute whose value becomes a user's ObjectName; an entry lacking it is dropped from
        /// the results.
        /// </summary>
        private string userIdentifier = string.Empty;
        /// <summary>
        /// Attribute whose value becomes a group's ObjectName; an entry lacking it is dropped from
        /// the results.
        /// </summary>
        private string groupIdentifier = string.Empty;

        /// <summary>
        /// Initializes a new instance of the LdapQuery class
        /// </summary>
        public LdapQuery()
        {
            this.InitializeVariables();
        }

        /// <summary>
        /// Gets or sets Server
        /// </summary>
        public string Server
        {
            get
            {
                return this.server;
            }

            set
            {
                this.server = value;
            }
        }

        /// <summary>
        /// Gets or sets Username
        /// </summary>
        public string UserName
        {
            get
            {
                return this.username;
            }

            set
            {
                this.username = value;
            }
        }

        /// <summary>
        /// Gets or sets Encrypted Password
        /// </summary>
        public string EncryptedPassword
        {
            get
            {
                return this.password;
            }

            set
            {
                this.password = value;
            }
        }

        /// <summary>
        /// Gets or sets the authentication method to be used
        /// </summary>
        public AuthenticationTypes AuthenticationMethod
        {
            get
            {
                return this.authentication;
            }

            set
            {
                this.authentication = value;
            }
        }

        /// <summary>
        /// Gets or sets the user identifier
        /// </summary>
        public string UserIdentifier
        {
            get
            {
                return this.userIdentifier;
            }

            set
            {
                this.userIdentifier = value;
            }
        }

        /// <summary>
        /// Gets or sets the group identifier
        /// </summary>
        public string GroupIdentifier
        {
            get
            {
                return this.groupIdentifier;
            }

            set
            {
                this.groupIdentifier = value;
            }
        }

        /// <summary>
        /// Gets or sets object specifying whether its an email search
        /// </summary>
        public bool IsEmailSearch { get; set; }

        /// <summary>
        /// Gets or sets the DetailedLogging
        /// </summary>
        public string DetailedLogging { get; set; }

        /// <summary>
        /// Gets or sets the flag to tell whether to use 
        /// displayname property or execute COM interop
        /// call to the OID for display name
        /// </summary>
        public bool UseOIDDisplayName { get; set; }

        /// <summary>
        /// Gets or sets LDAP DirectoryEntry
        /// </summary>
        public DirectoryEntry LdapDirectoryEntry
        {
            // Returns null when no server is set; otherwise copies the current credentials and
            // authentication type onto the stored entry on every read, so the returned entry
            // reflects the latest settings.
            get
            {
                if (this.server.Length == 0)
                {
                    return null;
                }

                if (this.UserName.Length != 0 && this.EncryptedPassword.Length != 0)
                {
                    this.directoryEntry.Username = this.UserName;
                    this.directoryEntry.Password = this.EncryptedPassword;
                }

                if (this.AuthenticationMethod != 0)
                {
                    this.directoryEntry.AuthenticationType = this.AuthenticationMethod;
                }

                return this.directoryEntry;
            }

            set
            {
                this.directoryEntry = value;
            }
        }

        /// <summary>
        /// Gets or sets the ObjectClass
        /// </summary>
        public Dictionary<string, string> ObjectClass
        {
            get
            {
                return this.objectClass;
            }

            set
            {
                this.objectClass = value;
            }
        }

        /// <summary>
        /// Gets or sets the ObjectContainer
        /// </summary>
        public Dictionary<string, string> ObjectContainer
        {
            get
            {
                return this.objectContainer;
            }

            set
            {
                this.objectContainer = value;
            }
        }

        /// <summary>
        /// ObjectClass starts empty and ObjectContainer is not assigned here; callers fill both
        /// before searching.
        /// </summary>
        private void InitializeVariables()
        {
            this.directoryEntry = new DirectoryEntry();
            this.server = string.Empty;
            this.username = string.Empty;
            this.password = string.Empty;
            this.authentication = AuthenticationTypes.None;
            this.objectClass = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets list of ldap object matching the query and specified filter
        /// </summary>
        /// <param name="query">ldap query object</param>
        /// <param name="filter">ldapfilter to be used for query</param>
        /// <returns>List of ldap objects</returns>
        public List<LdapObject> Search(string query, string filter)
        {
            // Stays empty when GetDirectorySearcher returns null.
            List<LdapObject> ldapObjects = new List<LdapObject>();
            // A null searcher is allowed in a using block; the check below then skips the query.
            using (DirectorySearcher dirSearch = this.GetDirectorySearcher(query, filter))
            {
                try
                {
                    if (dirSearch != null)
                    {
                        ldapObjects = this.FillObjects(dirSearch);
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e, "Error");
                }
            }

            return ldapObjects;
        }

        /// <summary>
        /// Creates relation between Group and User Objects
        /// </summary>
        /// <param name="ldapObject">list filled with ldap objects.</param>
        public void CreateRelationBetweenObjects(ref List<LdapObject> ldapObject)
        {
            // Tags are compared case-sensitively, so only the exact User and Group tags set by
            // AddUsers and AddGroups are linked, each against the whole list. The casts rely on
            // objects tagged User being LdapUser and Group being LdapGroup, as Search produces
            // them; any other object with those tags throws here.
            foreach (LdapObject ldapObj in ldapObject)
            {
                if (string.Compare(ldapObj.ObjectType, "User", false) == 0)
                {
                    ((LdapUser)ldapObj).LinkUsersToGroups(ldapObject);
                }
                else if (string.Compare(ldapObj.ObjectType, "Group", false) == 0)
                {
                    ((LdapGroup)ldapObj).LinkGroupsToUsers(ldapObject);
                }
            }
        }

        /// <summary>
        /// Case-sensitive substring match on ObjectType, e.g. Grou matches Group; a null ObjectType
        /// throws.
        /// </summary>
        private List<LdapObject> GetItemsContaining(List<LdapObject> ldapObjects, string searchText)
        {
            List<LdapObject> filteredObjects = ldapObjects.FindAll(nav =>
            {
                if (nav.ObjectType.Contains(searchText))
                {
                    return true;
                }

                return false;
            });
            return filteredObjects;
        }

        private List<LdapObject> FillObjects(DirectorySearcher dirSearch)
        {
            List<LdapObject> ldapObjects = new List<LdapObject>();
            try
            {
                System.Diagnostics.Trace.WriteLine("Starting to look into Active directory", "Info");

                LdapUser ldapUser;
                LdapGroup ldapGroup;
                try
                {
                    // A nonzero page size makes the searcher fetch results in pages of 1000, so
                    // result sets larger than a server's size limit are still read; a failure to
                    // set it is only traced.
                    dirSearch.PageSize = 1000;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Failed to enable paging feature.", "Error");
                    System.Diagnostics.Trace.WriteLine(e, "Error");
                }

                // The result collection is disposed at the end of the block, after every entry has
                // been processed.
                using (SearchResultCollection results = dirSearch.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        try
                        {
                            // Any exception for one entry, including a missing identifier
                            // attribute, skips that entry only.
                            DirectoryEntry dirEntry = result.GetDirectoryEntry();
                            {
                                string objType = this.GetLdapObjectType(dirEntry);

                                // Entries that are neither users nor groups, or whose type could
                                // not be read, are skipped.
                                if (objType.Length != 0)
                                {
                                    if (string.Compare(objType, "USER", true) == 0)
                                    {
                                        // Search hits carry no group context, so the group name
                                        // passed on is empty.
                                        ldapUser = this.AddUsers(dirEntry, "");
                                        ldapObjects.Add(ldapUser);
                                    }
                                    else if (string.Compare(objType, "GROUP", true) == 0)
                                    {
                                        ldapGroup = this.AddGroups(dirEntry);
                                        ldapObjects.Add(ldapGroup);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine(e, "Error");
                            continue;
                        }
                    }
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
                System.Diagnostics.Trace.WriteLine(e.ExtendedErrorMessage, "Error");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
            }

            return ldapObjects;
        }

        /// <summary>
        /// Builds a group from one entry: name from GroupIdentifier, attributes copied, then
        /// members from the first present of member, groupMembership or the configured
        /// UserContainer attribute.
        /// </summary>
        private LdapGroup AddGroups(DirectoryEntry dirEntry)
        {
            System.Collections.IEnumerator enumerator;
            LdapGroup group = new LdapGroup();
            group.LdapPath = dirEntry.Path;
            group.ObjectType = "Group";
            try
            {
                // Example: with GroupIdentifier cn and a cn of Staff, ObjectName is STAFF. A
                // missing attribute yields a null Value, so ToString throws and the entry is
                // rejected with a generic exception.
                group.ObjectName = dirEntry.Properties[this.groupIdentifier].Value.ToString().ToUpper();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Imporper group identifier used.", "Warning");
                System.Diagnostics.Trace.WriteLine(e, "Error");

                throw new Exception("Imporper group identifier used.");
            }

            System.Diagnostics.Trace.WriteLine("Group Name = " + group.ObjectName, "Info");
            System.Diagnostics.Trace.WriteLine("GroupProperties", "Critical");

            foreach (string PropName in dirEntry.Properties.PropertyNames)
            {
                try
                {
                    // PropertyValueCollection.Value gives a single object for one value and an
                    // object array for several, which WriteProperties later tells apart; a failing
                    // attribute is skipped silently.
                    group.ObjProperties[PropName] = dirEntry.Properties[PropName].Value;
                    // Detailed tracing is on only when DetailedLogging is exactly 1.
                    if (string.Compare(this.DetailedLogging, "1") == 0)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "Adding Properties= " + group.ObjProperties[PropName] + " Value= " + dirEntry.Properties[PropName].Value.ToString(),
                            "Critical");
                    }
                }
                catch
                {
                }
            }

            try
            {
                // Only the first present source is read; the empty catch below swallows any
                // failure, including a missing UserContainer key, and keeps the members added so
                // far.
                if (dirEntry.Properties.Contains("member"))
                {
                    System.Diagnostics.Trace.WriteLine("Member", "Critical");
                    enumerator = dirEntry.Properties["member"].GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        group.AddMembers(enumerator.Current, this.userIdentifier);
                    }
                }
                else if (dirEntry.Properties.Contains("groupMembership"))
                {
                    System.Diagnostics.Trace.WriteLine("groupMembership", "Critical");
                    enumerator = dirEntry.Properties["groupMembership"].GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        group.AddMembers(enumerator.Current, this.userIdentifier);
                    }
                }
                else if (dirEntry.Properties.Contains(this.objectContainer["UserContainer"]))
                {
                    System.Diagnostics.Trace.WriteLine("UserContainer found", "Critical");
                    enumerator = dirEntry.Properties[this.objectContainer["UserContainer"]].GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        group.AddMembers(enumerator.Current, this.userIdentifier);
                    }
                }
            }
            catch
            {
            }

            return group;
        }

        /// <summary>
        /// Builds a user as AddGroups builds a group, then records group memberships from the first
        /// present of memberOf, groupMembership or the GroupContainer attribute, and finally the
        /// groupName argument.
        /// </summary>
        private LdapUser AddUsers(DirectoryEntry dirEntry, string groupName)
        {
            System.Collections.IEnumerator enumerator;
            LdapUser user = new LdapUser();

            user.LdapPath = dirEntry.Path;
            System.Diagnostics.Trace.WriteLine("User path: " + dirEntry.Path, "Critical");
            user.ObjectType = "User";
            try
            {
                user.ObjectName = dirEntry.Properties[this.userIdentifier].Value.ToString().ToUpper();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Improper user identifier", "Error");
                System.Diagnostics.Trace.WriteLine(e, "Error");

                throw new Exception("Improper user identifier");
            }

            System.Diagnostics.Trace.WriteLine("User Name = " + user.ObjectName, "Info");
            if (dirEntry.Properties.Values != null)
            {
                System.Diagnostics.Trace.WriteLine("Property Loop started >>", "Critical");
                System.Diagnostics.Trace.WriteLine("User Property Count " + dirEntry.Properties.Count.ToString(), "Critical");
                foreach (string PropName in dirEntry.Properties.PropertyNames)
                {
                    try
                    {
                        //Skip the userParameters property
                        if (string.Compare(PropName, "userParameters", true) == 0)
                        {
                            // userParameters is never copied into the properties.
                            continue;
                        }

                        if (string.Compare(this.DetailedLogging, "1") == 0)
                        {
                            System.Diagnostics.Trace.WriteLine("Before Property=" + PropName, "Critical");
                        }
                        // With UseOIDDisplayName set, displayname is fetched through
                        // GetDisplayNameOID, which gives an empty string on any failure; the name
                        // test ignores case through ToLower.
                        if (this.UseOIDDisplayName == true && PropName.ToLower() == "displayname")
                        {
                            user.ObjProperties[PropName] = GetDisplayNameOID(dirEntry);
                        }
                        else
                        {
                        user.ObjProperties[PropName] = dirEntry.Properties[PropName].Value;
                        }
                        if (string.Compare(this.DetailedLogging, "1") == 0)
                        {
                            // Traces the raw attribute even when the stored value came from
                            // GetDisplayNameOID, so the two can differ.
                            System.Diagnostics.Trace.WriteLine(
                                "Adding Properties=" + PropName + " Value=" + dirEntry.Properties[PropName].Value.ToString(),
                                "Critical");
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(e, "Critical");
                    }
                }

                System.Diagnostics.Trace.WriteLine("Total User Properties added " + user.ObjProperties.Count.ToString(), "Critical");
                System.Diagnostics.Trace.WriteLine("<< Property Loop ended.", "Critical");
            }

            try
            {
                if (dirEntry.Properties.Contains("memberOf"))
                {
                    enumerator = dirEntry.Properties["memberOf"].GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        user.AddMemberOfGroup(enumerator.Current);
                    }
                }
                else if (dirEntry.Properties.Contains("groupMembership"))
                {
                    enumerator = dirEntry.Properties["groupMembership"].GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        user.AddMemberOfGroup(enumerator.Current);
                    }
                }
                else if (dirEntry.Properties.Contains(this.objectContainer["GroupContainer"]))
                {
                    System.Diagnostics.Trace.WriteLine(this.objectContainer["GroupContainer"] + " Found", "Critical");
                    enumerator = dirEntry.Properties[this.objectContainer["GroupContainer"]].GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        user.AddMemberOfGroup(enumerator.Current);
                    }
                }
                // Called even with an empty groupName, as for every entry read by FillObjects; it
                // sits inside the try, so a failure in an earlier source skips it.
                user.AddMemberOfGroup(groupName);
            }
            catch
            {
            }

            return user;
        }

        /// <summary>
        /// Returns USER, GROUP or an empty string. Example: objectClass values top, person,
        /// organizationalPerson, user with an empty User setting give
        /// |TOP|PERSON|ORGANIZATIONALPERSON|USER|, which contains |PERSON| and so is USER.
        /// </summary>
        private string GetLdapObjectType(DirectoryEntry dirEntry)
        {
            try
            {
                // Configured class names are uppercased and wrapped in pipes; an empty setting
                // falls back to |PERSON| or |GROUP|. A missing key throws KeyNotFoundException,
                // caught below.
                string userIdentifier = this.objectClass["User"] == string.Empty ? "|PERSON|" : "|" + this.objectClass["User"].ToUpper() + "|";
                string groupIdentifier = this.objectClass["Group"] == string.Empty ? "|GROUP|" : "|" + this.objectClass["Group"].ToUpper() + "|";

                // Pipes on both sides make matches cover whole class names, so |GROUP| does not
                // match GROUPOFNAMES.
                string properties = "|";
                for (int i = 0; i < dirEntry.Properties["objectClass"].Count; i++)
                {
                    properties = properties + dirEntry.Properties["objectClass"][i].ToString() + "|";
                }

                properties = properties.ToUpper();
                // Tracing only; a missing cn gives a null Value, and the null-conditional keeps
                // the message from throwing.
                System.Diagnostics.Trace.WriteLine("Object class of current Object " + dirEntry.Properties["cn"].Value?.ToString() + " properties :" + properties, "Critical");
                // The user test runs first, so an entry that passes both tests is typed USER;
                // person counts as a user even when another User class is configured.
                if (properties.IndexOf(userIdentifier) >= 0 || properties.IndexOf("|PERSON|") >= 0)
                {
                    return "USER";
                }
                else if (properties.IndexOf(groupIdentifier) >= 0 || properties.IndexOf("|GROUP|") >= 0 || properties.IndexOf("|GROUPOFNAMES|") >= 0|| properties.IndexOf("|GROUPWISEDISTRIBUTIONLIST|") >= 0)
                {
                    return "GROUP";
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
            }

            // Also reached when ObjectClass lacks a key or objectClass cannot be read; FillObjects
            // skips such entries.
            return string.Empty;
        }

        private DirectorySearcher GetDirectorySearcher(string query, string filter)
        {
            try
            {
                if (this.Server.Length == 0)
                {
                    return null;
                }

                // A new entry per search, bound to the server path; credentials go on only when
                // both user name and password are non-empty.
                DirectoryEntry dirEntry = new DirectoryEntry(this.Server);
                if (this.UserName.Length != 0 && this.EncryptedPassword.Length != 0 &&dirEntry!=null)
                {
                    dirEntry.Username = this.UserName;
                    dirEntry.Password = this.EncryptedPassword;
                    System.Diagnostics.Trace.WriteLine("UserName: " + dirEntry.Username, "Info");
                }

                if (this.AuthenticationMethod != 0)
                {
                    dirEntry.AuthenticationType = this.AuthenticationMethod;
                }

                // Stored before the path is extended, but as the same object, so
                // LdapDirectoryEntry also points at the searched sub-path, and its getter
                // re-applies the credentials.
                this.LdapDirectoryEntry = dirEntry;

                if (query.Length != 0)
                {
                    // Example: server path S and query ou=Staff give S/ou=Staff; an empty query
                    // searches from the server path itself.
                    dirEntry.Path = dirEntry.Path + "/" + query;
                }

                System.Diagnostics.Trace.WriteLine("LdapSearch Path: " + dirEntry.Path, "Critical");
                // Only the filter is set, so DirectorySearcher's default subtree scope and
                // property list apply.
                return new DirectorySearcher(dirEntry) { Filter = filter };
            }
            catch (Exception e)
            {
                // Any failure, such as a null query, is traced and answered with null, which
                // Search turns into an empty list.
                System.Diagnostics.Trace.WriteLine(e, "Error");
            }

            return null;
        }

        /// <summary>
        /// Fills Object properties
        /// </summary>
        /// <param name="obj">LdapObject for its properties needs to be refreshed</param>
        public void FillObjectProperties(ref LdapObject obj, string groupName)
        {
            try
            {
                // Serves only as the check that a server is set and as the source of the
                // authentication type.
                DirectoryEntry dirEntry = this.LdapDirectoryEntry;

                if (dirEntry != null)
                {
                    // Rebinds directly to the object's stored path with the current credentials.
                    dirEntry = new DirectoryEntry(obj.LdapPath, this.UserName, this.EncryptedPassword, dirEntry.AuthenticationType);
                    if (obj.ObjectType == "User")
                    {
                        // Replaces the caller's object with a fresh one, so Users, Member or links
                        // on the old instance are not carried over; any tag other than User is
                        // treated as a group.
                        obj = this.AddUsers(dirEntry, groupName);
                    }
                    else
                    {
                        obj = this.AddGroups(dirEntry);
                    }

                    // Not reached when AddUsers or AddGroups throws; the catch only traces, and
                    // obj keeps its earlier value.
                    dirEntry.Dispose();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
            }
        }

        /// <summary>
        /// Gets the OID for the display name. This is COM interop based, and can used with Component Object Model
        /// </summary>
        /// <param name="dirEntry">DirectoryEntry of the user </param>
        /// <returns>COM interop based OID value for DirectoryEntry</returns>
        private static string GetDisplayNameOID(DirectoryEntry dirEntry)
        {
            try
            {
                // Late binding to call a few methods which are available only via COM interop.
                // GetPropertyItem is available only via COM interop.
                // Getting the object of IADs Properties Collection
                Type pClassType = dirEntry.NativeObject.GetType();
                // Late-bound call on the native ADSI object with the arguments shown; a missing
                // member or any other failure falls to the empty catch and yields an empty string.
                object ADpropCollection = pClassType.InvokeMember("GetPropertyItem", BindingFlags.InvokeMethod, null, dirEntry.NativeObject, new object[] { "displayname", 1 },
                                  System.Globalization.CultureInfo.InvariantCulture);
                if (ADpropCollection != null)
                {
                    //Calling the ADsProperty Collection 'Values' method
                    object[] ADValuesCol = ADpropCollection.GetType().InvokeMember("Values", BindingFlags.GetProperty, null, ADpropCollection, null) as object[];
                    // Only the first value is used.
                    if (ADValuesCol != null && ADValuesCol.Length > 0)
                    {
                        //Calling the DistinguishName String property..
                        return ADValuesCol[0].GetType().InvokeMember("DNString", BindingFlags.GetProperty, null, ADValuesCol[0], null).ToString();
                    }
                }
            }
            catch
            {
            }

            return "";
        }
    }
}
