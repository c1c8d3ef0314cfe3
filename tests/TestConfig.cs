using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;

namespace Security.Tests
{
    /// <summary>Writes the configuration beside the tests exe, where LdapGlobal.GetConfigPath finds it, and reads it as ReadConfiguration does.</summary>
    internal static class TestConfig
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static string Shipped => File.ReadAllText(Source("Dorneno.Ldap.ImportUser/DornenoLDAPImport-config.xml"));

        public static string Source(string relative)
        {
            // From a BaseDirectory such as tests/bin/Debug/net48/, four levels up reaches the
            // folder holding the test project, and GetFullPath resolves the "..".
            return Path.GetFullPath(Path.Combine(Folder, "../../../..", relative));
        }

        public static void Write(string xml)
        {
            File.WriteAllText(Path.Combine(Folder, "DornenoLDAPImport-config.xml"), xml);
        }

        public static LdapConfigurationManager Read(string xml, out LdapAppSettings settings)
        {
            // The file must exist before OpenMappedExeConfiguration reads it from ConfigPath, so
            // each call replaces what an earlier test wrote.
            Write(xml);
            var map = new ExeConfigurationFileMap { ExeConfigFilename = new LdapConfigValidator().ConfigPath };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            settings = LdapAppSettings.FromConfigurationSection(config.GetSection("Dorneno.Ldap.ApplicationSettings"));
            return LdapConfigurationManager.FromConfigurationSection(config.GetSection("Dorneno.Ldap.Configuration"));
        }

        /// <summary>The Dorneno stand-in on the test database, with its document root.</summary>
        public static App Dorneno(string docRoot)
        {
            string ini = Path.Combine(Path.GetTempPath(), "security-tests-DornenoAdmin.ini");
            // The [Other] section carries its own DocRoot, so only reading the "Test" section
            // yields the docRoot passed in. The same temp file is overwritten on every call.
            File.WriteAllText(ini, "[Other]\nDocRoot=/nowhere\n[Test]\nConnectionString=Host=127.0.0.1;Username=dorneno;Password=dorneno;Database=dorneno\nDocRoot=" + docRoot + "\n");
            return new App(ini, "Test");
        }

        /// <summary>The directory's users and groups, searched as DornenoLdapImport.GetLdapObject searches them.</summary>
        public static List<LdapObject> Search(LdapConfigurationManager config, LdapDirectory dir)
        {
            // Disposing the searcher after Search returns leaves the returned list for the caller.
            using (var searcher = new LdapSearcher(Query(config, dir.DirectoryEntry)))
            {
                // Filters and query roots all come from the one directory, so each directory is
                // searched on its own terms.
                searcher.GroupFilters = dir.DirectoryGroups;
                searcher.UserFilters = dir.DirectoryUsers;
                searcher.GroupQueryRoot = dir.GroupQuery;
                searcher.UserQueryRoot = dir.UserQuery;
                searcher.QueryRoot = dir.Query;
                return searcher.Search();
            }
        }

        /// <summary>The search object as DornenoLdapImport sets it up from the common settings.</summary>
        public static LdapQuery Query(LdapConfigurationManager config, string server)
        {
            CommonSettings common = config.LdapComSettingsList;
            // Server comes from the argument rather than the common settings, and the password is
            // passed on still encrypted.
            return new LdapQuery
            {
                AuthenticationMethod = common.AuthenticationType,
                UserName = common.UserID,
                EncryptedPassword = common.Password,
                Server = server,
                ObjectClass = common.ObjectClass,
                ObjectContainer = common.ObjectContainer,
                UserIdentifier = common.UserIdentifier,
                GroupIdentifier = common.GroupIdentifier,
            };
        }
    }
}
