using System;
using System.IO;
using System.Security.Principal;

namespace Melsatia.Installer.Utilities
{
    /// <summary>
    /// Helpers shared by the installer: update server addresses, the installer's small dialogs,
    /// and file copying, unzipping and hashing.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Address of a file on the update server, e.g. Version.txt.
        /// </summary>
        public static string GetFileUrl(string file)
        {
            return ConsistencyManager.Instance.UpdateServer + file;
        }

        /// <summary>
        /// Address of the request that answers InstallFiles.xml for this installation, gzipped
        /// when compressed is true.
        /// </summary>
        public static string GetInstallFileUrl(bool compressed)
        {
            return GetRequestUrl("INSTALLFILE_REQUEST") + "&compressed=" + (compressed ? "true" : "false");
        }

        /// <summary>
        /// Address of the request that answers content.xml, the packs to fetch at install time.
        /// </summary>
        public static string GetContentXMLDownloadUrl()
        {
            return GetRequestUrl("PACK_REQUEST");
        }

        private static string GetRequestUrl(string request)
        {
            return ConsistencyManager.Instance.RealUpdateServer + Status.Instance.specialFolder.GetMapping(request)
                + "?version=" + Uri.EscapeDataString(Status.Instance.Version)
                + "&lang=" + Uri.EscapeDataString(Status.Instance.Language)
                + "&partner=" + Uri.EscapeDataString(Status.Instance.Partner);
        }

        public static void ShowDownloadFailure()
        {
            ShowSingleButtonSmallDialog("SpiCaption", "CheckNetworkConnections", "Ok");
        }

        /// <summary>
        /// Shows a SmallDialog with one button; the arguments are resource keys.
        /// </summary>
        public static void ShowSingleButtonSmallDialog(string captionKey, string textKey, string buttonKey)
        {
            if (!InstallerUI.Instance.ShowUI)
                return;
            SmallDialog dialog = new SmallDialog();
            dialog.SetVariables(InstallerResourceManager.Instance.GetResourceString(captionKey),
                                InstallerResourceManager.Instance.GetResourceString(textKey),
                                InstallerResourceManager.Instance.GetResourceString(buttonKey), "");
            dialog.ShowDialog();
        }

        public static void CopyDirectory(string source, string destination)
        {
            new Actions(null).CopyDirectory(source, destination);
        }

        /// <summary>
        /// Un-gzips source into destination; false when the source is no gzip stream.
        /// </summary>
        public static bool Decompress(Stream source, Stream destination)
        {
            return FileFetcher.Decompress(source, destination);
        }

        /// <summary>
        /// Upper-case hex MD5 of a file, or an empty string when it does not exist.
        /// </summary>
        public static string GetHashOfFile(string path)
        {
            return FileFetcher.GetHashOfFile(path);
        }

        public static bool isAnAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
