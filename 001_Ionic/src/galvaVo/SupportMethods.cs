/*
 * Gathers diagnostics into one zip. CreateLogArchive first writes recent event-log warnings and
 * errors from GetEventLogMessages to miriDor.event.log, then optionally runs tools\AS.exe to
 * produce miriDor.addinReport.xml, and last zips the log and data folders together with those
 * files, miriDor.vsto.log and the fusion folder where present, all under the velveto folder. The
 * report steps only leave files for the zip step to find, so they must run before it.
 * GetEventLogMessages keeps 15 days of Application-log warnings and errors from a fixed list of
 * sources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Ionic.Zip;

namespace galvaVo
{
    public class SupportMethods
    {

        /// <summary>
        /// Writes a zip at archiveName from files under %appdata%\velveto. The event-log and
        /// add-in report steps swallow their errors, so the archive is still saved without them.
        /// </summary>
        public void CreateLogArchive(String archiveName, Boolean collectAddin = true)
        {

            // Every file written or archived below lives under this folder, so the report steps
            // and the zip step must all use it.
            String basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\velveto";

            try
            {
                //First create the event logs file
                List<String> messages = GetEventLogMessages();
                // With no matching messages no file is written, so a miriDor.event.log left by an
                // earlier run stays and is still zipped below.
                if (messages.Count > 0)
                {
                    // File.CreateText replaces any existing file; each message is followed by a
                    // dashed separator line.
                    StreamWriter baseReportWriter = File.CreateText(basePath + @"\miriDor.event.log");
                    foreach (String message in messages)
                    {
                        baseReportWriter.WriteLine(message);
                        baseReportWriter.WriteLine("------------------------------");
                    }
                    baseReportWriter.Flush();
                    baseReportWriter.Close();
                }

            }
            catch (Exception)
            {

            }


            // Passing collectAddin as false skips both the dialog and the external tool.
            if (collectAddin)
            {
                try
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    // The dialog blocks until the user clicks OK, so the tool starts only after
                    // that.
                    MessageBox.Show("You may see some error dialogs now, you can simply ignore them, the data-collection will continue nevertheless!", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    info.FileName = @"tools\AS.exe";
                    // The output path is wrapped in quotes, so a basePath containing spaces still
                    // reaches the tool as a single /o value.
                    info.Arguments = "/hosts=outlook /s=all /r=all /o=\"" + basePath + @"\miriDor.addinReport.xml""";
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;

                    Process addinSupportCollector = Process.Start(info);

                    // Waits at most about 30 seconds, polling every 50 ms and pumping window
                    // messages meanwhile; after the timeout the tool is not stopped, and the zip
                    // is built from whatever report exists by then.
                    DateTime startTime = DateTime.Now;
                    while (!addinSupportCollector.HasExited)
                    {
                        if ((DateTime.Now - startTime) >= TimeSpan.FromSeconds(30))
                            break;
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                }
                catch (Exception)
                {

                }
            }

            // The using block disposes the ZipFile after Save has written archiveName.
            using (ZipFile zip = new ZipFile())
            {

                // Folder contents go under log and data inside the archive, while the single files
                // below go to its root because their archive directory is the empty string.
                zip.AddDirectory(basePath + @"\log", "log");
                zip.AddDirectory(basePath + @"\data", "data");

                if(File.Exists(basePath + @"\miriDor.vsto.log"))
                {
                    zip.AddFile(basePath + @"\miriDor.vsto.log", "");
                }

                if (File.Exists(basePath + @"\miriDor.event.log"))
                {
                    zip.AddFile(basePath + @"\miriDor.event.log", "");
                }

                if (File.Exists(basePath + @"\miriDor.addinReport.xml"))
                {
                    zip.AddFile(basePath + @"\miriDor.addinReport.xml", "");
                }

                if (Directory.Exists(basePath + @"\fusion"))
                {
                    zip.AddDirectory(basePath + @"\fusion", "fusion");
                }

                zip.Save(archiveName);
            }
        }

        public List<String> GetEventLogMessages()
        {
            // The whole Application log is read and filtered in memory, with DoEvents called for
            // each entry to keep the UI responsive during a long scan.
            EventLog eventLog = new EventLog("Application");
            EventLogEntryCollection entryCol = eventLog.Entries;
            DateTime minDate = DateTime.Now;
            // Entries more than 15 days older than the current time are skipped.
            minDate = minDate.Subtract(TimeSpan.FromDays(15));

            List<String> messages = new List<String>();
            foreach (EventLogEntry entry in entryCol)
            {
                Application.DoEvents();
                if (entry.TimeGenerated < minDate)
                    continue;

                if (entry.EntryType == EventLogEntryType.Warning || entry.EntryType == EventLogEntryType.Error)
                {
                    String source = entry.Source;
                    // Sources match exactly, except that any source whose name begins with VSTO
                    // also matches.
                    if (source == "Outlook" || entry.Source == ".NET Runtime" || source == "Application Error" ||
                        source == "Application Hang" || source == "COM" || source == "ComDlg32" || source == "Complus" ||
                        source == "COMRuntime" || source.StartsWith("VSTO"))
                    {
                        // Each kept entry becomes a "Provider: source" line, a CRLF, then the
                        // entry's message.
                        messages.Add("Provider: " + source + "\r\n" + entry.Message);
                    }

                }
            }

            return messages;
        }
    }
}
