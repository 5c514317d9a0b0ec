/*
 * Runs the built jvnotify.exe end to end against a local HTTP server and checks what it leaves in
 * its install folder. Each test gets a fresh folder with the copied binaries, an empty jobdata.dll
 * at a fixed time, a served tree and a free loopback port. Tests that need them start a
 * long-running process named job and a Python update server, then point jvnotify's proxy at that
 * server. Dispose kills whatever is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace jvnotify.Tests
{
    // Runs jvnotify.exe as the application does, from a temp install folder, under Mono.
    // The tests of this one class run one at a time: two jvnotify processes make each other exit.
    public class JvnotifyTests : IDisposable
    {
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test its own install
        /// folder.
        /// </summary>
        private readonly string install = Path.Combine(Path.GetTempPath(), "jvnotify-" + Guid.NewGuid().ToString("N"));
        private readonly string served;
        /// <summary>
        /// Stamped on jobdata.dll in the constructor, and the update test expects job.zip to end up
        /// with this same time.
        /// </summary>
        private readonly DateTime jobdataTime = new DateTime(2020, 5, 5, 5, 5, 5, DateTimeKind.Utc);
        private readonly int port;
        private Process job, server, jvn;

        public JvnotifyTests()
        {
            Directory.CreateDirectory(install);
            foreach (string f in Directory.GetFiles(bin, "*.dll")) { File.Copy(f, Path.Combine(install, Path.GetFileName(f))); }
            File.Copy(Path.Combine(bin, "jvnotify.exe"), Path.Combine(install, "jvnotify.exe"));
            File.WriteAllText(Path.Combine(install, "jobdata.dll"), "");
            File.SetLastWriteTimeUtc(Path.Combine(install, "jobdata.dll"), jobdataTime);
            served = Path.Combine(install, "served");
            Directory.CreateDirectory(Path.Combine(served, "91b"));
            // Binding port 0 lets the OS choose a free port, and the listener is stopped at once
            // so the Python server can bind that number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }

        public void Dispose()
        {
            foreach (Process p in new[] { jvn, job, server })
            {
                if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(); }
            }
            Directory.Delete(install, true);
        }

        private static Process Start(ProcessStartInfo psi)
        {
            // The environment variables set in RunJvnotify need this, because Process.Start
            // rejects them when shell execution is on.
            psi.UseShellExecute = false;
            return Process.Start(psi);
        }

        // the application's program JOB: a copy of sleep named job
        private void StartJobAndServer()
        {
            File.Copy("/bin/sleep", Path.Combine(install, "job"));
            // Sleeping 600 seconds keeps job alive beyond every wait in these tests.
            job = Start(new ProcessStartInfo(Path.Combine(install, "job"), "600"));
            server = Start(new ProcessStartInfo("python3", Path.Combine(bin, "stubs", "update_server.py") + " " + served + " " + port));
        }

        private Process RunJvnotify(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "jvnotify.exe " + args);
            psi.WorkingDirectory = install;
            // Makes Mono resolve Windows-style paths without regard to case or separator.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Sends jvnotify's HTTP requests through the local update server.
            psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            jvn = Start(psi);
            return jvn;
        }

        private string Serve(string name, DateTime time)
        {
            string path = Path.Combine(served, "91b", name);
            File.Copy(Path.Combine(bin, "stubs", "updates", "91b", name), path);
            File.SetLastWriteTimeUtc(path, time);
            return path;
        }

        private static void WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 100 ms, so 45 seconds means up to 450 checks; on timeout it returns
            // quietly and the asserts that follow report the failure.
            for (int i = 0; i < seconds * 10 && !done(); i++) { Thread.Sleep(100); }
        }

        [Fact]
        public void WithoutArgumentItExitsAtOnce()
        {
            Assert.True(RunJvnotify("").WaitForExit(8000));
        }

        [Fact]
        public void WithoutJobItExitsAtItsFirstTick()
        {
            Process p = RunJvnotify("91b");
            // Still running after 5 s but gone within 15 s more, so it exits between about 5 and
            // 20 seconds.
            Assert.False(p.WaitForExit(5000));
            Assert.True(p.WaitForExit(15000));
        }

        [Fact]
        public void UpdateStagesNewerZipsOnlyAndStampsMissingNames()
        {
            StartJobAndServer();
            // Served with the current time, so it is newer than any installed copy, while jobview
            // is served as 2021 against an installed copy dated 2022.
            string vbook = Serve("vbook.zip", DateTime.UtcNow);
            Serve("jobview.zip", new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            File.WriteAllText(Path.Combine(install, "jobview.zip"), "installed copy");
            File.SetLastWriteTimeUtc(Path.Combine(install, "jobview.zip"), new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Process p = RunJvnotify("91b");

            WaitFor(() => File.Exists(Path.Combine(install, "vbook.zip")), 45);
            // Gives the copy time to finish after the file first appears, before its bytes are
            // compared.
            Thread.Sleep(1000);
            Assert.Equal(File.ReadAllBytes(vbook), File.ReadAllBytes(Path.Combine(install, "vbook.zip")));
            Assert.True(File.Exists(Path.Combine(install, "jvUtemp", "vbook.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(install, "jvUtemp", "download")));
            Assert.False(File.Exists(Path.Combine(install, "jvUtemp", "jobview.txt")));
            Assert.Equal("installed copy", File.ReadAllText(Path.Combine(install, "jobview.zip")));
            // job.zip is neither served nor installed, yet it must appear with jobdata.dll's time.
            Assert.Equal(jobdataTime, File.GetLastWriteTimeUtc(Path.Combine(install, "job.zip")));
            Assert.False(p.HasExited);

            // Ending job must make jvnotify exit as well.
            job.Kill();
            Assert.True(p.WaitForExit(15000));
        }

        [Fact]
        public void BadZipIsNotKeptAndTheProgramExits()
        {
            StartJobAndServer();
            File.WriteAllText(Path.Combine(served, "91b", "vbook.zip"), "not a zip");
            Process p = RunJvnotify("91b");

            Assert.True(p.WaitForExit(45000));
            Assert.False(File.Exists(Path.Combine(install, "vbook.zip")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(install, "jvUtemp", "download")));
            // jvnotify exits on the bad zip and leaves job running.
            Assert.False(job.HasExited);
        }
    }
}
