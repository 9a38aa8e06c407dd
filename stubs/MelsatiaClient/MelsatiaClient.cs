/*
 * Stand-in for the Melsatia client, MelsatiaClient.exe, which is another program: not the real
 * client. It records each start in $TEMP/MelsatiaClient.log ("started", or "stopped" when it is
 * given STOP, as the installer does to shut the client down) with its working folder, and exits.
 */
using System;
using System.IO;

namespace Melsatia.Client
{
    public static class MelsatiaClient
    {
        public static void Main(string[] args)
        {
            string what = args.Length > 0 && args[0] == "STOP" ? "stopped" : "started";
            string log = Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath(), "MelsatiaClient.log");
            File.AppendAllText(log, what + " in " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
