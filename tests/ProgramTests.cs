/*
 * Runs a built ServiceChk.exe under mono in a fresh temporary folder and checks three results:
 * what it prints, what it logs to Err.log, and what it leaves in services.txt. Start prepares the
 * folder and seeds the input files, runs the program, reads the log back, then deletes the folder,
 * so every test is isolated. Tests without a winver run the src build; tests with one run the
 * stubs build and compare against the Begin and End markers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ServiceChk.Tests
{
    public class ProgramTests
    {
        private const string Begin = "============起動チェック開始";
        private const string End = "============起動チェック終了";

        // Starts a build's (src or stubs) ServiceChk.exe under mono in a new folder that holds
        // C:/front/astaff2 unless logFolder is false, with winver.txt and services.txt where given.
        // Returns the console output, Err.log's messages and services.txt afterwards.
        private static (string Output, string[] Log, string Services) Start(string build, string winver = null, string services = null, bool logFolder = true, int runs = 1)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string logDir = Path.Combine(dir, "C:", "front", "astaff2");
            // When logFolder is false only the bare folder exists, so the program cannot write
            // Err.log; MissingLogFolderPrintsTheMessage expects the resulting path error on the
            // console.
            Directory.CreateDirectory(logFolder ? logDir : dir);
            if (winver != null)
            {
                File.WriteAllText(Path.Combine(dir, "winver.txt"), winver);
                File.WriteAllText(Path.Combine(dir, "services.txt"), services);
            }
            string output = "";
            // Every run shares the same folder, so Err.log accumulates across runs: with runs: 2
            // the first test expects six log lines.
            for (int i = 0; i < runs; i++)
            {
                // Four levels up from the test binaries, then into the named build's Debug output.
                var info = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "../../../..", build, "bin/Debug/net48/ServiceChk.exe"));
                info.WorkingDirectory = dir;
                info.RedirectStandardOutput = true;
                info.Environment["MONO_IOMAP"] = "all";
                info.Environment["LANG"] = "C.UTF-8";
                using (Process process = Process.Start(info))
                {
                    // A run that hangs is killed after 120 seconds, and whatever it printed before
                    // then is still read.
                    if (!process.WaitForExit(120000))
                    {
                        process.Kill();
                    }
                    output += process.StandardOutput.ReadToEnd();
                }
            }
            // Registers the code page encodings so that GetEncoding can resolve Shift_JIS, the
            // encoding the log is read with.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string log = Path.Combine(logDir, "Err.log");
            string[] lines = File.Exists(log) ? File.ReadAllLines(log, Encoding.GetEncoding("Shift_JIS")) : new string[0];
            foreach (string line in lines)
            {
                // Each log line must start with a timestamp: a four-digit year, month, a two-digit
                // day, and hh:mm:ss, followed by " - ".
                Assert.Matches(@"^\d{4}年\d{1,2}月\d{2}日 \d{2}:\d{2}:\d{2} - ", line);
            }
            // Trimmed because WriteAllLines leaves a trailing newline after the rewritten service
            // line.
            string after = winver == null ? null : File.ReadAllText(Path.Combine(dir, "services.txt")).Trim();
            Directory.Delete(dir, true);
            // Keeps only the message after the first " - ", dropping the timestamp.
            return (output, lines.Select(line => line.Substring(line.IndexOf(" - ") + 3)).ToArray(), after);
        }

        [Fact]
        public void NotWindowsNtLogsOnlyThatRunAfterRun()
        {
            var run = Start("src", runs: 2);
            Assert.Equal("", run.Output);
            Assert.Equal(new[] { Begin, "Windows NTではない", End, Begin, "Windows NTではない", End }, run.Log);
        }

        [Fact]
        public void MissingLogFolderPrintsTheMessage()
        {
            Assert.StartsWith("Could not find a part of the path", Start("src", logFolder: false).Output);
        }

        [Theory]
        [InlineData("6.0", "OSは、Windows Vistaです。チェックはしません。")]
        [InlineData("5.1", "OSは、Windows 7より前です。チェックはしません。")]
        public void OsBeforeWindows7LeavesTheServiceAlone(string winver, string message)
        {
            var run = Start("stubs", winver, "MSSQLSERVER Stopped");
            Assert.Equal(message + "\n", run.Output);
            Assert.Equal(new[] { Begin, message, End }, run.Log);
            Assert.Equal("MSSQLSERVER Stopped", run.Services);
        }

        [Fact]
        public void StartsAStoppedService()
        {
            var run = Start("stubs", "6.1", "MSSQLSERVER Stopped");
            Assert.Equal("OSは、Windows 7以降です。\nService=\"MSSQLSERVER\" Current Stat=Stopped\nService=\"MSSQLSERVER\" Changed Stat=Running\n", run.Output);
            // The first three log lines are skipped; only the change message and the End marker
            // are checked.
            Assert.Equal(new[] { "Service=\"MSSQLSERVER\" Changed Stat=Runningしました。", End }, run.Log.Skip(3));
            Assert.Equal("MSSQLSERVER Running", run.Services);
            // With Fails, the status stays Stopped after Start, so WaitForStatus times out and End
            // is never logged.
            run = Start("stubs", "6.1", "MSSQLSERVER Stopped Fails");
            Assert.EndsWith("Service MSSQLSERVER did not reach Running in time.\n", run.Output);
            Assert.DoesNotContain(End, run.Log);
        }

        [Theory]
        [InlineData("MSSQLSERVER Paused CanPauseAndContinue", "MSSQLSERVER Running CanPauseAndContinue")]
        [InlineData("MSSQLSERVER Paused", "MSSQLSERVER Paused")]
        [InlineData("MSSQLSERVER Running", "MSSQLSERVER Running")]
        [InlineData("MSSQLSERVER StartPending", "MSSQLSERVER StartPending")]
        public void ContinuesOnlyAPausedServiceThatAcceptsIt(string before, string after)
        {
            var run = Start("stubs", "10.0", before);
            Assert.Equal(after, run.Services);
            // A change happens only when the file differs afterwards; only then is Changed
            // Stat=Running printed and one extra log line written (5 instead of 4).
            Assert.Equal(before != after, run.Output.Contains("Changed Stat=Running"));
            Assert.Equal(before != after ? 5 : 4, run.Log.Length);
            Assert.Equal("OSは、Windows 10以降です。", run.Log[1]);
            Assert.Equal(End, run.Log.Last());
        }

        [Fact]
        public void MissingServicePrintsTheMessageAndLogsNoEnd()
        {
            var run = Start("stubs", "6.1", "OTHER Stopped");
            // The program addresses the local machine, so the missing-service error names computer
            // '.'.
            Assert.EndsWith("Service MSSQLSERVER was not found on computer '.'.\n", run.Output);
            Assert.Equal(new[] { Begin, "OSは、Windows 7以降です。" }, run.Log);
        }
    }
}
