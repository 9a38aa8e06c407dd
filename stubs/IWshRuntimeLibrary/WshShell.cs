/*
 * Stand-in for the Windows Script Host COM interop (IWshRuntimeLibrary), which exists only on
 * Windows. It is not the real library: a shortcut is kept as a small text file of Name=Value lines
 * at the shortcut's path, and CreateShortcut of an existing file reads those values back.
 */
using System.Collections.Generic;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string IconLocation { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal WshShortcut(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int index = line.IndexOf('=');
                    if (index > 0)
                        values[line.Substring(0, index)] = line.Substring(index + 1);
                }
            }
        }

        public string TargetPath { get { return Get("TargetPath"); } set { values["TargetPath"] = value; } }
        public string Arguments { get { return Get("Arguments"); } set { values["Arguments"] = value; } }
        public string IconLocation { get { return Get("IconLocation"); } set { values["IconLocation"] = value; } }
        public string WorkingDirectory { get { return Get("WorkingDirectory"); } set { values["WorkingDirectory"] = value; } }

        private string Get(string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : string.Empty;
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in values)
                lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(path, lines.ToArray());
        }
    }
}
