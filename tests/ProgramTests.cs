using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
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
            Directory.CreateDirectory(logFolder ? logDir : dir);
            if (winver != null)
            {
                File.WriteAllText(Path.Combine(dir, "winver.txt"), winver);
                File.WriteAllText(Path.Combine(dir, "services.txt"), services);
            }
            string output = "";
            for (int i = 0; i < runs; i++)
            {
                var info = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "../../../..", build, "bin/Debug/net48/ServiceChk.exe"));
                info.WorkingDirectory = dir;
                info.RedirectStandardOutput = true;
                info.Environment["MONO_IOMAP"] = "all";
                info.Environment["LANG"] = "C.UTF-8";
                using (Process process = Process.Start(info))
                {
                    output += process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string log = Path.Combine(logDir, "Err.log");
            string[] lines = File.Exists(log) ? File.ReadAllLines(log, Encoding.GetEncoding("Shift_JIS")) : new string[0];
            foreach (string line in lines)
            {
                Assert.Matches(@"^\d{4}年\d{1,2}月\d{2}日 \d{2}:\d{2}:\d{2} - ", line);
            }
            string after = winver == null ? null : File.ReadAllText(Path.Combine(dir, "services.txt")).Trim();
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
    }
}
