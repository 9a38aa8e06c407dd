/*
 * Makes a fixed host name resolve to a fixed address by appending a line to the hosts file, unless
 * a DNS lookup already returns that address first. Only DoProcessAction does any work, so the line
 * stays after an upgrade or removal. It always returns true, and failures are only logged.
 */
using System;
using System.IO;
using Melsatia.Installer.Utilities;

namespace Melsatia.Installer.CustomActions
{
    /// <summary>
    /// Adds a host entry to the Host file in the 
    /// Hosts folder. This required to interact
    /// with the upgrade server
    /// </summary>
    class AddHostsEntry : IAction
    {
        public bool DoProcessAction()
        {
            Microsoft.Win32.RegistryKey subKey = null;
            string hostName = "my.updateserver.example";
            string ipaddress = "127.0.0.1";
            // Address and name are joined by whitespace, the layout of a hosts file line.
            string AddedHost = ipaddress + "  " + hostName;
            bool addHost = true;
            try
            {
                // A failed lookup, for example for an unknown name, is logged and leaves addHost
                // true, so the line is written.
                System.Net.IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(hostName);
                if (null !=  hostEntry 
                && null != hostEntry.AddressList 
                && hostEntry.AddressList.Length > 0
                && hostEntry.AddressList[0].ToString().Trim().Equals(ipaddress))
                {
                        addHost = false;
                        Status.Instance.Log.DebugLog("Already correct host entry successfully");
                }
            }
            catch(Exception ex)
            {
                Status.Instance.Log.DebugLog("Exception while checking hostentry: " + ex.Message);
            }
            if (addHost)
            {
                try
                {
                    // The hosts folder comes from the Tcpip DataBasePath registry value; GetValue
                    // expands environment variables in an expandable string value.
                    subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
                    string strHostFileDir = (string)subKey.GetValue(@"DataBasePath");
                    // Opened for appending; the blank line written first keeps the new entry on
                    // its own line when the file does not end with a line break. Each run that
                    // finds no match appends another copy.
                    TextWriter tw = new StreamWriter(Path.Combine(strHostFileDir, @"hosts"), true);
                    tw.WriteLine();
                    tw.WriteLine(AddedHost);
                    tw.Close();
                    subKey.Close();
                    Status.Instance.Log.DebugLog("Made host entry successfully");
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Error making the hosts entry " + ex.Message);
                    if (subKey != null)
                    {
                        subKey.Close();
                        subKey = null;
                    }
                }
            }
            return true;
        }

        public bool UpgradeProcessAction()
        {
            return true;
        }

        public bool UndoProcessAction()
        {
            return true;
        }
    }
}
