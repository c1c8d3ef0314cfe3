/*
 * Runs the whole DornenoLdapImport process inside the test: an instance is made without its
 * constructor, its private args and dornenoApp fields are set by reflection, the private
 * ReadConfiguration is invoked and then StartProcess, with console output captured. The tests
 * check the files a run writes (CSV, XML table, object list, e-mail directory), an XSL-driven
 * search with its trace log, and the mail listing disabled users, received by a small SMTP
 * responder on the loopback address. Each Start clears the Work folder and rewrites the
 * configuration file, and the static importUser field is cleared when a run must not reuse an
 * earlier importer.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dorneno.ErrorHandling;
using Dorneno.Ldap.ImportUser;
using Dorneno.Ldap.ImportUser.Output;
using Xunit;

namespace Security.Tests
{
    /// <summary>The program's run behind its licence check: an instance made without its constructor, its configuration read.</summary>
    public class RunTests
    {
        /// <summary>
        /// The folder that replaces the shipped output paths; Start deletes it before each run.
        /// </summary>
        private static readonly string Work = Path.Combine(Path.GetTempPath(), "security-tests-run");

        private static string Config(bool xslSearch)
        {
            // Sends every output path into Work, turns XML file output on and adds the table.xsl
            // plugin.
            string xml = TestConfig.Shipped.Replace("/var/lib/dorneno/ldap", Work)
                .Replace("<xmlFileOutput>0</xmlFileOutput>", "<xmlFileOutput>1</xmlFileOutput>")
                .Replace("<xslPlugins></xslPlugins>", "<xslPlugins>" + TestConfig.Folder + "xsl/table.xsl</xslPlugins>");
            // The XSL search: the first directory through the XSL file, the second without one.
            return !xslSearch ? xml : new Regex("<Query>").Replace(xml.Replace("<ldapSearch>1</ldapSearch>", "<ldapSearch>0</ldapSearch>")
                .Replace("<xsltSearch>0</xsltSearch>", "<xsltSearch>1</xsltSearch>"), "<xslExtensionPath>" + TestConfig.Folder + "xsl/search.xsl</xslExtensionPath><Query>", 1);
        }

        private static string Start(string config)
        {
            if (Directory.Exists(Work))
            {
                Directory.Delete(Work, true);
            }

            TestConfig.Write(config);
            // GetUninitializedObject makes the instance without running any constructor, so every
            // field the run needs must be set here.
            var import = (DornenoLdapImport)FormatterServices.GetUninitializedObject(typeof(DornenoLdapImport));
            typeof(DornenoLdapImport).GetField("args", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(import, new string[0]);
            typeof(DornenoLdapImport).GetField("dornenoApp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(import, TestConfig.Dorneno(Path.Combine(Work, "docroot")));
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console output is captured and restored in finally, so an exception from the run
            // cannot leave the console redirected; Invoke reports such an exception wrapped in
            // TargetInvocationException.
            Console.SetOut(output);
            try
            {
                typeof(DornenoLdapImport).GetMethod("ReadConfiguration", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(import, null);
                import.StartProcess();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        [Fact]
        public void LdapSearchRunWritesCsvXmlTableAndEmailDirectoryAndIsRefusedSynchronisation()
        {
            string output = Start(Config(false));

            // The licence refusal is expected on exactly two output lines in this run.
            Assert.Equal(2, output.Split('\n').Count(l => l.EndsWith("Cannot synchronise - missing or incorrect Dorneno license data.")));
            string[] csv = File.ReadAllLines(Path.Combine(Work, "users.csv"));
            Assert.Equal("DisplayName;EmailAddress", csv[0]);
            // The CSV keeps the raw values, alice.archer and the "corp." address, while the mapped
            // users have the dot and "corp." removed.
            Assert.Equal(new[] { "alice.archer;alice@corp.example.org", "bob.baker;bob@example.org", "carol;carol@example.org", "dave;dave@example.org", "erin;erin@example.org" }, csv.Skip(1).OrderBy(l => l));
            string table = File.ReadAllText(Path.Combine(Work, "usertable.xml"));
            Assert.Contains("<User login=\"bob.baker\" mail=\"bob@example.org\" />", table);
            Assert.Contains("<ObjectName>ERIN</ObjectName>", File.ReadAllText(Path.Combine(Work, "ldapobjects.xml")));
            string[] email = File.ReadAllLines(Path.Combine(Work, "docroot/email/addresses.txt"));
            Assert.Equal("DisplayName\tEmailAddress", email[0]);
            Assert.Contains("Carol Clark\tcarol@example.org", email);
            // A header line plus five addresses.
            Assert.Equal(6, email.Length);

            // No directory configured, so no importer was made: the e-mail directory is still written.
            typeof(DornenoLdapImport).GetField("importUser", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Singleline lets ".*" span lines, so all directories are replaced by an empty
            // element.
            output = Start(Regex.Replace(Config(false), "<DIRECTORIES>.*</DIRECTORIES>", "<DIRECTORIES />", RegexOptions.Singleline));
            Assert.Contains("Email directory synchronization finished", output);
            Assert.Equal(6, File.ReadAllLines(Path.Combine(Work, "docroot/email/addresses.txt")).Length);
        }

        [Fact]
        public void XslSearchRunWritesTheUsersFoundThroughTheXslFileToTheCsvAndAtLevel4TheirPropertiesToTheTraceLog()
        {
            // As Initialize registers it, from the settings (tests/App.config, TraceLevel 4).
            var trace = new DornenoTextWriterTraceListener(ConfigurationManager.AppSettings);
            // The old log file is deleted so the file read below holds only this run's lines; the
            // listener is removed in finally because Trace.Listeners is shared by the process.
            File.Delete(trace.FileName);
            Trace.Listeners.Add(trace);
            string output;
            try
            {
                output = Start(Config(true));
            }
            finally
            {
                Trace.Listeners.Remove(trace);
            }

            string log = File.ReadAllText(trace.FileName);
            // At level 4 a user's properties are traced under the Critical category.
            Assert.Contains("\tCritical\tUser Name = ALICE\r\n", log);

            Assert.Contains("Reading xsl file from " + TestConfig.Folder + "xsl/search.xsl", output);
            Assert.Contains("Xsl file not found", output);
            // The licence refusal is expected on exactly one output line here.
            Assert.Single(output.Split('\n').Where(l => l.EndsWith("Cannot synchronise - missing or incorrect Dorneno license data.")));
            string[] csv = File.ReadAllLines(Path.Combine(Work, "users.csv"));
            // A header line plus five users found through the XSL search.
            Assert.Equal(6, csv.Length);
            Assert.Contains("alice.archer;alice@corp.example.org", csv);
        }

        [Fact]
        public async Task DisabledUsersAreMailedToTheAdministrator()
        {
            // The mail is expected on loopback port 2525; the port must be free for the test to
            // start.
            var listener = new TcpListener(IPAddress.Loopback, 2525);
            listener.Start();
            try
            {
                Task<string> received = Task.Run(() => Receive(listener));
                var users = new NameValueCollection { { "alicearcher", "alice@example.org" }, { "bobbaker", "bob@example.org" } };
                LdapOutPut.MailProfileToAdmin(users, "ldapimport@example.org", "admin@example.org", "localhost");
                // Undoes quoted-printable soft line breaks and the "=3D" escape so the HTML can be
                // matched as written.
                string message = (await received).Replace("=\r\n", string.Empty).Replace("=3D", "=");

                Assert.Contains("RCPT TO:<admin@example.org>", message);
                Assert.Contains("Subject: List of Disabled User", message);
                Assert.Contains("<td align='left' style='width=50%'>bobbaker</td><td align='left' style='width=50%'>bob@example.org</td>", message);

                // An empty server or an empty recipient must send nothing, so no connection waits
                // at the listener.
                LdapOutPut.MailProfileToAdmin(users, "ldapimport@example.org", "admin@example.org", string.Empty);
                LdapOutPut.MailProfileToAdmin(users, "ldapimport@example.org", string.Empty, "localhost");
                Assert.False(listener.Pending());
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>Takes one message as a small SMTP server does; gives back the dialogue and the message.</summary>
        private static string Receive(TcpListener listener)
        {
            // Serves one client, answering each command until QUIT or until the client closes the
            // stream.
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                var received = new System.Text.StringBuilder();
                writer.WriteLine("220 localhost");
                bool data = false;
                // Every line received, commands and message body alike, is kept with CRLF in the
                // returned text.
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    received.Append(line).Append("\r\n");
                    if (data)
                    {
                        // Inside the message body, only a line holding just "." ends it; then the
                        // message is acknowledged.
                        data = line != ".";
                        if (!data)
                        {
                            writer.WriteLine("250 queued");
                        }
                    }
                    else if (line.StartsWith("DATA"))
                    {
                        data = true;
                        writer.WriteLine("354 go ahead");
                    }
                    else if (line.StartsWith("QUIT"))
                    {
                        // QUIT is answered and ends the dialogue.
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                    {
                        // Any other command is simply accepted.
                        writer.WriteLine("250 ok");
                    }
                }

                return received.ToString();
            }
        }
    }
}
