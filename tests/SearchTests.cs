using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;
using Dorneno.LDAP.ObjectSearcher;
using Xunit;

namespace Security.Tests
{
    public class SearchTests
    {
        private static LdapQuery Query()
        {
            return TestConfig.Query(TestConfig.Read(TestConfig.Shipped, out _), "LDAP://127.0.0.1:3890");
        }

        [Fact]
        public void LdapSearchFindsEveryUserAndGroupWithTheirOwnProperties()
        {
            LdapConfigurationManager config = TestConfig.Read(TestConfig.Shipped, out _);
            List<LdapObject> objects = TestConfig.Search(config, config.LdapDirList[1]);

            // Object names come back in upper case. They are sorted so the order of the directory
            // does not matter.
            Assert.Equal(new[] { "ALICE", "BOB", "CAROL", "DAVE", "ERIN" }, objects.OfType<LdapUser>().Select(u => u.ObjectName).OrderBy(n => n));
            Assert.Equal(new[] { "MANAGERS", "STAFF" }, objects.OfType<LdapGroup>().Select(g => g.ObjectName).OrderBy(n => n));
            LdapObject alice = objects.Single(o => o.ObjectName == "ALICE"), bob = objects.Single(o => o.ObjectName == "BOB");
            Assert.Equal("alice@corp.example.org", alice.ObjProperties["mail"]);
            Assert.Equal("bob@example.org", bob.ObjProperties["mail"]);
            // Compared without case, since the scheme and the names may come back in another case.
            Assert.Equal("ldap://127.0.0.1:3890/cn=bob,ou=people,dc=example,dc=org", bob.LdapPath, ignoreCase: true);

            LdapGroup staff = objects.OfType<LdapGroup>().Single(g => g.ObjectName == "STAFF");
            // Member holds the uids as written in the group. Users stays unfilled until
            // CreateRelationBetweenObjects runs.
            Assert.Equal(new[] { "alice", "bob", "carol" }, staff.Member);
            LdapQuery query = TestConfig.Query(config, config.LdapDirList[1].DirectoryEntry);
            query.CreateRelationBetweenObjects(ref objects);
            Assert.Equal(new[] { "ALICE", "BOB", "CAROL" }, staff.Users.Select(u => u.ObjectName));
            Assert.Equal(new[] { "ALICE", "DAVE" }, objects.OfType<LdapGroup>().Single(g => g.ObjectName == "MANAGERS").Users.Select(u => u.ObjectName));

            // A filter matching nobody gives an empty list, not null.
            using (var searcher = new LdapSearcher(query) { QueryRoot = "dc=example,dc=org", UserFilters = new[] { "(uid=nobody)" } })
            {
                Assert.Empty(searcher.Search());
            }
        }

        [Fact]
        public void XslSearchReturnsTheUsersWithTheirOwnPropertiesAndWritesTheXml()
        {
            string output = Path.Combine(Path.GetTempPath(), "security-tests-xsl.xml");
            File.Delete(output);
            var searcher = new XslSearcher(Query()) { XslFilePath = Path.Combine(TestConfig.Folder, "xsl/search.xsl"), XslOutputPath = output };

            List<LdapObject> users = searcher.Search();

            // The XSL search gives users only, no groups.
            Assert.Equal(5, users.Count);
            Assert.All(users, u => Assert.IsType<LdapUser>(u));
            Assert.Equal("alice@corp.example.org", users.Single(u => u.ObjectName == "ALICE").ObjProperties["mail"]);
            Assert.Equal("dave@example.org", users.Single(u => u.ObjectName == "DAVE").ObjProperties["mail"]);
            Assert.Contains("<ObjectName>ERIN</ObjectName>", File.ReadAllText(output));

            searcher.XslFilePath = Path.Combine(TestConfig.Folder, "xsl/missing.xsl");
            // A missing XSL file gives an empty list instead of an exception.
            Assert.Empty(searcher.Search());
        }

        public class Sample
        {
            public string Name;
            public int Count;
        }

        [Fact]
        public void SerializerGivesBackWhatItWrote()
        {
            string xml = Serializer.Serialize(new Sample { Name = "alice", Count = 3 });
            Sample back = Serializer.Deserialize<Sample>(xml);

            Assert.Equal("alice", back.Name);
            Assert.Equal(3, back.Count);
            // Serializing null gives null, not an empty document.
            Assert.Null(Serializer.Serialize(null));

            // Each namespace and each set of overrides gets its own serializer.
            string namespaced = Serializer.Serialize(back, null, "urn:tests");
            Assert.Contains("xmlns=\"urn:tests\"", namespaced);
            Assert.Equal("alice", Serializer.Deserialize<Sample>(namespaced, "urn:tests").Name);
            var overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(Sample), new XmlAttributes { XmlRoot = new XmlRootAttribute("Renamed") });
            Assert.Contains("<Renamed ", Serializer.Serialize(back, overrides));
            // The plain output is unchanged after the namespace and override calls, so their
            // serializers are kept apart.
            Assert.Equal(xml, Serializer.Serialize(back));
        }

        [Fact]
        public void LdapObjectsAreReadBackWithTheirPropertiesAsTheyWereWritten()
        {
            var carol = new LdapUser { LdapPath = "LDAP://127.0.0.1:3890/cn=carol,ou=people,dc=example,dc=org", ObjectType = "User", ObjectName = "CAROL" };
            carol.ObjProperties["mail"] = "carol@example.org";
            // The value is read from the live directory, and it is read back below as an object
            // array.
            carol.ObjProperties["objectclass"] = new DirectoryEntry(carol.LdapPath).Properties["objectClass"];
            var staff = new LdapObject { ObjectType = "Group", ObjectName = "STAFF", GroupName = "staff" };
            staff.ObjProperties["member"] = new object[] { "cn=alice", "cn=bob" };

            List<LdapObject> back = Serializer.Deserialize<List<LdapObject>>(Serializer.Serialize(new List<LdapObject> { carol, staff }));

            Assert.Equal(new[] { "CAROL", "STAFF" }, back.Select(o => o.ObjectName));
            Assert.Equal(carol.LdapPath, back[0].LdapPath);
            Assert.Equal("carol@example.org", back[0].ObjProperties["mail"]);
            Assert.Contains("inetOrgPerson", (object[])back[0].ObjProperties["objectclass"]);
            Assert.Equal("staff", back[1].GroupName);
            Assert.Equal(new object[] { "cn=alice", "cn=bob" }, back[1].ObjProperties["member"]);

            // An object cut short is not given back half filled.
            Assert.Null(Serializer.Deserialize<LdapObject>("<LdapObject><Path>LDAP://127.0.0.1:3890</Path></LdapObject>"));
        }
    }
}
