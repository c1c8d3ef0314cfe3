/*
 * Tests turning entries from the configured test directories into DornenoUser objects with
 * profiles, table values and fields, and then writing those users into a Dorneno database through
 * DornenoImportUser. Map builds a DornenoLdap from TestConfig.Search results and reads groups and
 * then users. Run drives one synchronisation: BeginSync with the tables, then per user Sync,
 * setting the licence-relevant properties, a licence check, CommitCurrentUser and, when a table is
 * set, SyncTableValue, ending with EndSync. The import test reuses one importer and database over
 * several runs, so each step depends on what the earlier ones stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.Ldap.ImportUser;
using Dorneno.Ldap.LdapConfiguration;
using Xunit;

namespace Security.Tests
{
    public class ImportTests
    {
        private static DornenoLdap Map(LdapConfigurationManager config, LdapDirectory dir)
        {
            // The directory is passed both to the search and to DornenoLdap, so users are mapped
            // with that directory's profiles and field mappings.
            var ldap = new DornenoLdap(config, TestConfig.Search(config, dir), dir);
            ldap.ReadLdapGroupObjects();
            ldap.ReadLdapUserObjects();
            return ldap;
        }

        [Fact]
        public void UsersAreMappedToProfilesTablesAndFields()
        {
            LdapConfigurationManager config = TestConfig.Read(TestConfig.Shipped, out _);
            DornenoLdap ldap = Map(config, config.LdapDirList[1]);

            // "alicearcher" comes from the uid alice.archer, matching the "." set to be removed
            // from LOGINNAME; carol, excluded from Staff, does not appear.
            Assert.Equal(new[] { "alicearcher", "bobbaker", "dave" }, ldap.DornenoUser.Select(u => u.LoginName).OrderBy(n => n));
            DornenoUser alice = ldap.DornenoUser.Single(u => u.LoginName == "alicearcher");
            // A user in several profiles has their names joined with "|".
            Assert.Equal("Managers|Staff", alice.UserProfile);
            Assert.Equal("alice@example.org", alice.ItemFields["EMAIL1"]);
            Assert.Equal("en-GB", alice.Language);
            Assert.Equal("1", alice.UserProperties["Administrator"]);
            Assert.Equal(1, alice.EmailNotification);
            Assert.Equal("Departments", alice.Table);
            Assert.Equal("D10", alice.TableValue);
            Assert.Equal("Sales", alice.TableDescription);
            DornenoUser bob = ldap.DornenoUser.Single(u => u.LoginName == "bobbaker");
            Assert.Equal("Staff", bob.UserProfile);
            Assert.Equal("NL", bob.Language);
            Assert.Equal("1", bob.UserProperties["ViewClient"]);
            DornenoUser dave = ldap.DornenoUser.Single(u => u.LoginName == "dave");
            Assert.Equal("Managers", dave.UserProfile);
            Assert.Equal(string.Empty, dave.Table);
            // Tables holds one entry per user, an empty string for a user without a table, so dave
            // adds "".
            Assert.Equal(new[] { "", "Departments", "Departments" }, ldap.Tables.Cast<string>().OrderBy(t => t));

            DornenoLdap contractors = Map(config, config.LdapDirList[0]);
            Assert.Equal("Contractors", contractors.DornenoUser.Single().UserProfile);
            Assert.True(contractors.DornenoUser.Single().AddAsDisabled);

            // Made for an e-mail directory: no directory, so no users, but lists to read.
            var email = new DornenoLdap(config, TestConfig.Search(config, config.LdapDirList[1]));
            email.ReadLdapGroupObjects();
            email.ReadLdapUserObjects();
            Assert.Empty(email.DornenoUser);
            Assert.Empty(email.Tables);
        }

        /// <summary>
        /// Returns two flags per synchronised user, in order: whether the user is new, and whether
        /// the licence check reports NotAvailable with exceeded categories.
        /// </summary>
        private static List<bool> Run(DornenoImportUser import, DornenoLdap ldap, CommonSettings common, IEnumerable<string> logins, bool delete)
        {
            var licensed = new List<bool>();
            import.BeginSync(ldap.Tables);
            foreach (DornenoUser user in ldap.DornenoUser.Where(u => logins.Contains(u.LoginName)))
            {
                Assert.True(import.Sync(user, common));
                import.TemplateUser = user.TemplateUser;
                import.Administrator = Convert.ToInt32(user.UserProperties["Administrator"]);
                import.ViewClient = Convert.ToInt32(user.UserProperties["ViewClient"]);
                import.DornenoDirect = Convert.ToInt32(user.UserProperties["DornenoDirect"]);
                import.DspUser = Convert.ToInt32(user.UserProperties["DspUser"]);
                DornenoUserLicenseInfo licence = import.CurrentUserLicenseOK();
                licensed.Add(import.IsNewUser);
                licensed.Add(licence.Status == DornenoUserLicenseStatus.NotAvailable && licence.CategoriesExceeded.Length > 0);
                Assert.True(import.CommitCurrentUser());
                // Table values are written only after the user is committed and only when a table
                // is set.
                if (user.Table.Length > 0)
                {
                    Assert.True(import.SyncTableValue(user.LoginName, user.Table, user.TableValue, user.TableDescription, user.TableValueDisabled));
                }
            }

            import.EndSync(delete);
            return licensed;
        }

        /// <summary>
        /// Loads the one USRINFO item whose TEXT7 is the login; Single fails when there is none or
        /// more than one.
        /// </summary>
        private static DataRow User(App app, string login)
        {
            var data = new DataSet();
            // SqlEncode turns the login into a literal for the query text.
            app.DataConn.SqlQuery("SELECT * FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND TEXT7=" + app.DataConn.SqlEncode(login), data, "ITEM", Index.PK_ITEM);
            return data.Tables[0].Rows.Cast<DataRow>().Single();
        }

        [Fact]
        public void ImportCreatesFindsMarksAndDeletesUsersInDorneno()
        {
            LdapConfigurationManager config = TestConfig.Read(TestConfig.Shipped, out _);
            DornenoLdap ldap = Map(config, config.LdapDirList[1]);
            App app = TestConfig.Dorneno("/tmp");
            // Empties ITEM and ITEMREL so the first run finds no existing users.
            app.DataConn.SqlExec("DELETE FROM ITEM; DELETE FROM ITEMREL");
            // The first argument is the name stored as ITEM_CREATED_BY, checked below.
            var import = new DornenoImportUser("DECOSLDAPIMPORT", string.Empty, app);
            Assert.True(import.ConnectDorneno());
            // With no licence data, every user in the first run reports an unlicensed state.
            Assert.False(import.HasLicenseData());

            var all = new[] { "alicearcher", "bobbaker", "dave" };
            // Three users, each new and unlicensed, give six true flags.
            Assert.Equal(new[] { true, true, true, true, true, true }, Run(import, ldap, config.LdapComSettingsList, all, false));
            DataRow alice = User(app, "alicearcher");
            Assert.Equal("DECOSLDAPIMPORT", alice["ITEM_CREATED_BY"]);
            Assert.Equal("alice@example.org", alice["EMAIL1"]);
            Assert.Equal((short)0, alice["BOL2"]);
            // NUM5 must hold the flags 1 and 4 combined, the value 5.
            Assert.Equal(1 | 4, alice["NUM5"]);
            string staffKey = app.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='USERPROFILE' AND TEXT1='Staff'", Index.PK_ITEM);
            // TEXT8 holds profile keys separated by "|", while TEXT9 holds a single profile key.
            Assert.Contains(staffKey, User(app, "bobbaker")["TEXT8"].ToString().Split('|'));
            string managersKey = app.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='USERPROFILE' AND TEXT1='Managers'", Index.PK_ITEM);
            Assert.Equal(managersKey, User(app, "alicearcher")["TEXT9"]);
            // The table value is stored as a TABLECON item whose COMPANY is the upper-cased login.
            Assert.Equal("D10", app.DataConn.SqlFirstString("SELECT SUBJECT1 FROM ITEM WHERE ITEMTYPE_KEY='TABLECON' AND COMPANY='ALICEARCHER'", Index.PK_ITEM));
            Assert.Contains("BOBBAKER: user type 2 is not licensed", import.ListUnlicensedUsers(10));

            // Second run without dave: bob, then alice (an administrator, not verified) are found again; dave is marked unavailable, then deleted.
            Assert.Equal(new[] { false, true, false, false }, Run(import, ldap, config.LdapComSettingsList, all.Take(2), false));
            // Without delete, dave stays undeleted but BOL6 is set to 1.
            Assert.Equal((short)1, User(app, "dave")["BOL6"]);
            Assert.Equal(DBNull.Value, User(app, "dave")["ITEM_DELETED"]);
            Run(import, ldap, config.LdapComSettingsList, all.Take(2), true);
            Assert.NotEqual(DBNull.Value, User(app, "dave")["ITEM_DELETED"]);
            Assert.Equal(DBNull.Value, User(app, "alicearcher")["ITEM_DELETED"]);

            // A field that cannot be stored fails the commit, and the user keeps what it had.
            DornenoUser bob = ldap.DornenoUser.Single(u => u.LoginName == "bobbaker");
            // This changes the shared ldap's user, which is why it comes last.
            bob.ItemFields["NUM1"] = "not a number";
            Assert.True(import.Sync(bob, config.LdapComSettingsList));
            // Sync accepts the value but the commit fails, and NUM1 in the database stays null.
            Assert.False(import.CommitCurrentUser());
            Assert.Equal(DBNull.Value, User(app, "bobbaker")["NUM1"]);

            // A null user or null settings throws ArgumentNullException instead of syncing.
            Assert.Throws<ArgumentNullException>(() => import.Sync(null, config.LdapComSettingsList));
            Assert.Throws<ArgumentNullException>(() => import.Sync(ldap.DornenoUser[0], null));
        }
    }
}
