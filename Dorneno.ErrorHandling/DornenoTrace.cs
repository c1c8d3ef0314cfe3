/*
 * A TraceListener that appends each accepted trace message, stamped with time and category, to a
 * per-process daily log file, opening and closing the file for every write. Constructors set the
 * process name, folder and level; init then builds the file path through createFileName and
 * validateLogName, which fill in defaults and create the folder, and reports start-up to the
 * Windows event log through a silent MessageManager. Every Write and WriteLine overload funnels
 * into logText, which filters by category with CheckLevel, optionally moves an oversized file
 * aside, formats the text and writes it. When DynamicLoader's static path and filter are set
 * before construction, a file watcher re-reads appSettings on change and replaces process name,
 * folder, level and file name.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Configuration;
using System.Collections.Specialized;
using Dorneno.ErrorHandling.Properties;

namespace Dorneno.ErrorHandling
{
    public class DornenoTextWriterTraceListener : TextWriterTraceListener
    {

        /// <summary>
        /// Full path of the current log file, rebuilt by createFileName on start-up, after a size
        /// split and after a configuration change.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
        }
        /// <summary>
        /// Size limit in megabytes for one log file; splitting is checked only when it is above 1,
        /// so the default of 1 never splits.
        /// </summary>
        public int LogSize
        {
            get { return logSize;}
            set { logSize = value; }
        }

        #region private members
        private string fileName = string.Empty;
        private string processName = string.Empty;
        private string logPath = string.Empty;
        private DateTime currentDate;
        /// <summary>
        /// Silent, so failures are reported by exception rather than by message box; it receives
        /// start-up notices, write failures and folder errors.
        /// </summary>
        private MessageManager messageManager = new MessageManager("Application", "Dorneno Trace Listener", true);
        /// <summary>
        /// Threshold compared by CheckLevel; holds one of the LogLevels strings, or empty when a
        /// numeric level outside 1 to 4 was configured.
        /// </summary>
        private string logLevel = "Info";
        private int logSize =1;//Mb
        #endregion

        #region contructor
        public DornenoTextWriterTraceListener()
        {
            init();
        }
        public DornenoTextWriterTraceListener(string processName)
        {
            this.processName = processName;
            init();
        }
        public DornenoTextWriterTraceListener(string processName, string path)
        {
            this.processName = processName;
            logPath = path;
            init();
        }
        /// <summary>
        /// Nulls become empty, or Info for the level; the parameter processName is reassigned here,
        /// not the field, and InitializeSettings then copies all three values into the fields.
        /// </summary>
        public DornenoTextWriterTraceListener(string processName, string path, string level )
        {
            processName = processName == null ? string.Empty : processName;
            path = path == null ? string.Empty : path;
            level = level == null ? "Info" : level;

            InitializeSettings(processName, path, level);
            init();
        }
        /// <summary>
        /// Reads the TraceProcessName, TraceLogPath, TraceLevel and TraceLogSize keys, using
        /// defaults for missing keys; TraceLevel and TraceLogSize must be integer strings or
        /// Convert.ToInt32 throws before init runs. Example: TraceLevel 3 becomes Error.
        /// </summary>
        public DornenoTextWriterTraceListener(NameValueCollection traceSettings)
        {
            processName = traceSettings["TraceProcessName"] == null ? "DornenoProcess" : traceSettings["TraceProcessName"];
            logPath = traceSettings["TraceLogPath"] == null ? "" : traceSettings["TraceLogPath"];
            logLevel = traceSettings["TraceLevel"] == null ? "Info" : GetLogLevelString(Convert.ToInt32(traceSettings["TraceLevel"] ));
            logSize = traceSettings["TraceLogSize"] == null ? 1 : Convert.ToInt32(traceSettings["TraceLogSize"]);
            init();
        }

        /// <summary>
        /// Maps the numeric configuration level to its name; any value other than 1 to 4 yields an
        /// empty string, which CheckLevel then matches against no non-empty category.
        /// </summary>
        string GetLogLevelString(int level)
        {
            switch (level)
            {
                case 1:
                    return "Info";
                case 2:
                    return "Warning";
                case 3:
                    return "Error";
                case 4:
                    return "Critical";
                default:
                    return string.Empty;
            }
        }
        void InitializeSettings(string processName, string path, string level)
        {
            this.processName = processName;
            logPath = path;
            logLevel = level;
        }
        #endregion

        #region implementation
        public override void Write(object o)
        {
            Write(o, string.Empty);
        }

        /// <summary>
        /// Exceptions are expanded by formatException and other objects use ToString; the string
        /// result goes to the Write(string, string) overload.
        /// </summary>
        public override void Write(object o, string category)
        {
            string messageText = string.Empty;
            if (o is Exception)
            {
                Exception exception = (Exception)o;
                messageText = formatException(exception);
            }
            else
            {
                messageText = o.ToString();
            }
            Write(messageText, category);
        }

        public override void Write(string message)
        {
            Write(message, string.Empty);
        }

        public override void Write(string message, string category)
        {
            logText(message, category);
        }

        /// <summary>
        /// The WriteLine overloads behave exactly like Write; the line break comes from formatText,
        /// which ends every entry with CRLF.
        /// </summary>
        public override void WriteLine(object o)
        {
            Write(o);
        }

        public override void WriteLine(object o, string category)
        {
            Write(o, category);
        }

        public override void WriteLine(string message)
        {
            Write(message);
        }

        public override void WriteLine(string message, string category)
        {
            Write(message, category);
        }
        /// <summary>
        /// Logs an exception at a detail level: 1 adds the file, 2 the function before it, 3 the
        /// line number before that, 4 the full formatException text ahead of the level 3 detail.
        /// Level 0, other numbers and non-exception objects write nothing. The text is written
        /// without a category, so CheckLevel always accepts it.
        /// </summary>
        public void WriteLine(object o, int level)
        {
            if (o is Exception)
            {
                Exception exception = (Exception)o;
                // Passing true captures file and line information; frame 0 is the innermost frame,
                // where the exception was thrown.
                StackTrace sourceErr= new StackTrace(exception,true);
                switch (level)
                {
                    case 0:/*all information - where exception occurs*/
                        break;
                    case 1:/*file information*/
                        Write("Error occured :" + System.Environment.NewLine + "Error Message :" + exception.Message + GetLevel1Error(sourceErr));
                        break;
                    case 2:/*function and file information*/
                        Write("Error occured :" + System.Environment.NewLine + "Error Message :" + exception.Message + GetLevel2Error(sourceErr));
                        break;
                    case 3:/*function and file information*/
                        Write("Error occured :" + System.Environment.NewLine + "Error Message :" + exception.Message + GetLevel3Error(sourceErr));
                        break;
                    case 4:/*function and file information*/
                        Write("Error occured :" + System.Environment.NewLine + "Error Message :" + exception.Message + GetLevel4Error(exception));
                        break;
                    default:/*Do Nothing*/
                        break;
                }
            }
        }

        /*Function and file level error*/
        private string GetLevel4Error(Exception exception)
        {
            // Builds a fresh stack trace from the same exception for the location part, which is
            // placed after the full exception text.
            string errorLog = GetLevel3Error(new StackTrace(exception, true));
            String innerExpText = formatException(exception);
            innerExpText = System.Environment.NewLine + innerExpText + errorLog;
            return innerExpText;
        }
        /*Function and file level error*/
        private string GetLevel3Error(StackTrace stackTrace)
        {
            string errorLog = GetLevel2Error(stackTrace);
            // GetFileLineNumber gives 0 when no debug symbols are available; a missing frame
            // leaves the number empty.
            string lineNum = stackTrace.GetFrame(0)?.GetFileLineNumber().ToString();
            // Each level prepends its own line, so the order is line, function, file, e.g. Line No
            // :42, then Function :Void Run(), then File :Worker.cs, each on a new line.
            lineNum = System.Environment.NewLine + "Line No :" + lineNum + errorLog;
            return lineNum;
        }
        /*Function and file level error*/
        private string GetLevel2Error(StackTrace stackTrace)
        {
            string errorLog = GetLevel1Error(stackTrace);
            string method = stackTrace.GetFrame(0)?.GetMethod().ToString();
            method = System.Environment.NewLine + "Function :" + method + errorLog;
            return method;
        }
        /*file level error*/
        private string GetLevel1Error(StackTrace stackTrace)
        {
            // GetFileName returns null without debug symbols; the entry then reads just File :
            // with nothing after it.
            string fileName = stackTrace.GetFrame(0)?.GetFileName();
            // Paths containing a backslash are cut to the bare file name through FileInfo.Name.
            if (fileName != null && fileName.Contains("\\"))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                fileName = System.Environment.NewLine + "File :" + fileInfo.Name;
            }
            else
            {
                fileName = System.Environment.NewLine + "File :" + fileName;
            }
            return fileName;
        }


        #region DynamicLoader
        /// <summary>
        /// Watches only when both DynamicLoader statics were set before construction; Extension is
        /// passed as the watcher's file-name filter and only last-write changes raise events.
        /// </summary>
        private void AddDirectoryEvent()
        {
            string path = DynamicLoader.ConfigFilePath;
            string extension = DynamicLoader.Extension;
            if (path.Length > 0 && extension.Length > 0)
            {
                FileSystemWatcher watch = new FileSystemWatcher(path, extension);
                watch.Path = path;
                watch.NotifyFilter = NotifyFilters.LastWrite;
                watch.Changed += new FileSystemEventHandler(watch_Changed);
                watch.EnableRaisingEvents = true;
            }
        }
        /// <summary>
        /// Reloads appSettings from disk, reapplies process name, folder and level, then rebuilds
        /// the file name; LogSize is not re-read. If a step throws, fields assigned before it keep
        /// their new values.
        /// </summary>
        private void watch_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            try
            {
                ConfigurationManager.RefreshSection("appSettings");
                 NameValueCollection traceSettings = ConfigurationManager.AppSettings;
                processName = traceSettings["TraceProcessName"] == null ? "DornenoProcess" : traceSettings["TraceProcessName"];
                logPath = traceSettings["TraceLogPath"] == null ? "" : traceSettings["TraceLogPath"];
                logLevel = traceSettings["TraceLevel"] == null ? "Info" : GetLogLevelString(Convert.ToInt32(traceSettings["TraceLevel"]));
                // createFileName also runs validateLogName, so empty values fall back to defaults
                // and an absent folder is created.
                fileName = createFileName();
            }
            catch
            {

                //just keep old settings..
            }

        }
        #endregion


        #region private methods
        /// <summary>
        /// Runs once per constructor, and the condition holds on that call because fileName starts
        /// empty. It builds the file name, stamps today's date, announces the trace in the event
        /// log and hooks up the configuration watcher.
        /// </summary>
        private void init()
        {
            if (fileName.Length == 0 || currentDate != System.DateTime.Today)
            {
                fileName = createFileName();
                currentDate = System.DateTime.Today;
                try
                {
                    messageManager.WriteInformationEvent(string.Format(Resources.StartTraceMessage, processName, logPath));
                    AddDirectoryEvent();
                }
                catch (SystemException SystemError )
                {
                    // When the event-log write or watcher setup throws a SystemException, the
                    // error goes to the log file instead, with a writer opened and closed just for
                    // it, as logText does per message.
                    try
                    {
                        Writer = new StreamWriter(fileName, true);
                        base.Write(formatText(SystemError.Message + "Empty event viewer."));
                        this.Flush();
                    }
                    finally
                    {
                        Writer?.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Moves the current file aside when it exceeds logSize megabytes, e.g. logSize 5 means
        /// above 5,242,880 bytes. The copy gets the time of day as a prefix, such as 14_03_27_
        /// before the old name, and the original is deleted so the next write starts a file under
        /// the name createFileName gives.
        /// </summary>
        private void CheckLogSizeAndSplit()
        {
            if (File.Exists(fileName))
            {
                FileInfo  info = new FileInfo(fileName);
                if (info.Length > 1048576 * logSize)
                {
                    // This local name shadows the fileName field, which is reassigned separately
                    // below.
                    string fileName = GetSubFileName(info) + "_" + info.Name;
                    File.Copy(info.FullName,Path.Combine(info.DirectoryName,fileName));
                    File.Delete(info.FullName);

                    this.fileName = createFileName();
                    currentDate = System.DateTime.Today;
                }
            }
        }

        private string GetSubFileName(FileInfo fileInfo)
        {
            // Colons are replaced because Windows file names cannot contain them.
            string time = DateTime.Now.ToString("HH:mm:ss");
            time = time.Replace(":", "_");
            return time;
        }
        /// <summary>
        /// Filter, optional size split, timestamp and indentation, then an append through a
        /// StreamWriter created for this one message and closed in finally. Write failures go to
        /// the event log; because that MessageManager is silent, a failing event-log write throws
        /// out of this method.
        /// </summary>
        private void logText(string message, string category)
        {
            if (CheckLevel(category))
            {
                // Splitting is skipped for the default size of 1 MB.
                if (logSize > 1)
                {
                    CheckLogSizeAndSplit();
                }
                message = addTimeAndCategory(message, category);
                try
                {

                    // Assigning Writer directs base.Write and Flush to this file; append mode
                    // keeps earlier entries.
                    Writer = new StreamWriter(fileName, true);
                    base.Write(formatText(message));
                    this.Flush();
                }
                catch (Exception e)
                {
                    messageManager.WriteExceptionEvent(e);
                }
                finally
                {
                    Writer?.Close();
                }
            }

        }

        /// <summary>
        /// An empty category always passes. Otherwise a wider threshold admits more categories:
        /// Info admits only Info, Warning admits Info and Warning, Error adds Error, and Critical
        /// admits all four. Comparison is case-sensitive, and unknown categories or an empty
        /// logLevel are rejected.
        /// </summary>
        private bool CheckLevel(string category)
        {
            if (category.Length == 0)
            {
                return true;
            }
            switch (logLevel)
            {
                case "Info" :
                    if (string.Compare(category,"Info")==0)
                    {
                      return true;  
                    }
                    break;
                case "Warning" :
                    if ((string.Compare(category,"Info")==0) || (string.Compare(category,"Warning")==0))
                    {
                        return true; 
                    }
                    break;
                case "Error" :
                    if ((string.Compare(category,"Error")==0) ||(string.Compare(category,"Info")==0)
                        || (string.Compare(category,"Warning")==0))
                    {
                        return true; 
                    }
                    break;
                case "Critical":
                    if ((string.Compare(category,"Error")==0) ||(string.Compare(category,"Info")==0)
                        || (string.Compare(category,"Warning")==0) || (string.Compare(category,"Critical")==0))
                    {
                        return true; 
                    }
                    break;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Indents continuation lines by two tabs and ends the entry with CRLF, e.g. a CRLF b
        /// becomes a CRLF tab tab b CRLF; bare LF breaks are left unchanged.
        /// </summary>
        private string formatText(string text)
        {
            return text.Replace("\r\n", "\r\n\t\t")+"\r\n";
        }
        /// <summary>
        /// Captures the current call stack without file information, skipping the five innermost
        /// frames counted from this method.
        /// </summary>
        private string addSourceDetail()
        {
            StackTrace stackTrace = new StackTrace(5);
            return stackTrace.ToString();
        }
        /// <summary>
        /// Writes the message, the source with the current call stack, the exception's own stack
        /// trace, then each inner exception formatted recursively after the inner-message label, so
        /// the chain appears outermost first.
        /// </summary>
        private string formatException(Exception exception)
        {
            StringBuilder exceptionBuilder = new StringBuilder();
            exceptionBuilder.Append(Resources.DefaultMessageLabel);
            exceptionBuilder.Append(" ");
            exceptionBuilder.AppendLine(exception.Message);
            exceptionBuilder.AppendLine();
            exceptionBuilder.Append(Resources.DefaultSourceLabel);
            exceptionBuilder.Append(" ");
            exceptionBuilder.Append(exception.Source);
            exceptionBuilder.Append(", ");
            exceptionBuilder.Append(addSourceDetail());
            exceptionBuilder.AppendLine();
            exceptionBuilder.AppendLine(Resources.DefaultMoreInfoLabel);
            exceptionBuilder.AppendLine(exception.StackTrace);
            if (exception.InnerException != null)
            {
                exceptionBuilder.Append(Resources.DefaultInnerMessageLabel);
                exceptionBuilder.Append(formatException(exception.InnerException));
            }
            return exceptionBuilder.ToString();
        }
        private string addTimeAndCategory(string text, string category)
        {
            // The entry prefix is the time of day to milliseconds, a tab, the category (possibly
            // empty) and a tab, e.g. 09:15:02.347, tab, Error, tab, Disk full.
            StringBuilder returnString = new StringBuilder(System.DateTime.Now.ToString("HH:mm:ss.fff"));
            returnString.Append("\t");
            returnString.Append(category);
            returnString.Append("\t");
            returnString.Append(text);
            return returnString.ToString();
        }
        /// <summary>
        /// Produces logPath combined with Dorneno-, the process name, a dash, today's date as
        /// yyyyMMdd and .log, e.g. a file named Dorneno-Proc-yyyyMMdd.log with the date filled in,
        /// inside C:\Logs.
        /// </summary>
        private string createFileName()
        {
            // Called first because it writes the defaulted values into processName and logPath,
            // which the name below reads.
            validateLogName(processName, logPath);
            StringBuilder sb = new StringBuilder("Dorneno-");
            sb.Append(processName);
            sb.Append("-");
            sb.Append(System.DateTime.Today.ToString("yyyyMMdd"));
            sb.Append(".log");
            return Path.Combine(logPath, sb.ToString());
        }
        /// <summary>
        /// Defaults: an empty process name becomes DornenoProcess; an empty path, or one whose
        /// parent folder does not exist, becomes the Dorneno folder under the common application
        /// data folder. A folder that cannot be created is only reported to the event log, so later
        /// writes there raise exceptions that logText reports.
        /// </summary>
        private void validateLogName(string processName, string path)
        {
            //set defaults
            if (processName == string.Empty)
            {
                processName = "DornenoProcess";
            }
            this.processName = processName;

            if (path == string.Empty)
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorneno");
            }
            if (!Directory.GetParent(path).Exists)
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorneno");
            }

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    messageManager.WriteErrorEvent(string.Format(Resources.CreateDirectoryError, path, ex.Message));
                }
            }
            logPath = path;
        }
        #endregion
        #endregion
    }
}
