/*
 * Runs rdsrunasuser.exe under mono as a child process, with stub commands placed first on PATH,
 * and checks its output and exit code. Each case passes user, password, domain and a target, and
 * expects a line that starts with the command that was started, followed by " (user ".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class RdsRunAsUserTests
    {
        // "Secret#1" in the scheme of stubs/ClientAuthHandler.c, made by the README's command.
        const string EncryptedPassword = "2101105f1600425f";

        [Theory]
        [InlineData("cmd.exe /C nslookup.exe", "someuser", "plain", "WORKGROUP", @"C:\Windows\System32\nslookup.exe", "X")]
        [InlineData("cmd.exe /C nslookup.exe", "someuser", EncryptedPassword, "WORKGROUP", @"C:\Windows\System32\nslookup.exe")]
        [InlineData("control.exe firewall.cpl", "someuser", "plain", "WORKGROUP", "firewall.cpl", "X")]
        [InlineData("cmd.exe /C cleanmgr.exe /sagerun:1000", "someuser", "plain", "WORKGROUP", @"C:\Windows\sagerun", "X")]
        public void StartsTheCommandThroughCmdOrControl(string started, params string[] args)
        {
            (string output, int exitCode) = Run(args);
            Assert.StartsWith(started + " (user ", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void NothingStartsForThreeArgumentsOrAPasswordThatDoesNotDecrypt()
        {
            // With only three arguments nothing is printed and the exit code is 0.
            Assert.Equal(("", 0), Run("someuser", EncryptedPassword, "WORKGROUP"));
            // A password that does not decrypt prints nothing and exits with 1.
            Assert.Equal(("", 1), Run("someuser", "not-encrypted", "WORKGROUP", @"C:\Windows\System32\nslookup.exe"));
        }

        static (string, int) Run(params string[] args)
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string stubs = Path.GetFullPath(Path.Combine(here, "../../../../stubs/bin"));
            // Each argument is quoted so that values containing spaces reach the program whole.
            string arguments = string.Join(" ", new[] { Path.Combine(here, "rdsrunasuser.exe") }.Concat(args).Select(a => "\"" + a + "\""));
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // ':' is the Unix PATH separator; putting the stubs first makes them win over real
            // commands.
            start.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }
    }
}
