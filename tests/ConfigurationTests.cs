/*
 * Checks that the shipped LDAP import configuration passes validation and that every section of it
 * is read into typed settings, and that the validator refuses a missing, malformed or invalid file
 * with a message locating the problem. The configuration lives as a file under TestConfig.Folder,
 * which these tests write, delete and rewrite, so they share that file with any other test that
 * writes it. One LdapConfigValidator is made without arguments and checks whatever file is on disk
 * when Validate is called.
 */
using System.IO;
using System.Linq;
using Dorneno.Ldap.LdapConfiguration;
using Xunit;

namespace Security.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ShippedConfigurationIsValidAndReadWithEverySetting()
        {
            // Read hands back the configuration manager and, through the out parameter, the
            // application settings of the same text.
            LdapConfigurationManager config = TestConfig.Read(TestConfig.Shipped, out LdapAppSettings settings);
            var validator = new LdapConfigValidator();
            // ErrorMessage is given as the assertion message, so a failure shows the validator's
            // own reason.
            Assert.True(validator.Validate(), validator.ErrorMessage);

            Assert.True(settings.LdapSearch);
            Assert.False(settings.XsltSearch);
            Assert.True(settings.ImportToDorneno);
            Assert.True(settings.TextFileOutPut);
            Assert.False(settings.TableOutPut);
            Assert.Equal(";", settings.Separator);
            Assert.Equal("/var/lib/dorneno/ldap/users", settings.TextFileLocation);
            Assert.Equal("/var/lib/dorneno/ldap/xsltemp", settings.XslOutputPath);

            Assert.Equal(2, config.LdapDirList.Count);
            // Index 1 is the second directory, which carries most of the settings; the first is
            // only checked for AddAsDisabled further down.
            LdapDirectory dir = config.LdapDirList[1];
            Assert.Equal("LDAP://127.0.0.1:3890", dir.DirectoryEntry);
            Assert.Equal(new[] { "(objectClass=groupOfNames)" }, dir.DirectoryGroups);
            Assert.Equal(new[] { "(objectClass=inetOrgPerson)" }, dir.DirectoryUsers);
            Assert.Equal("dc=example,dc=org", dir.Query);
            Assert.Equal("ou=groups,dc=example,dc=org", dir.GroupQuery);
            Assert.Equal("ou=people,dc=example,dc=org", dir.UserQuery);
            Assert.Equal(new[] { "Managers", "Staff" }, dir.ProfileList.Select(p => p.ProfileName));
            UserProfile managers = dir.ProfileList[0], staff = dir.ProfileList[1];
            // Includes and Excludes are compared through ToArray against object arrays, so their
            // items are checked as objects holding strings.
            Assert.Equal(new object[] { "group:managers" }, managers.Includes.ToArray());
            Assert.Equal(1, managers.Administrator);
            Assert.Equal(1, managers.DornenoDirect);
            Assert.Equal(1, managers.ProfileEmailNotification);
            // The value -1 is kept as the integer given, not folded into 0 or 1;
            // OverwriteUserRights below is checked the same way.
            Assert.Equal(-1, managers.AddProfile);
            Assert.Equal(4, managers.ProfileEmailNotificationDuration);
            Assert.Equal(new object[] { "user:carol" }, staff.Excludes.ToArray());
            Assert.Equal("NL", staff.Language);
            Assert.Equal(1, staff.ViewClient);
            Assert.Equal(1, staff.EmailRegistration);
            Assert.Equal(-1, staff.OverwriteUserRights);
            Assert.True(config.LdapDirList[0].ProfileList[0].AddAsDisabled);
            LdapTable table = dir.LdapTableList.Single();
            Assert.Equal("Departments", table.Name);
            Assert.Equal("departmentnumber", table.Value);
            Assert.Equal("ou", table.Description);
            Assert.Equal("uid", dir.FieldMappingList.TargetMappings["LOGINNAME"]);
            Assert.Equal("mail", dir.FieldMappingList.TargetMappings["EMAIL1"]);
            // Indexing a field with no target yields null rather than throwing, and the test
            // relies on that.
            Assert.Null(dir.FieldMappingList.TargetMappings["DirectoryEntry"]);

            Assert.Equal(".", config.RemoveCharList.RemoveChar["LOGINNAME"]);
            Assert.Equal("corp.", config.RemoveStringList.Patterns["EMAIL1"]);
            Assert.Equal("-", config.FindAndReplace.FindAndReplace["_"]);

            CommonSettings common = config.LdapComSettingsList;
            // Verbose is kept as the text "1", while UserCreatedByLdap is a number.
            Assert.Equal("1", common.Verbose);
            Assert.Equal(1, common.UserCreatedByLdap);
            Assert.Equal("inetOrgPerson", common.ObjectClass["User"]);
            Assert.Equal("groupOfNames", common.ObjectClass["Group"]);
            Assert.Equal("cn", common.UserIdentifier);
            Assert.Contains("templateuser", common.ForceProperty.ToArray());
            Assert.Equal("localhost", common.ServerName);
            Assert.True(common.EnableDisabledUsers);
            Assert.False(common.DeleteUnavailableUsers);
            Assert.Contains("van der ", common.Prefixes.ToArray());
            // Inserts a PREFIXES element just after VERBOSE and reads again; for "van|van der|"
            // the result is "van der " then "van ", so each prefix gets a trailing space, the
            // empty piece after the last bar gives no entry and the longer prefix comes first.
            common = TestConfig.Read(TestConfig.Shipped.Replace("<VERBOSE>1</VERBOSE>", "<VERBOSE>1</VERBOSE><PREFIXES>van|van der|</PREFIXES>"), out _).LdapComSettingsList;
            Assert.Equal(new object[] { "van der ", "van " }, common.Prefixes.ToArray());

            LdapEmailDirectory email = config.LdapEmailDirList.Single();
            Assert.Equal("addresses.txt", email.OutPutFile);
            Assert.Equal("displayname", email.FieldMappings["DISPLAYNAME"]);
            Assert.Equal("mail", email.FieldMappings["EMAIL"]);
        }

        [Fact]
        public void MissingMalformedOrInvalidConfigurationIsRefusedNamingThePlace()
        {
            // The one validator is reused, so each Validate call judges the file as it is at that
            // moment.
            var validator = new LdapConfigValidator();
            File.Delete(Path.Combine(TestConfig.Folder, "DornenoLDAPImport-config.xml"));
            Assert.False(validator.Validate());
            Assert.Contains("not found", validator.ErrorMessage);

            // Dropping the closing tag makes the XML malformed, and the message must name the
            // element concerned.
            TestConfig.Write(TestConfig.Shipped.Replace("</DIRECTORIES>", ""));
            Assert.False(validator.Validate());
            Assert.Contains("DIRECTORIES", validator.ErrorMessage);

            // The search text includes the exact newline and eight spaces of the shipped file; if
            // that layout changes the Replace matches nothing and the validator passes, failing
            // the test.
            TestConfig.Write(TestConfig.Shipped.Replace("<DIRECTORY>\n        <DirectoryEntry>LDAP://127.0.0.1:3890</DirectoryEntry>", "<DIRECTORY>"));
            Assert.False(validator.Validate());
            Assert.Contains("DirectoryEntry", validator.ErrorMessage);
            // The place is checked by the message's leading position text "(35,".
            Assert.Contains("(35,", validator.ErrorMessage);

            // A non-numeric value where a number is expected must be refused with the element name
            // and its position.
            TestConfig.Write(TestConfig.Shipped.Replace("<administrator>1</administrator>", "<administrator>yes</administrator>"));
            Assert.False(validator.Validate());
            Assert.Contains("administrator", validator.ErrorMessage);
            Assert.Contains("(66,", validator.ErrorMessage);
        }
    }
}
