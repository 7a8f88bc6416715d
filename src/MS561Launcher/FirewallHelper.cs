using System;
using System.Diagnostics;

namespace MS561Launcher
{
    /// <summary>
    /// Keeps Windows Firewall from blocking the launcher's requests to the update server.
    /// Both calls go through netsh and never throw: where netsh is missing or fails, or elevation is
    /// declined, CheckRules answers false, SetRules returns, and the update goes on.
    /// </summary>
    public static class FirewallHelper
    {
        private const string RuleName = "MS561Launcher";

        /// <summary>
        /// True when the firewall already holds the launcher's outbound allow rule for this program.
        /// </summary>
        public static bool CheckRules(string appPath)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{RuleName}\" dir=out verbose")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                using (Process process = Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // netsh exits with 1 when no rule has that name; the verbose listing names the
                    // program of each rule, so a rule for another launcher does not count.
                    return process.ExitCode == 0 && output.IndexOf(appPath, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the outbound allow rule for this program and waits for netsh to finish.
        /// </summary>
        public static void SetRules(string appPath)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("netsh",
                    $"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=allow program=\"{appPath}\" enable=yes")
                {
                    // Adding a rule needs administrator rights, so netsh asks for elevation.
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process process = Process.Start(startInfo))
                {
                    process?.WaitForExit();
                }
            }
            catch
            {
                // Elevation declined or netsh missing: the update goes on without the rule.
            }
        }
    }
}
