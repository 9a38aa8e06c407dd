using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Melsatia.Installer.Singleton
{
    /// <summary>
    /// Lets one holder of an instance name run at a time. The name is held by a lock on a file in
    /// the temporary folder, which other processes see on Windows and under Mono alike and which
    /// the system frees when the holder exits; holders within one process are kept in a table.
    /// </summary>
    public class SingleProgramInstance : IDisposable
    {
        private static readonly HashSet<string> heldNames = new HashSet<string>();
        private readonly string name;
        private FileStream lockFile;

        public SingleProgramInstance(string name)
        {
            this.name = name;
            lock (heldNames)
            {
                if (heldNames.Contains(name))
                    return;
                string path = Path.Combine(Path.GetTempPath(), "Melsatia-" + BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name))).Replace("-", "") + ".lock");
                try
                {
                    lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    lockFile.Lock(0, 1);
                    heldNames.Add(name);
                }
                catch (IOException)
                {
                    if (lockFile != null)
                        lockFile.Close();
                    lockFile = null;
                }
            }
        }

        public bool IsOwned
        {
            get { return lockFile != null; }
        }

        public void Dispose()
        {
            lock (heldNames)
            {
                if (lockFile == null)
                    return;
                lockFile.Unlock(0, 1);
                lockFile.Close();
                lockFile = null;
                heldNames.Remove(name);
            }
        }
    }
}
