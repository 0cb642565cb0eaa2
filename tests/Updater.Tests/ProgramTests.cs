/*
 * Runs the built updater the way an application would, through `dotnet` with a process id, a
 * staging folder and an application folder. It then checks the updater's standard output, the
 * copied files and `update.log` in the application folder. The constructor gives each test a fresh
 * temporary root, holding a staging tree (a.txt, sub/b.txt) and an app folder (an old a.txt and an
 * unrelated c.txt). Dispose deletes that root. AssertNothingCopied checks the state expected when
 * the updater gives up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    // Each test starts the built updater as an application does: a child process with arguments,
    // here on a staging folder and an application folder that the test makes, with Unix tools.
    [SupportedOSPlatform("linux")]
    public class ProgramTests : IDisposable
    {
        // No process has this id, so the updater does not wait.
        private const string Gone = "2147483647";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temporary root and
        /// no state leaks between tests.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("updater").FullName;
        private string Staging => Path.Combine(root, "staging");
        private string App => Path.Combine(root, "app");
        private string Log => Path.Combine(App, "update.log");

        public ProgramTests()
        {
            Write(Staging, "a.txt", "new a");
            Write(Path.Combine(Staging, "sub"), "b.txt", "new b");
            Write(App, "a.txt", "old a");
            Write(App, "c.txt", "kept c");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private static void Write(string folder, string name, string text)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        private string Run(params string[] args)
        {
            // The working directory is root, so relative arguments such as "staging" and "app"
            // resolve inside the test's folder.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full stdout pipe cannot block
                // the child while the test waits on it.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// All three must hold: a.txt keeps its old text, sub is never created and the staging
        /// folder is not deleted.
        /// </summary>
        private void AssertNothingCopied()
        {
            Assert.Equal("old a", File.ReadAllText(Path.Combine(App, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(App, "sub")));
            Assert.True(File.Exists(Path.Combine(Staging, "a.txt")));
        }

        [Fact]
        public void UpdateCopiesTheStagingTreeAndDeletesIt()
        {
            var output = Run(Gone, "staging", "app");

            Assert.Contains("File copied: a.txt", output);
            Assert.Contains("File copied: " + Path.Combine("sub", "b.txt"), output);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(App, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(App, "sub", "b.txt")));
            Assert.Equal("kept c", File.ReadAllText(Path.Combine(App, "c.txt")));
            Assert.False(Directory.Exists(Staging));
        }

        [Fact]
        public void UpdateWaitsForAProcessThatExits()
        {
            // Run returns only after the updater exits, so HasExited being true shows the updater
            // waited out the roughly one-second sleep.
            using (var sleep = Process.Start("sleep", "1"))
            {
                Run(sleep.Id.ToString(), Staging, App);
                Assert.True(sleep.HasExited);
            }
            Assert.False(Directory.Exists(Staging));
        }

        [Fact]
        public void ProcessStillRunningAfterTheWaitIsLoggedAndNothingCopied()
        {
            // The test's own process stays alive for the whole run, so the updater's wait always
            // ends with the process still running.
            Run(Environment.ProcessId.ToString(), Staging, App);

            Assert.Contains("Process still started", File.ReadAllText(Log));
            AssertNothingCopied();
        }

        [Fact]
        public void ProgramNamedFourthStartsAfterTheCopy()
        {
            var script = Path.Combine(root, "after.sh");
            var started = Path.Combine(root, "started.txt");
            // The script's paths are relative and rely on root being its working directory.
            File.WriteAllText(script, "#!/bin/sh\ncp app/a.txt started.txt\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Run(Gone, Staging, App, script);

            // Polls up to 50 times at 100 ms, about five seconds, because the started program may
            // finish after the updater has returned.
            for (int i = 0; i < 50 && !File.Exists(started); i++)
                Thread.Sleep(100);
            Assert.Equal("new a", File.ReadAllText(started));
        }

        [Fact]
        public void LockedDestinationFileStopsTheWholeCopy()
        {
            // FileShare.None keeps an exclusive handle open for the whole run, so writing a.txt
            // fails.
            using (File.Open(Path.Combine(App, "a.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Run(Gone, Staging, App);

            Assert.Contains("'updater.exe'", File.ReadAllText(Log));
            AssertNothingCopied();
        }

        [Fact]
        public void EachFailureIsAppendedToTheLog()
        {
            Run("first", Staging, App);
            Run("second", Staging, App);

            var log = File.ReadAllText(Log);
            // If 'second' were missing, IndexOf would give -1 and the range would fail. The check
            // therefore needs both entries, with 'first' earlier, so the second run appended to
            // the log rather than overwriting it.
            Assert.InRange(log.IndexOf("'first'"), 0, log.IndexOf("'second'"));
            AssertNothingCopied();
        }
    }
}
