/*
 * Exercises DornenoTextWriterTraceListener and MessageManager: how the log file is named, the
 * tab-separated line format, which categories each trace level lets through, how an exception is
 * written at each detail level, rollover of an oversized file, rereading changed settings, and
 * writing to the event log. Each test works in an empty folder from Folder, so files left by
 * earlier runs cannot affect counts or contents. The event log is redirected with the
 * MONO_EVENTLOG_TYPE environment variable and DynamicLoader's static paths are set, and both are
 * put back in finally blocks because they are process-wide. Thrown supplies an exception that
 * really was thrown, so it carries a stack frame to report.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Dorneno.ErrorHandling;
using Xunit;

namespace Security.Tests
{
    public class ErrorHandlingTests
    {
        /// <summary>
        /// The date part of every log file name, taken once when the class is first used, e.g.
        /// "20240131" for 31 January 2024.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

        /// <summary>
        /// Gives an empty folder under the temp path's security-tests-trace, deleting anything left
        /// from a previous run first.
        /// </summary>
        private static string Folder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "security-tests-trace", name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The throw below must stay where it is: the level tests expect its line, the function
        /// name Thrown and this source file in the output.
        /// </summary>
        private static Exception Thrown()
        {
            try
            {
                // The inner ArgumentException is what produces the "Inner Message" part of the
                // full exception text.
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception e)
            {
                return e;
            }
        }

        [Fact]
        public void LogFileIsNamedByProcessAndDateAndALineCarriesTimeCategoryAndText()
        {
            string folder = Folder("name");
            var listener = new DornenoTextWriterTraceListener("Import", folder, "Info");
            // The file is named Dorneno-<process>-<date>.log inside the given folder.
            Assert.Equal(Path.Combine(folder, "Dorneno-Import-" + Today + ".log"), listener.FileName);

            listener.WriteLine("hello", "Info");
            // The anchors cover the whole file, so exactly one line was written: time with
            // milliseconds, tab, category, tab, text, CRLF.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}\tInfo\thello\r\n$", File.ReadAllText(listener.FileName));

            // When the folder cannot be made because its parent is missing, the log goes to a
            // Dorneno folder under the common application data folder.
            var fallback = new DornenoTextWriterTraceListener("Import", "/no/such/parent/logs", "Info");
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorneno"), Path.GetDirectoryName(fallback.FileName));
        }

        [Fact]
        public void EachLevelLetsThroughTheCategoriesItNames()
        {
            // For each level, the categories expected to reach the file, in writing order; level 5
            // lets none of the four through.
            var passed = new Dictionary<string, string>
            {
                { "1", "Info" },
                { "2", "Info Warning" },
                { "3", "Info Warning Error" },
                { "4", "Info Warning Error Critical" },
                { "5", string.Empty },
            };
            foreach (KeyValuePair<string, string> level in passed)
            {
                string folder = Folder("level" + level.Key);
                // The settings form reads the process name, log folder and level from these three
                // keys.
                var listener = new DornenoTextWriterTraceListener(new NameValueCollection { { "TraceProcessName", "Levels" }, { "TraceLogPath", folder }, { "TraceLevel", level.Key } });
                foreach (string category in new[] { "Info", "Warning", "Error", "Critical" })
                {
                    listener.WriteLine("text", category);
                }

                // A line with no category is written at every level, including 5, with an empty
                // category field.
                listener.WriteLine("no category");
                string[] lines = File.ReadAllLines(listener.FileName);
                // The second tab-separated field is the category; empty ones are skipped, so at
                // level 2 the result is "Info Warning".
                Assert.Equal(level.Value, string.Join(" ", lines.Select(l => l.Split('\t')[1]).Where(c => c.Length > 0)));
                Assert.EndsWith("\t\tno category", lines.Last());
            }
        }

        [Fact]
        public void ExceptionIsWrittenWithMessageSourceStackAndInnerException()
        {
            var listener = new DornenoTextWriterTraceListener("Exception", Folder("exception"), "Error");
            listener.WriteLine(Thrown(), "Error");

            string log = File.ReadAllText(listener.FileName);
            Assert.Contains("\tError\tMessage : outer", log);
            Assert.Contains("Source : Security.Tests, ", log);
            // The stack trace part uses plain "\n" line ends, unlike the CRLF that ends each log
            // entry.
            Assert.Contains("More Information :\n  at Security.Tests.ErrorHandlingTests.Thrown ()", log);
            Assert.Contains("Inner Message :Message : inner", log);
        }

        [Fact]
        public void ExceptionLevelsAddFileFunctionAndLine()
        {
            var logs = new List<string>();
            // Uses the integer-level overload for levels 0 to 5; where nothing was written no file
            // exists, recorded as null.
            for (int level = 0; level <= 5; level++)
            {
                var listener = new DornenoTextWriterTraceListener("Levels", Folder("exceptionlevel" + level), "Info");
                listener.WriteLine(Thrown(), level);
                logs.Add(File.Exists(listener.FileName) ? File.ReadAllText(listener.FileName) : null);
            }

            // TestConfig.Source gives the path under which this source file is expected to appear
            // in the output.
            string file = "File :" + TestConfig.Source("tests/ErrorHandlingTests.cs");
            Assert.Null(logs[0]);
            // Each level adds detail: 1 gives the message and file, 2 adds the function, 3 adds
            // the line, 4 adds the full exception text with its inner exception; 0 and 5 write
            // nothing.
            Assert.EndsWith("Error occured :\nError Message :outer\n" + file + "\r\n", logs[1]);
            Assert.EndsWith("Error Message :outer\nFunction :System.Exception Thrown()\n" + file + "\r\n", logs[2]);
            Assert.EndsWith("Error Message :outer\nLine No :31\nFunction :System.Exception Thrown()\n" + file + "\r\n", logs[3]);
            Assert.Contains("Error Message :outer\nMessage : outer\n", logs[4]);
            Assert.Contains("Inner Message :Message : inner", logs[4]);
            Assert.EndsWith("\nLine No :31\nFunction :System.Exception Thrown()\n" + file + "\r\n", logs[4]);
            Assert.Null(logs[5]);

            // An exception that was never thrown has no stack frame to name.
            var unthrown = new DornenoTextWriterTraceListener("Levels", Folder("exceptionunthrown"), "Info");
            unthrown.WriteLine(new Exception("never thrown"), 3);
            Assert.EndsWith("Error Message :never thrown\nLine No :\nFunction :\nFile :\r\n", File.ReadAllText(unthrown.FileName));
        }

        [Fact]
        public void ALogFileThatCannotBeOpenedIsReportedAndNotMasked()
        {
            string folder = Folder("blocked");
            // A folder with the log file's name stops the file being opened, and the WriteLine
            // must then return without throwing.
            Directory.CreateDirectory(Path.Combine(folder, "Dorneno-Blocked-" + Today + ".log"));
            var listener = new DornenoTextWriterTraceListener("Blocked", folder, "Info");
            listener.WriteLine("lost", "Info");

            // The event log cannot be written either: the constructor's own error comes out.
            string notAFolder = Path.Combine(folder, "events");
            // A plain file where the event log folder should be makes writing the event fail as
            // well.
            File.WriteAllText(notAFolder, string.Empty);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + notAFolder);
            try
            {
                // With both the log file and the event log unusable, the constructor's
                // UnauthorizedAccessException must reach the caller.
                Assert.Throws<UnauthorizedAccessException>(() => new DornenoTextWriterTraceListener("Blocked", folder, "Info"));
            }
            finally
            {
                // Cleared in finally so later tests do not write events to this path.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void SettingsGiveProcessPathLevelAndSizeAndALargerFileIsMovedAside()
        {
            string folder = Folder("size");
            // TraceLogSize is read as a count of megabytes; here 2.
            var settings = new NameValueCollection { { "TraceProcessName", "Sized" }, { "TraceLogPath", folder }, { "TraceLevel", "2" }, { "TraceLogSize", "2" } };
            var listener = new DornenoTextWriterTraceListener(settings);
            Assert.Equal(Path.Combine(folder, "Dorneno-Sized-" + Today + ".log"), listener.FileName);
            Assert.Equal(2, listener.LogSize);

            // Fills the file with exactly 2 × 1048576 = 2097152 bytes, the limit itself.
            File.WriteAllText(listener.FileName, new string('x', 2 * 1048576));
            // At exactly the limit the file is kept, so the Warning line goes into it and it is
            // the only file.
            listener.WriteLine("kept", "Warning");
            Assert.Single(Directory.GetFiles(folder));

            // Now over the limit, the old file is renamed with a prefix ending in "_" plus the
            // original name and this line starts a fresh file.
            listener.WriteLine("new file", "Info");
            string moved = Directory.GetFiles(folder).Single(f => f != listener.FileName);
            Assert.EndsWith("_Dorneno-Sized-" + Today + ".log", moved);
            Assert.EndsWith("\tWarning\tkept\r\n", File.ReadAllText(moved));
            Assert.EndsWith("\tInfo\tnew file\r\n", File.ReadAllText(listener.FileName));
            Assert.Single(File.ReadAllLines(listener.FileName));
        }

        [Fact]
        public void ChangedSettingsFileIsReadAgainAndTheLogGoesOnWritingByItsLevel()
        {
            string folder = Folder("watched");
            string settingsFile = Path.Combine(folder, "settings.config");
            File.WriteAllText(settingsFile, "<configuration />");
            // DynamicLoader's static folder and pattern decide which settings files are watched;
            // they are reset in finally so other tests do not watch this folder.
            DynamicLoader.ConfigFilePath = folder;
            DynamicLoader.Extension = "*.config";
            try
            {
                var listener = new DornenoTextWriterTraceListener(new NameValueCollection { { "TraceProcessName", "Watched" }, { "TraceLogPath", folder }, { "TraceLevel", "2" } });
                string before = listener.FileName;
                File.AppendAllText(settingsFile, "\n");
                // Appending changes the watched file; polls every 100 ms, up to 100 times (10
                // seconds), until the file name changes.
                for (int wait = 0; wait < 100 && listener.FileName == before; wait++)
                {
                    System.Threading.Thread.Sleep(100);
                }

                // The program's settings (tests/App.config, TraceLevel 4) are read again.
                Assert.EndsWith("Dorneno-Security.Tests-" + Today + ".log", listener.FileName);
                listener.WriteLine("after the change", "Info");
                Assert.EndsWith("\tInfo\tafter the change\r\n", File.ReadAllText(listener.FileName));
            }
            finally
            {
                DynamicLoader.ConfigFilePath = string.Empty;
                DynamicLoader.Extension = string.Empty;
            }
        }

        [Fact]
        public void SilentMessageManagerShowsNothingAndWritesItsEvents()
        {
            string folder = Folder("events");
            // "local:" plus a folder stores event log entries as files under that folder, one
            // subfolder per log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                // Made with true as its last argument, the manager is expected to show nothing and
                // only write events.
                var manager = new MessageManager("Application", "Security Tests", true);
                manager.ShowWarningMessage("careful", true);
                manager.ShowShortExeptionMessage(Thrown(), false, true);
                // Passing false here is expected to write no event, leaving three entries.
                manager.ShowInformationMessage("not logged", false);
                manager.ShowExeptionMessage(new Exception("shown in full"), true);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }

            // Entries are read in file-name order, which the assertions take as writing order.
            string[] events = Directory.GetFiles(Path.Combine(folder, "Application")).OrderBy(f => f).Select(File.ReadAllText).ToArray();
            Assert.Equal(3, events.Length);
            // EntryType 2 is a warning and 1 an error, the numeric values of EventLogEntryType.
            Assert.Contains("EntryType: 2\nSource: Security Tests", events[0]);
            Assert.EndsWith("careful", events[0].TrimEnd());
            Assert.Contains("EntryType: 1\n", events[1]);
            // The short form points to the event log viewer and names the exception's source.
            Assert.Contains("Message : outer\n\nthe event log viewer.\n\nSource : Security.Tests\n", events[1]);
            Assert.Contains("Message : shown in full\n", events[2]);
        }
    }
}
