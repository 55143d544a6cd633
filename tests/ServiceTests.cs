/*
 * End-to-end tests of the built service: each test copies its build output into a fresh temporary
 * folder, writes an app config there and runs it under mono-service, the way it is deployed. The
 * tests start copies of sleep or python3 under chosen names as the processes to watch, and a local
 * netDumbster SMTP server to catch mail. They then poll the folder's dump files, its Log.txt and
 * the received mail. Every process started goes through Run, so Dispose can kill whatever is still
 * alive before it deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using netDumbster.smtp;
using Xunit;

namespace CreateAutomaticHostDump.Tests
{
    /// <summary>
    /// Runs the built service as its users do: a copy of its build folder, started by mono-service
    /// and stopped with SIGTERM.
    /// </summary>
    public sealed class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder and
        /// none share config, lock, log or dumps.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Holds the processes started through Run, so Dispose can kill leftover ten-minute sleeps
        /// and any service a failed assert left running.
        /// </summary>
        private readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Passed to mono-service with -l. Stop reads the pid to signal from it, and one test
        /// checks that it is gone after shutdown.
        /// </summary>
        private string Lock => Path.Combine(dir, "service.lock");
        private string LogFile => Path.Combine(dir, "Log.txt");

        public ServiceTests()
        {
            // tests/bin/<Configuration>/net48 beside src/bin/<Configuration>/net48.
            var testBuild = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // The test build's configuration folder name is reused, so a Debug test run exercises
            // the Debug service build.
            string build = Path.Combine(testBuild.Parent.Parent.Parent.Parent.FullName, "src", "bin", testBuild.Parent.Name, "net48");
            Directory.CreateDirectory(dir);
            // GetFiles is not recursive, so only top-level files are copied. File.Copy would throw
            // on an existing name, which cannot happen in a fresh folder.
            foreach (string file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            // Only processes still running are killed. Then the folder is deleted recursively
            // along with its dumps and log.
            foreach (Process p in started.Where(p => !p.HasExited))
                p.Kill();
            Directory.Delete(dir, true);
        }

        private Process Run(string file, string arguments)
        {
            Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
            started.Add(p);
            return p;
        }

        private static bool Until(Func<bool> condition, int seconds = 30)
        {
            // The condition is checked before the deadline on each round, so one that is already
            // true returns at once. Otherwise it polls every 100 ms, about 300 times for the
            // default 30 seconds, and returns false when time runs out.
            for (DateTime deadline = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
                if (DateTime.Now > deadline)
                    return false;
            return true;
        }

        /// <summary>A process of the test's own, a copy of sleep under the given name.</summary>
        private Process Watched(string name)
        {
            // The copy's file name is the process name the service matches on. Its argument of 600
            // seconds outlasts any test.
            File.Copy("/bin/sleep", Path.Combine(dir, name));
            return Run(Path.Combine(dir, name), "600");
        }

        private Process Launch(params string[] settings)
        {
            // Each setting is split at its first '=' only, so a value may itself contain '='. For
            // example, "Port=2525" becomes <add key="Port" value="2525" />.
            File.WriteAllText(Path.Combine(dir, "CreateAutomaticHostDump.exe.config"), "<configuration><appSettings>"
                + string.Concat(settings.Select(s => s.Split(new[] { '=' }, 2)).Select(s => $"<add key=\"{s[0]}\" value=\"{s[1]}\" />"))
                + "</appSettings></configuration>");
            // On a machine whose culture writes decimals with a comma.
            Environment.SetEnvironmentVariable("LANG", "de_DE.UTF-8");
            return Run("mono-service", $"--debug -d:{dir} -l:{Lock} CreateAutomaticHostDump.exe");
        }

        private Process StartService(params string[] settings)
        {
            Process service = Launch(settings);
            // Ready once it catches SIGTERM (bit 15 of SigCgt); before that a SIGTERM kills it outright.
            Assert.True(Until(() => File.Exists($"/proc/{service.Id}/status") && (Convert.ToInt64(File.ReadAllLines($"/proc/{service.Id}/status")
                .First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 0x4000) != 0));
            // Becomes ready when the SigCgt mask read as hex has 0x4000 set. If that never happens
            // within 30 seconds, the assert fails, for example when the service exits during
            // startup.
            return service;
        }

        private void Stop(Process service)
        {
            // kill with no signal option sends SIGTERM to the pid recorded in the lock file. The
            // test waits for kill itself first, then up to 30 seconds for the service.
            Run("kill", File.ReadAllText(Lock).Trim()).WaitForExit();
            Assert.True(service.WaitForExit(30000));
        }

        /// <summary>
        /// Dump names are "dumpHost" followed by a timestamp, which is why the dump test cuts off
        /// the first 8 characters.
        /// </summary>
        private string[] Dumps() => Directory.GetFiles(dir, "dumpHost*.dmp");

        /// <summary>
        /// Listens on loopback on a random port, so concurrently running tests do not collide.
        /// </summary>
        private static SimpleSmtpServer Smtp() => Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

        /// <summary>
        /// The default limit of 0.00001 GB lies far below any real process's memory, so the watched
        /// program is over it on the first 1-second loop.
        /// </summary>
        private Process StartOverTheLimit(string application, int smtpPort, string maxGBMemory = "0.00001") => StartService("Application=" + application,
            "MaxGBMemory=" + maxGBMemory, "LoopTimeInSeconds=1", "FromAdrress=service@test.local", "ToAdrress=admin@test.local",
            "SmtpServer=127.0.0.1", "Port=" + smtpPort, "User=service", "Password=secret", "SSL=false");

        [Fact]
        public void StopEndsTheServiceAndRemovesItsLockFile()
        {
            Process service = StartService("Application=nothingrunning", "LoopTimeInSeconds=1");
            Assert.True(File.Exists(Lock));
            Stop(service);
            Assert.False(File.Exists(Lock));
        }

        [Fact]
        public void MissingApplicationSettingIsLoggedAndTheServiceDoesNotStart()
        {
            // No Application setting is given, so the service must exit with a nonzero code and
            // log the null-argument message.
            Process service = Launch("LoopTimeInSeconds=1");
            Assert.True(service.WaitForExit(30000));
            Assert.NotEqual(0, service.ExitCode);
            Assert.Contains("Value cannot be null", File.ReadAllText(LogFile));
        }

        [Fact]
        public void UnderTheLimitNothingHappens()
        {
            Watched("undersleep");
            Process service = StartService("Application=undersleep", "MaxGBMemory=1", "LoopTimeInSeconds=1");
            // Four seconds is about four loops. Under the limit, no dump appears and no log file
            // is even created.
            Thread.Sleep(4000);
            Assert.Empty(Dumps());
            Assert.False(File.Exists(LogFile));
            Stop(service);
        }

        [Fact]
        public void OverTheLimitDumpsLogsAndMailsOnce()
        {
            Process watched = Watched("oversleep");
            using (SimpleSmtpServer smtp = Smtp())
            {
                // "OVERSLE" differs from the process name oversleep in case and length, yet the
                // assertions below require that process to be caught.
                Process service = StartOverTheLimit("OVERSLE", smtp.Configuration.Port);
                Assert.True(Until(() => smtp.ReceivedEmailCount == 1));

                string dump = Assert.Single(Dumps());
                Assert.True(new FileInfo(dump).Length > 0);
                // Substring(8) drops "dumpHost". The rest is parsed with the invariant culture, so
                // the German LANG does not affect the format check.
                DateTime dumpedAt = DateTime.ParseExact(Path.GetFileNameWithoutExtension(dump).Substring(8), "dd_MM_yyyy HH.mm.ss", CultureInfo.InvariantCulture);
                Assert.True(Math.Abs((DateTime.Now - dumpedAt).TotalMinutes) < 1);
                string log = File.ReadAllText(LogFile);
                Assert.Contains("Dump gerado às", log);
                Assert.Contains("para o processo oversleep", log);
                Assert.Contains($"Full dump of process {watched.Id} written to {dump}", log);

                SmtpMessage mail = smtp.ReceivedEmail[0];
                Assert.Equal("service@test.local", mail.FromAddress.Address);
                Assert.Equal("admin@test.local", Assert.Single(mail.ToAddresses).Address);
                Assert.Equal("Dump de Host gerado", mail.Subject);
                // The mail body must equal the whole log as it stands after the first dump.
                Assert.Equal(log, mail.MessageParts[0].BodyData);

                // Three more loops with the process still over the limit must add neither a dump
                // nor a mail.
                Thread.Sleep(3000);
                Assert.Single(Dumps());
                Assert.Equal(1, smtp.ReceivedEmailCount);
                Stop(service);
            }
        }

        [Fact]
        public void ProgramsStartedAfterTheServiceAreWatched()
        {
            using (SimpleSmtpServer smtp = Smtp())
            {
                Process service = StartOverTheLimit("latesleep", smtp.Configuration.Port);
                // Started only after the service is ready, so the service must look for matching
                // processes on every loop rather than only at startup.
                Process watched = Watched("latesleep");
                Assert.True(Until(() => smtp.ReceivedEmailCount == 1));
                Assert.Contains($"Full dump of process {watched.Id} written to", File.ReadAllText(LogFile));
                Stop(service);
            }
        }

        [Fact]
        public void OfSeveralInstancesOnlyTheOneOverTheLimitIsDumped()
        {
            // Both instances run from the same copy, so both carry the name twin.
            File.Copy("/usr/bin/python3", Path.Combine(dir, "twin"));
            Process small = Run(Path.Combine(dir, "twin"), "-c \"import time; time.sleep(600)\"");
            // 64 << 20 is 67,108,864 bytes. The 0.03 GB limit is under that whether GB means 10^9
            // or 2^30 bytes (30 or about 32.2 million), and the test relies on the idle instance
            // staying below it.
            Process large = Run(Path.Combine(dir, "twin"), "-c \"import time; b = b'x' * (64 << 20); time.sleep(600)\"");
            using (SimpleSmtpServer smtp = Smtp())
            {
                Process service = StartOverTheLimit("twin", smtp.Configuration.Port, "0.03");
                Assert.True(Until(() => smtp.ReceivedEmailCount == 1));
                string log = File.ReadAllText(LogFile);
                Assert.Contains($"Full dump of process {large.Id} written to", log);
                Assert.DoesNotContain($"process {small.Id}", log);
                Stop(service);
            }
        }

        [Fact]
        public void UnreachableSmtpServerLogsTheSendError()
        {
            // Binding port 0 yields a free port. Stopping the listener leaves nothing listening
            // there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Sending to that closed port locally captures the exact SmtpException message to look
            // for in the service's log.
            string error = Assert.Throws<SmtpException>(() => new SmtpClient("127.0.0.1", port).Send("a@test.local", "b@test.local", "", "")).Message;
            Watched("mailsleep");
            Process service = StartOverTheLimit("mailsleep", port);
            Assert.True(Until(() => File.Exists(LogFile) && File.ReadAllText(LogFile).Contains(error)));
            Thread.Sleep(3000);
            // The failed send must still leave exactly one dump, with no retry dumps over the next
            // three loops.
            Assert.Single(Dumps());
            Stop(service);
        }
    }
}
