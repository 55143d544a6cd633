/*
 * Watches processes whose names start with the configured Application prefix and, when one's
 * memory passes a configured gigabyte limit, dumps it with a tool from the application folder,
 * logs the tool's report and mails the log. OnStart starts a background thread that sleeps
 * LoopTimeInSeconds and then calls CheckProcessMemory. That method refreshes the matching process
 * list and reads each process's counter through a WMI query. The shared active flag ends that
 * loop, whether OnStop clears it or a dump does. Errors go to Log.txt in the application folder,
 * the same file that later becomes the mail body.
 */
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration;
using System.Threading;
using System.Management;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Globalization;

namespace CreateAutomaticHostDump
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Matching processes are captured at construction and again before every check, so a
        /// program that exits or restarts is followed.
        /// </summary>
        public Service1()
        {
            try
            {
                InitializeComponent();

                // The name test is a case-insensitive prefix match, so with Application set to
                // "app", processes named "App" and "appHost" both match.
                Process[] listaProcessos = Process.GetProcesses();
                foreach (Process p in listaProcessos)
                {
                    if (p.ProcessName.StartsWith(ConfigurationManager.AppSettings["Application"], StringComparison.InvariantCultureIgnoreCase))
                        watchedProcesses.Add(p);
                }
            }
            catch (Exception ex)
            {
                // The message is logged and the exception is rethrown, so it still propagates out
                // of the constructor.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Log.txt"), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Each check replaces this list rather than adding to it.
        /// </summary>
        private List<Process> watchedProcesses = new List<Process>();
        /// <summary>
        /// Stays null until IsWindows2000orXP first runs, then keeps that answer for the life of
        /// the service.
        /// </summary>
        private bool? isXp = null;

        private bool IsWindows2000orXP()
        {
            if (isXp.HasValue)
                return isXp.Value;

            OperatingSystem os = Environment.OSVersion;
            // Major version 5 covers Windows 2000, XP and Server 2003; later releases report 6 or
            // higher.
            isXp = (os.Version.Major == 5);
            return isXp.Value;
        }
        protected void CheckProcessMemory()
        {
            // A process that exits while the list is read has no name left and is skipped.
            watchedProcesses = new List<Process>(Array.FindAll(Process.GetProcesses(), x =>
            {
                try { return x.ProcessName.StartsWith(ConfigurationManager.AppSettings["Application"], StringComparison.InvariantCultureIgnoreCase); }
                catch (InvalidOperationException) { return false; }
            }));
            foreach (Process p in watchedProcesses)
            {
                try
                {
                    ManagementObjectSearcher searcher;
                    string strQuery = "SELECT * FROM {0} WHERE IDProcess = {1}";
                    // Version 5 systems query the raw counter class and read PrivateBytes, while
                    // later ones query the formatted class and read WorkingSetPrivate, chosen
                    // below with the same test.
                    if (IsWindows2000orXP())
                    {
                        searcher = new ManagementObjectSearcher("root\\CIMV2", string.Format(strQuery, "Win32_PerfRawData_PerfProc_Process", p.Id));
                    }
                    else
                    {
                        searcher = new ManagementObjectSearcher("root\\CIMV2", string.Format(strQuery, "Win32_PerfFormattedData_PerfProc_Process", p.Id));
                    }
                    string propertyName = "WorkingSetPrivate";
                    if (IsWindows2000orXP())
                        propertyName = "PrivateBytes";
                    long memorySize = 0;
                    // Parsed with the invariant culture, so "1.5" means one and a half gigabytes
                    // on any locale; a missing setting converts to 0.
                    double maximumMemorySize = Convert.ToDouble(ConfigurationManager.AppSettings["MaxGBMemory"], CultureInfo.InvariantCulture);
                    // The row is this process's own; no row (it has exited) leaves memorySize at 0
                    // and nothing is dumped.
                    foreach (var obj in searcher.Get())
                    {
                        memorySize = Convert.ToInt64(obj[propertyName]);
                    }
                    // Converts bytes to gigabytes: 3,221,225,472 bytes is 3.0, which exceeds a
                    // MaxGBMemory of 2.5 and triggers a dump, while a value exactly equal to the
                    // limit does not.
                    if (memorySize / 1024d / 1024d / 1024d > maximumMemorySize)
                    {
                        Process procdump = new Process();
                        // The dump file is named from the current local time down to the second
                        // and placed in the application folder, so dumps taken in different
                        // seconds get distinct names.
                        procdump.StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "procdump.exe"), String.Format("-ma {0} \"{1}\" /accepteula", p.Id, Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, String.Format("dumpHost{0}.dmp", DateTime.Now.ToString("dd_MM_yyyy HH.mm.ss"))) ));
                        procdump.StartInfo.RedirectStandardOutput = true;
                        // Redirecting standard output requires UseShellExecute to be false; the
                        // captured text goes into the log below.
                        procdump.StartInfo.UseShellExecute = false;
                        procdump.Start();
                        // Reads the tool's full report before waiting for it to exit, so a long
                        // report cannot fill the pipe and stall both.
                        var output = procdump.StandardOutput.ReadToEnd();
                        procdump.WaitForExit();
                        // Writes two entries: a timestamped line naming the process, then the
                        // tool's output followed by blank lines that separate it from the next
                        // entry.
                        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Log.txt"), String.Format("Dump gerado às {0} para o processo {1}. {2}", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), p.ProcessName, Environment.NewLine));
                        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Log.txt"), String.Format("Log: {0} {1}", output, Environment.NewLine + Environment.NewLine + Environment.NewLine));
                        // The mail body is the whole log file, including entries from earlier runs
                        // and earlier errors.
                        // One dump stops all monitoring; the loop in OnStart exits after this
                        // pass.
                        active = false;
                        SendMail();
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one process is logged and the loop continues with the next
                    // one.
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Log.txt"), ex.Message);
                }
            }
        }
        private void SendMail()
        {
            string fromAddress = ConfigurationManager.AppSettings["FromAdrress"];
            string toAddress = ConfigurationManager.AppSettings["ToAdrress"];
            string smtpServer = ConfigurationManager.AppSettings["SmtpServer"];
            string username = ConfigurationManager.AppSettings["User"];
            string password = ConfigurationManager.AppSettings["Password"];
            string domain = ConfigurationManager.AppSettings["Domain"];
            // Convert turns missing keys into port 0 and SSL off rather than throwing.
            int port = Convert.ToInt32(ConfigurationManager.AppSettings["Port"]);
            bool hasSSL = Convert.ToBoolean(ConfigurationManager.AppSettings["SSL"]);

            SmtpClient smtpClient = new SmtpClient(smtpServer, port);
            smtpClient.EnableSsl = hasSSL;
            smtpClient.Credentials = new NetworkCredential(username, password);
            // The domain goes on the credential object assigned just above, and only when one is
            // configured.
            if (!string.IsNullOrEmpty(domain))
                ((NetworkCredential)smtpClient.Credentials).Domain = domain;

            MailMessage mail = new MailMessage(fromAddress, toAddress);
            // The file is read after the dump entries were appended, so the body includes this
            // dump's report.
            mail.Body = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Log.txt"));
            mail.Subject = "Dump de Host gerado";
            // A send failure reaches the catch in CheckProcessMemory and is logged there; active
            // is already false by then.
            smtpClient.Send(mail);
        }

        protected override void OnStart(string[] args)
        {
            // The loop runs on its own thread so OnStart can return to the service control manager
            // at once.
            Thread thread = new Thread(() =>
            {
                while (active)
                {
                    int timeoutInSeconds = Convert.ToInt32(ConfigurationManager.AppSettings["LoopTimeInSeconds"]);
                    // The sleep comes before the check, so the first check happens one full
                    // interval after start.
                    Thread.Sleep(timeoutInSeconds * 1000);
                    // Rechecked after the sleep so that a stop during the wait skips the check.
                    if(active)
                        CheckProcessMemory();
                }
            });
            thread.Start();
        }
        protected override void OnStop()
        {
            // Only clears the flag; the thread ends once its current sleep, and any check already
            // started, finish.
            active = false;
        }
        protected override void Dispose(bool disposing)
        {
            // Releases designer components when there are any, then lets the base class release
            // its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
