/*
 * Adds or removes an inbound allow rule in Windows Firewall for the installed client program by
 * running netsh without a window and waiting for it to finish. Do and Upgrade add the rule, and
 * Undo deletes it by name. Every action returns true whatever netsh does, and a failure to start
 * netsh is only logged.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Melsatia.Installer.CustomActions
{
    class AddFirewallRuleAction:IAction
    {
        public bool DoProcessAction()
        {
            AddFirewallRule(true);
            return true;
        }

        public bool UpgradeProcessAction()
        {
            AddFirewallRule(true);
            return true;
        }

        public bool UndoProcessAction()
        {
            AddFirewallRule(false);
            return true;
        }

        private void AddFirewallRule(bool install)
        {

            // netsh is taken from the system folder rather than looked up on the search path.
            string netshFilePath= Environment.GetFolderPath(Environment.SpecialFolder.System);
            netshFilePath = Path.Combine(netshFilePath, "netsh.exe");
            Process netshProcess = new Process();
            netshProcess.StartInfo.FileName = netshFilePath;
            netshProcess.StartInfo.UseShellExecute = false;
            netshProcess.StartInfo.CreateNoWindow = true;
            // The rule names the client executable inside Status's install folder; the quotes keep
            // a path with spaces as one argument.
            string filePath = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");
            if (install)
                netshProcess.StartInfo.Arguments = "advfirewall firewall add rule name=MelsatiaClient dir=in action=allow program=\"" + filePath + "\" description=\"Melsatia Client Inbound\"";
            else
                netshProcess.StartInfo.Arguments = "advfirewall firewall delete rule name=MelsatiaClient";
            try
            {
                netshProcess.Start();
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Error adding rule for firewall : " + ex.Message);
                return;
            }
            // netsh's exit code is not read.
            netshProcess.WaitForExit();
            netshProcess.Close();
        }

    }
}
