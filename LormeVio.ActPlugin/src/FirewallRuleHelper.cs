/*
 * Asks the user whether to request a firewall rule after a failed dial and, on yes, runs the
 * configured command in an elevated PowerShell window. The return value tells the caller whether
 * to show its own message. It is false when no offer applies or the user declines, and true once
 * the request was started or its failure was already shown.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace LormeVio.ActPlugin
{
    internal static class FirewallRuleHelper
    {
        public static bool OfferFirewallRule(IWin32Window owner, BridgeDialResult result)
        {
            if (result == null || !result.OfferFirewallRule || string.IsNullOrWhiteSpace(result.FirewallRuleCommand))
            {
                return false;
            }

            string question =
                result.Message + Environment.NewLine + Environment.NewLine +
                "Die ACT!-Anbindung verwendet fest " + result.BridgeDisplayUrl + "." + Environment.NewLine +
                "Soll jetzt eine Windows-Firewall-Regel für Port 6061 angefragt werden?";

            DialogResult answer = MessageBox.Show(owner, question, "LormeVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes)
            {
                return false;
            }

            try
            {
                // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, which is what
                // Encoding.Unicode produces; this avoids quoting the command on the command line.
                string commandBase64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(result.FirewallRuleCommand));
                // The runas verb with shell execute requests elevation through UAC. If the user
                // cancels that prompt, Process.Start throws and the catch below runs.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + commandBase64,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Normal
                };

                Process.Start(startInfo);
                MessageBox.Show(
                    owner,
                    "Die Firewall-Regel wurde zur Ausführung angefragt. Bitte die UAC-Abfrage bestätigen und den Anruf danach erneut starten.",
                    "LormeVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                PluginLogger.Error("Firewall rule request failed.", ex);
                // Shows the command so it can be run by hand, and still returns true because the
                // user has been told about the failure.
                MessageBox.Show(
                    owner,
                    "Die Firewall-Regel konnte nicht automatisch angefragt werden." + Environment.NewLine + Environment.NewLine +
                    "PowerShell:" + Environment.NewLine +
                    result.FirewallRuleCommand,
                    "LormeVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return true;
            }
        }
    }
}
