using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Security.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRefusesTheLicenceAndWritesTheTraceLog()
        {
            // The build output sits four levels above the test binaries; the app's own exe.config
            // gives the trace folder and process name the app writes to.
            string folder = TestConfig.Source("Dorneno.Ldap.ImportUser/bin/Debug/net48");
            var config = new XmlDocument();
            config.Load(Path.Combine(folder, "CydeNix.exe.config"));
            string logPath = config.SelectSingleNode("//add[@key='TraceLogPath']/@value").Value;
            string log = Path.Combine(logPath, "Dorneno-" + config.SelectSingleNode("//add[@key='TraceProcessName']/@value").Value + "-" + DateTime.Today.ToString("yyyyMMdd") + ".log");
            // Removing today's log first means the final assertion only sees lines from this run.
            File.Delete(log);

            var start = new ProcessStartInfo("mono", "--debug CydeNix.exe -env=Default")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full stdout pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // A refused licence still ends with exit code zero.
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Initializing Search", output);
                Assert.Contains("Invalid license for Dorneno LDAP Import, please contact to support department of Dorneno...", output);
            }

            Assert.Contains("Error\tInvalid license for Dorneno LDAP Import", File.ReadAllText(log));
        }
    }
}
