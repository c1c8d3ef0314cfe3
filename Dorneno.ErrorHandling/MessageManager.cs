/*
 * Shows messages and exceptions to the user in message boxes and records them as entries in a
 * Windows event log under a fixed log name and source. The public Show methods route through
 * showMessage, which puts the header above the text, shows the box unless silent and optionally
 * logs the plain text; the exception variants first assemble their text in showExeptionInformation
 * and can log a fuller version separately. The Write methods skip the box and go straight to
 * writeEvent. A failure to write the event log surfaces once as a box when not silent, or as an
 * exception when silent.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using Dorneno.ErrorHandling.Properties;

namespace Dorneno.ErrorHandling
{
    public class MessageManager
    {

        #region private members
        private string eventlogname = string.Empty;
        private string eventSource = string.Empty;
        private string messageHeader = string.Empty;
        /// <summary>
        /// Set on the first event-log failure; afterwards a non-silent manager shows no further
        /// failure boxes.
        /// </summary>
        private bool eventLogError = false;
        /// <summary>
        /// When true, no message boxes appear and event-log failures are thrown to the caller.
        /// </summary>
        private bool silent = false;
        #endregion

        #region public members
        /// <summary>
        /// Shown above the text in message boxes, followed by a blank line, but never written to
        /// the event log; defaults to the event source.
        /// </summary>
        public string MessageHeader
        {
            get { return messageHeader; }
            set { messageHeader = value; }
        }
        public bool Silent
        {
            get { return silent; }
            set { silent = value; }
        }

        #endregion

        #region contructors
        /// <summary>
        /// Defaults to the Application log with the source Dorneno Application.
        /// </summary>
        public MessageManager()
        {
            eventlogname = "Application";
            eventSource = "Dorneno Application";
            messageHeader = eventSource;
        }
        public MessageManager(string eventlogname, string eventsource)
        {
            this.eventlogname = eventlogname;
            this.eventSource = eventsource;
            messageHeader = eventSource;
        }
        public MessageManager(string eventlogname, string eventsource, bool silent )
        {
            this.eventlogname = eventlogname;
            this.eventSource = eventsource;
            this.silent = silent;
            messageHeader = eventSource;
        }
        #endregion
        #region public
        public void ShowErrorMessage(string messageText, bool writeToLog)
        {
            showMessage(messageText, MessageBoxIcon.Error, writeToLog, EventLogEntryType.Error);
        }
        /// <summary>
        /// Shows full details, source and stack trace, in the box; writeToLog logs that same text.
        /// </summary>
        public void ShowExeptionMessage(Exception exeption, bool writeToLog)
        {
            showExeptionInformation(exeption, writeToLog, true, false);
        }
        public void ShowExeptionMessage(Exception exeption, bool writeToLog, bool full, bool writeFullToLog)
        {
            showExeptionInformation(exeption, writeToLog, full, writeFullToLog);
        }
        /// <summary>
        /// Shows only the message in the box, without source or stack trace.
        /// </summary>
        public void ShowShortExeptionMessage(Exception exeption, bool writeToLog)
        {
            showExeptionInformation(exeption, writeToLog, false, false);
        }
        public void ShowShortExeptionMessage(Exception exeption, bool writeToLog, bool writeFullToLog)
        {
            showExeptionInformation(exeption, writeToLog, false, writeFullToLog);
        }
        public void ShowInformationMessage(string messageText, bool writeToLog)
        {
            showMessage(messageText, MessageBoxIcon.Information, writeToLog, EventLogEntryType.Information);
        }
        public void ShowWarningMessage(string messageText, bool writeToLog)
        {
            showMessage(messageText, MessageBoxIcon.Warning, writeToLog, EventLogEntryType.Warning);
        }
        public void WriteErrorEvent(string messageText)
        {
            writeEvent(messageText, EventLogEntryType.Error);
        }
        public void WriteInformationEvent(string messageText)
        {
            writeEvent(messageText, EventLogEntryType.Information);
        }
        public void WriteWarningEvent(string messageText)
        {
            writeEvent(messageText,EventLogEntryType.Warning);
        }
        /// <summary>
        /// Logs message, source and stack trace as an error entry without showing anything.
        /// </summary>
        public void WriteExceptionEvent(Exception exception)
        {
            StringBuilder exeptionInfo = new StringBuilder(Resources.DefaultMessageLabel);
            exeptionInfo.Append(" ");
            exeptionInfo.AppendLine(exception.Message);
            addFullExeptionInfo(exeptionInfo,exception);
            WriteErrorEvent(exeptionInfo.ToString());
        }
        #endregion
        #region private methods
        /// <summary>
        /// The event log receives only messageText, without the header.
        /// </summary>
        private void showMessage(string messageText, MessageBoxIcon icon, bool writeToLog, EventLogEntryType eventType)
        {
            StringBuilder boxMessage = new StringBuilder();
            if (messageHeader != string.Empty)
            {
                boxMessage.AppendLine(messageHeader);
                boxMessage.AppendLine();
            }
            boxMessage.AppendLine(messageText);
            if (!silent)
            {
                MessageBox.Show(boxMessage.ToString(), eventSource, MessageBoxButtons.OK, icon);
            }
            if (writeToLog)
            {
                writeEvent(messageText, eventType);
            }
        }
        /// <summary>
        /// full adds source and stack trace to the box text. With writeFullToLog the box's own log
        /// write is suppressed and the complete text is logged afterwards; a short box first gains
        /// a line pointing to the event log, so that line also ends up in the logged text.
        /// </summary>
        private void showExeptionInformation(Exception exception, bool writeToLog, bool full, bool writeFullToLog)
        {
            StringBuilder exeptionInfo = new StringBuilder (Resources.DefaultMessageLabel);
            exeptionInfo.Append(" ");
            exeptionInfo.AppendLine(exception.Message);
            if (!full)
            {
                if (writeFullToLog)
                {
                    exeptionInfo.AppendLine();
                    exeptionInfo.AppendLine(string.Format(Resources.DefaultMoreInfoInLogLabel, eventlogname));
                }
            }
            if (full)
            {
                //add full info
                addFullExeptionInfo(exeptionInfo, exception);
            }
            // showMessage shows no box when silent; the full text, when asked for, is logged below
            showMessage(exeptionInfo.ToString(), MessageBoxIcon.Error, writeToLog && !writeFullToLog, EventLogEntryType.Error);
            if (writeFullToLog)
            {
                if (!full)
                {
                    addFullExeptionInfo(exeptionInfo, exception);
                }
                WriteErrorEvent(exeptionInfo.ToString());
            }
        }
        /// <summary>
        /// Appends a blank line, the source, another blank line, the more-info label and the stack
        /// trace; inner exceptions are not included.
        /// </summary>
        private void addFullExeptionInfo(StringBuilder exepetionInfo, Exception exeption)
        {
            exepetionInfo.AppendLine();
            exepetionInfo.Append(Resources.DefaultSourceLabel);
            exepetionInfo.Append(" ");
            exepetionInfo.AppendLine(exeption.Source);
            exepetionInfo.AppendLine();
            exepetionInfo.AppendLine(Resources.DefaultMoreInfoLabel);
            exepetionInfo.AppendLine(exeption.StackTrace);
        }
        #endregion
        #region wrappers

        /// <summary>
        /// Opens the named log for each entry and writes under eventSource. SystemException and its
        /// subclasses are rethrown to the caller, so only other exceptions reach the second
        /// handler.
        /// </summary>
        private void writeEvent(string eventText, EventLogEntryType eventType)
        {
            try
            {
                using (EventLog log = new EventLog(eventlogname))
                {
                    log.Source = eventSource;
                    log.WriteEntry(eventText, eventType);
                }
            }
            catch(SystemException systemErr)
            {
                throw systemErr;
            }
            catch (Exception ex)
            {
                // When not silent, the failure box appears for the first failure only, after which
                // the flag suppresses it; when silent, the failure is wrapped with the log name
                // and rethrown.
                if (!silent)
                {
                    if (!eventLogError)
                    {
                        MessageBox.Show (string.Format(Resources.EventErrorMessage,Environment.NewLine,eventlogname,ex.Message),
                            eventSource, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        eventLogError = true;
                    }
                }
                else
                {
                    eventLogError = true;
                    throw new Exception(string.Format(Resources.EventErrorMessage, Environment.NewLine, eventlogname, ex.Message), ex);
                    
                }
            }
        }
        #endregion
    }
}
