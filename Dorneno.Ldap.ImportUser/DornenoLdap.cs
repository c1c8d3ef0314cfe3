using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using System.IO;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;
using System.Text;

namespace Dorneno.Ldap.ImportUser
{
    /// <summary>
    /// Class that handles LDAP users and info, and mapping of properties to dorneno users.
    /// </summary>
    public class DornenoLdap
    {
        /// <summary>
        ///  List contains dorneno group info.
        /// </summary>
        private List<DornenoGroup> dornenoGroup;

        /// <summary>
        ///  List contains dorneno user info.
        /// </summary>
        private List<DornenoUser> dornenoUser;
        /// <summary>
        /// One entry per user accepted in ReadLdapUserObjects, holding that user's Table value even
        /// when it is empty. It is exposed as Tables and later handed to BeginSync.
        /// </summary>
        private ArrayList table;

        private LdapConfigurationManager ldapConfig;
        private List<LdapObject> ldapObject;
        private LdapDirectory ldapDirectory = new LdapDirectory();

        /// <summary>
        /// Initializes a new instance of the DornenoLdap class.
        /// </summary>
        public DornenoLdap()
        {
            dornenoGroup = new List<DornenoGroup>();
            dornenoUser = new List<DornenoUser>();
            table = new ArrayList();
            ldapConfig = new LdapConfigurationManager();
            ldapObject = new List<LdapObject>();
        }

        /// <summary>
        /// Initializes a new instance of the DornenoLdap class.
        /// </summary>
        /// <param name="ldapConfig">LDAP configuration info.</param>
        /// <param name="ldapObject">Known LDAP objects.</param>
        /// <param name="dir">LDAP directory configuration.</param>
        public DornenoLdap(LdapConfigurationManager ldapConfig, List<LdapObject> ldapObject, LdapDirectory dir)
        {
            this.ldapConfig = ldapConfig;
            this.dornenoGroup = new List<DornenoGroup>();
            this.dornenoUser = new List<DornenoUser>();
            this.ldapObject = ldapObject;
            this.ldapDirectory = dir;
            this.table = new ArrayList();
        }

        /// <summary>
        /// Initializes a new instance of the DornenoLdap class.
        /// </summary>
        /// <param name="ldapConfig">LDAP configuration info.</param>
        /// <param name="ldapObject">Known LDAP objects.</param>
        public DornenoLdap(LdapConfigurationManager ldapConfig, List<LdapObject> ldapObject)
            : this(ldapConfig, ldapObject, new LdapDirectory())
        {
        }

        /// <summary>
        /// Gets a list of dorneno users.
        /// </summary>
        /// <value>List of DornenoUser.</value>
        public List<DornenoUser> DornenoUser
        {
            get { return dornenoUser; }
        }

        /// <summary>
        /// Gets a list of tables.
        /// </summary>
        /// <value>List of table.</value>
        public ArrayList Tables
        {
            get { return this.table; }
        }

        /// <summary>
        /// Read ldap group objects.
        /// </summary>
        public void ReadLdapGroupObjects()
        {
            // Any failure is traced and swallowed. Groups added before the failure stay in
            // dornenoGroup.
            try
            {
                if (ldapObject != null)
                {
                    // Groups are read once per profile. A group with members under several
                    // profiles is therefore added once for each profile.
                    foreach (UserProfile prof in this.ldapDirectory.ProfileList)
                    {
                        Trace.WriteLine("ReadLdapGroupObjects: Start", "Critical");

                        foreach (LdapObject obj in ldapObject)
                        {
                            if (obj.ObjectType == "Group")
                            {
                                Trace.WriteLine("Reading Group [" + obj.ObjectName + "] : Start >>", "Critical");

                                var group = new DornenoGroup();
                                // The cast relies on ObjectType "Group" meaning an LdapGroup. Only
                                // groups whose ReadMembers result is above zero are kept, and the
                                // name is set after reading. An exception here is caught only by
                                // the outer handler, which stops all remaining groups and
                                // profiles.
                                if (group.ReadMembers((LdapGroup)obj, prof) > 0)
                                {
                                    group.GroupName = obj.ObjectName;
                                    Logger.WriteLog("Adding group {0} ", group.GroupName);
                                    this.dornenoGroup.Add(group);
                                }
                            }

                            // This is traced for every object, users included, not only for
                            // groups.
                            Trace.WriteLine("Reading Group [" + obj.ObjectName + "] : End <<", "Critical");
                        }

                        Trace.WriteLine("ReadLdapGroupObjects : End", "Critical");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "Error");
            }
        }

        /// <summary>
        /// Read LDAP user objects.
        /// </summary>
        public void ReadLdapUserObjects()
        {
            try
            {
                if (ldapObject != null)
                {
                    Trace.WriteLine("ReadLdapUserObjects : Start");
                    foreach (LdapObject obj in this.ldapObject)
                    {
                        if (obj.ObjectType == "User")
                        {
                            // A failure for one user is traced here, and the loop goes on with the
                            // next object.
                            try
                            {
                                Trace.WriteLine("Reading User [" + obj.ObjectName + "] : Start >>", "Critical");

                                var user = new DornenoUser(this.ldapConfig);

                                // Check if user is used in group
                                this.FindGroupMemberShip((LdapUser)obj);
                                // Membership is recorded on the shared group objects before the
                                // list is handed to the user. This needs ReadLdapGroupObjects to
                                // have run first, otherwise the list is empty.
                                user.SetGroups(dornenoGroup);

                                // Check profiles against usermenu
                                user.MatchUserProfile(obj, this.ldapDirectory.ProfileList);

                                // Check profiles against tables.
                                user.MatchTables(obj, this.ldapDirectory.LdapTableList);

                                // Fill login/email/language info.
                                user.FillExtraProperties(obj, ldapDirectory);
                                Trace.WriteLine("User properties count: " + user.UserProfile.Length, "Critical");
                                // A user with an empty profile string is dropped entirely. Neither
                                // the user nor its table is recorded.
                                if (user.UserProfile.Length > 0)
                                {
                                    if(!string.IsNullOrEmpty(user.LoginName))
                                        Logger.WriteLog("Adding user {0}",user.LoginName);
                                    this.dornenoUser.Add(user);
                                    
                                    if (!string.IsNullOrEmpty(user.Table))
                                        Logger.WriteLog("Adding table {0}", user.Table==string.Empty ? "-":user.Table );
                                    // This is added even when Table is empty, so Tables keeps one
                                    // entry per accepted user, in the same order as DornenoUser.
                                    table.Add(user.Table);
                                }

                                Trace.WriteLine("Reading User [" + obj.ObjectName + "] : End <<", "Critical");
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex);
                            }
                        }
                    }

                    Trace.WriteLine("ReadLdapUserObjects : End");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "Error");
            }
        }

        /// <summary>
        /// Finds the group membership.
        /// </summary>
        /// <param name="ldapUser">LDAP User</param>        
        private void FindGroupMemberShip(LdapUser ldapUser)
        {            
            // The group name is lower-cased before the lookup, so MemberOfGroup entries must
            // already be lower case to match. A user in several groups is added to each of them.
            foreach (DornenoGroup group in this.dornenoGroup)
            {
                if (ldapUser.MemberOfGroup.Contains(group.GroupName.ToLower()))
                {
                    Trace.WriteLine("Groups =" + group.GroupName, "Critical");
                    Trace.WriteLine("Users =" + ldapUser.ObjectName, "Critical");
                    group.Members.Add(ldapUser.ObjectName);
                }
            }            
        }

        /// <summary>
        /// Import LDAP information for email directory outside of Dorneno.
        /// </summary>
        /// <param name="ldapEmailDir">Email directory configuration.</param>
        /// <param name="docRoot">Document root directory.</param>
        public void ReadEmailDirectory(LdapEmailDirectory ldapEmailDir, string docRoot)
        {
            DornenoUser user = new DornenoUser(this.ldapConfig);

            // Create export file for email export.
            string emailDirectoryFile = string.Empty;

            if (ldapEmailDir.OutPutFile.Length > 0)
            {
                emailDirectoryFile = ldapEmailDir.OutPutFile;
            }

            // If the email file is not path rooted, use it in the email folder below the document root.
            if (emailDirectoryFile.IndexOf('\\') < 0)
            {
                // Only a backslash marks a path. For example, "dir.txt" becomes
                // <docRoot>\email\dir.txt, while "C:\out\dir.txt" is used as given.
                emailDirectoryFile = Path.Combine(Path.Combine(docRoot, "email"), emailDirectoryFile);
            }

            StreamWriter export = null;

            try
            {
                // The folder is created only when docRoot is non-empty. Otherwise it must already
                // exist, or opening the writer fails and the method returns.
                if (!string.IsNullOrEmpty(docRoot) && !Directory.Exists(Path.GetDirectoryName(emailDirectoryFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(emailDirectoryFile));
                }

                // This overwrites any existing file (append is false). Text is written in code
                // page 1252, so characters it cannot represent are replaced.
                export = new StreamWriter(emailDirectoryFile, false, Encoding.GetEncoding(1252));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e, "Error");
                // A setup failure ends the method before anything is written, not even the header.
                return;
            }

            try
            {
                // Write header.
                export.WriteLine("DisplayName\tEmailAddress");

                // A single DornenoUser writes every object's entry, and entries follow the order
                // of ldapObject.
                foreach (LdapObject obj in ldapObject)
                {
                    user.ReadEmailDirectory(obj, ldapEmailDir, export);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error writing email entries", "Info");
                Trace.WriteLine(e, "Error");
            }
            finally
            {
                // Close runs even after a write error, so lines written before the failure remain
                // in the file.
                export.Close();
            }
        }
    }
}
