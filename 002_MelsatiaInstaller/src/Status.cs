/*
 * Keeps process-wide installation state in a lazily created singleton, together with the dotted
 * version type used to compare releases. The private constructor sets the install folder, the
 * free-space flag, the default language, the folder mappings and the logger. Init must run before
 * CurrentStatus, Type, Version or the uninstall properties hold anything useful. For installation,
 * Init reads the installer's own version and searches the registry for an existing installation,
 * first through the machine-wide uninstall key and then through a per-user install key tied to a
 * Windows Installer product code. It then settles on installing, doing nothing, or stopping when
 * an older version is present.
 */
using System;
using System.IO;
using Melsatia.Installer.Utilities;
using Microsoft.Win32;

namespace Melsatia.Installer
{
    /// <summary>
    /// Singleton Status class holds various properties about 
    /// status of the installation or uninstallation occuring  .
    /// </summary>
    public class Status
    {

        #region Member variables

        /// <summary>
        /// Status object
        /// </summary>
        private static object _obj = new object();
        /// <summary>
        /// singleton self referece
        /// </summary>
        private static Status _self = null;

        /// <summary>
        /// Uninstall string
        /// </summary>
        private string uninstallString = string.Empty;

        /// <summary>
        /// Installed Version
        /// </summary>
        private string installedVersion = string.Empty;

        /// <summary>
        /// current version
        /// </summary>
        private string currentVersion = string.Empty;

        /// <summary>
        /// Install directory
        /// </summary>
        private string installDir = string.Empty;

        /// <summary>
        /// uninstall file
        /// </summary>
        private string uninstallFile = string.Empty;

        /// <summary>
        /// arguments for uninstall file
        /// </summary>
        private string uninstallArguments = string.Empty;

        /// <summary>
        /// Windows Installer product code of a per-user installation, taken from the uninstall
        /// shortcut's arguments or from productcode.txt in the target folder. MelsatiaStillPresent
        /// uses it, and it forms part of the msiexec uninstall command.
        /// </summary>
        private string productcode = string.Empty;
        
        /// <summary>
        /// install status
        /// </summary>
        private InstallStatus _install;

        /// <summary>
        /// Installation version
        /// </summary>
        private InstallerVersion _installVersion;

        /// <summary>
        /// installed client version object
        /// </summary>
        private ClientVersion installedClient;

        /// <summary>
        /// current client version
        /// </summary>
        private ClientVersion currentClient;

        /// <summary>
        /// language
        /// </summary>
        private string language = string.Empty;

        /// <summary>
        /// OS setting for language
        /// </summary>
        private string osLanguage = string.Empty;

        /// <summary>
        /// partner provider
        /// </summary>
        private string _partner = string.Empty;

        /// <summary>
        /// Name of the HKEY_USERS subkey, a user's security identifier, under which the per-user
        /// install key was found; empty when none was found.
        /// </summary>
        private string melsatiaInUser = string.Empty;

        /// <summary>
        /// flag for sufficient space
        /// </summary>
        private bool isDriveFree = false;

        /// <summary>
        /// folders in the system which can be configured
        /// </summary>
        public SpecialFolderMappings specialFolder;

        /// <summary>
        ///  Logger handler object
        /// </summary>
        private Logger logger;

        #endregion

        #region Constructor
        /// <summary>
        /// private constructor. Processes the current installed 
        /// status.
        ///  </summary>
        private Status()
        {
            // The install folder must be set first, because HasFreeSpaceOnDrive takes the drive
            // from its first character.
            installDir = GetInstallDir();
            isDriveFree = HasFreeSpaceOnDrive();
            // Default language, which may later be replaced through Language; the archive handler
            // reads it to pick its file list.
            language = "en-GB";
            specialFolder = new SpecialFolderMappings();
            logger = new Logger();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Initialize vars
        /// </summary>
        /// <param name="uninstall"></param>
        public void Init(bool uninstall)
        {
            // Recomputed so that Init uses the same Program Files path as the constructor.
            installDir = GetInstallDir();

            if (uninstall)
            {
                // The status is set to REMOVE before GetCurrentVersion runs, because only then
                // does it read Version.txt from the install folder instead of the installer's own
                // copy.
                this._install = InstallStatus.REMOVE;
                InstallerUI.Instance.ShowMessage("Remove");
                uninstallString = GetUninstallString();
                currentVersion = GetCurrentVersion();
            }
            else
            {
                currentVersion = GetCurrentVersion();
                // Without a version for the installer there is nothing to compare, so the download
                // failure is shown and Init throws.
                if(currentVersion == string.Empty)
                {
                    Log.InfoLog("Unable to fetch version");
                    Utilities.Utilities.ShowDownloadFailure();
                    throw new Exception("Version not found");
                }

                if (MelsatiaInstalled())
                {
                    // Versions are compared only when the registry gave an installed version;
                    // otherwise _install keeps whatever value it had.
                    if (!string.IsNullOrEmpty(installedVersion) && currentVersion != string.Empty)
                    {
                        
                        installedClient = new ClientVersion(installedVersion);
                        currentClient = new ClientVersion(currentVersion);
                        // Example: with "1.2.3" installed and installer "1.3.0", the installer is
                        // newer, so the UI closes, the old-version message is shown and Init
                        // throws to stop. Installed "1.3.0" with installer "1.3.0" gives NOACTION.
                        // So does installed "1.2" with installer "1.2.1", since versions with
                        // different part counts never compare as greater.
                        if (currentClient > installedClient)
                        {
                            this._install = InstallStatus.UPGRADE;
                            InstallerUI.Instance.Close();
                            string strOldVersionPresent = InstallerResourceManager.Instance.GetResourceString("OldVersionInstalled");
                            string strOldVersionCaption = InstallerResourceManager.Instance.GetResourceString("OldVersionCaption");
                            DialogForm.Instance.ShowMessageBox(strOldVersionPresent, strOldVersionCaption,InstallerResourceManager.Instance.GetResourceString("Ok"),String.Empty);
                            throw new Exception("Older Melsatia installed");
                        }
                        else
                            this._install = InstallStatus.NOACTION;
                    }
                }
                else
                    this._install = InstallStatus.INSTALL;

                InstallerUI.Instance.ShowMessage("Install");
            }
        }

        /// <summary>
        /// Uses the first character of the install folder as the drive name, for example "C" for a
        /// folder under C:\Program Files. It requires strictly more than 41943040 available bytes,
        /// and any failure, such as an unknown drive, gives false.
        /// </summary>
        private bool HasFreeSpaceOnDrive()
        {
            try
            {
                System.IO.DriveInfo driveInfo = new DriveInfo(installDir.Substring(0, 1));
                //check for free space on drive
                if ((driveInfo.AvailableFreeSpace > 41943040L))
                    return true;
            }
            catch (Exception ex)
            {
                Instance.Log.ErrorLog("HasFreeSpaceOnDrive: " + ex.ToString());

            }
            return false;
        }

        /// <summary>
        /// Checks if Melsatia is still present
        /// </summary>
        /// <returns></returns>
        public bool MelsatiaStillPresent()
        {
            // The machine-wide uninstall key is named by the product code for a Windows Installer
            // installation and by the fixed product name otherwise.
            string subKeyName = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            if (Type == InstallerVersion.MSI)
            {
                subKeyName += productcode;
            }
            else
            {
                subKeyName += "Melsatia";
            }
            try
            {
                Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyName);
                // No uninstall key means the product is gone. The current user's per-user install
                // key is then deleted as a leftover, ignoring any failure, and false is returned.
                if (subKey == null)
                {
                    //Remove the entry of in the user profile at HKCU/Software/MelsatiaInstall
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\MelsatiaInstall");
                    try
                    {
                        if (key != null)
                        {
                            key.Close();
                            // Reopened on the parent with write access, since the first handle was
                            // read-only and a subtree is deleted through its parent.
                            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software", true);
                            key.DeleteSubKeyTree(@"MelsatiaInstall");
                            key.Close();
                        }
                    }
                    catch (Exception)
                    {
                        //No code required here
                    }

                    return false;
                }

                subKey.Close();
                return true;
            }
            catch (Exception)
            {
                // A registry error while opening the key is treated as the product still being
                // present.
                return true;
            }
        }

        /// <summary>
        /// Checks whether a melsatia installation is present
        /// </summary>
        /// <returns></returns>
        private bool MelsatiaInstalled()
        {
            // Fills in the installed version, the installation type and the uninstall command, and
            // returns true when an installation is found. The machine-wide uninstall key is tried
            // first. If it is missing or reading it throws, the first user hive holding a per-user
            // install key is examined instead. Returns false when neither path finds a complete
            // installation.
            string subKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia";
            string installKeyPath = @"Software\MelsatiaInstall";
            string installType = string.Empty;
            try
            {
                Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyPath);
                // This install key is read from HKEY_LOCAL_MACHINE; its presence marks a
                // non-multiuser installation as machine-wide rather than single-user.
                Microsoft.Win32.RegistryKey userWideSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(installKeyPath);
                if (subKey != null)
                {
                    installType = subKey.GetValue(@"Type") as string;
                    // A missing Type value becomes an empty string, so it counts as not MULTIUSER.
                    if(installType==null)
                    {
                        installType = String.Empty;
                    }
                    if (installType != null)
                    {
                        if (installType.Trim().ToUpper() != @"MULTIUSER")
                        {
                            if (userWideSubKey == null)
                            {
                                this._installVersion = InstallerVersion.MELSATIASINGLEUSER;
                                // For a single-user installation, the owning user's hive name is
                                // recorded.
                                melsatiaInUser = this.GetCUMelsatiaInstall();
                            }
                            else
                            {
                                try
                                {
                                    userWideSubKey.Close();
                                }
                                catch{}

                                this._installVersion = InstallerVersion.MELSATIA;
                            }

                        }
                        else
                        {
                            if (userWideSubKey != null)
                                userWideSubKey.Close();
                            this._installVersion = InstallerVersion.MELSATIA;
                        }
                    }
                    else
                    {
                        this._installVersion = InstallerVersion.MELSATIA;
                    }

                    installedVersion = subKey.GetValue(@"DisplayVersion") as string;	
                    uninstallString = subKey.GetValue(@"UninstallString") as string;						
                    // Splits the uninstall command at its first ".exe". For example,
                    // C:\P\remove.exe /S gives the file C:\P\remove.exe and the arguments " /S",
                    // which become " /S false" for single-user and " /S -mode=silent" otherwise. A
                    // command without ".exe", or a missing UninstallString, throws here; the catch
                    // logs it and the per-user path below runs.
                    uninstallFile = uninstallString.Substring(0, uninstallString.IndexOf(@".exe"));
                    uninstallFile += @".exe";
                    uninstallArguments = uninstallString.Substring(uninstallFile.Length);
                    /// If not a multiuser installation, 
                    /// powerup the uninstall executable and pass "false" as a command 
                    /// line argument as final argument.
                    if (this._installVersion == InstallerVersion.MELSATIASINGLEUSER)
                        uninstallArguments += @" false";
                    else if (this._installVersion == InstallerVersion.MELSATIA)
                        uninstallArguments += @" -mode=silent";

                    subKey.Close();
                    return true;

                }
                else if (userWideSubKey != null)
                    userWideSubKey.Close();
            }
            catch (Exception ex)
            {
                Instance.Log.ErrorLog("Error in MelsatiaInstalled: " + ex.ToString());
            }
                // Reached when the machine-wide key is absent or reading it failed.
                try
                {
                    
                    string cuSid = GetCUMelsatiaInstall();
                    Microsoft.Win32.RegistryKey userKey;
                    
                    // With no matching hive, cuSid is empty and Path.Combine leaves only the key
                    // path, which is then looked up directly under HKEY_USERS.
                    userKey = Microsoft.Win32.Registry.Users.OpenSubKey(Path.Combine(cuSid, installKeyPath));
                    if (userKey != null)
                    {
                        string path = userKey.GetValue("TargetDir") as string;
                        installedVersion = userKey.GetValue(@"Version") as string;
                        userKey.Close();
                        
                        // A version without a target folder: the product code is read from the
                        // uninstall shortcut in the Programs menu, taking its arguments from the
                        // first "{" onward, so "/x {A1}" gives "{A1}". Arguments with no "{" make
                        // Substring throw, which is logged and returns false.
                        if (path == null && installedVersion != null)
                        {

                            IWshRuntimeLibrary.WshShellClass wsh = new IWshRuntimeLibrary.WshShellClass();
                            string shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                            shortcutPath = Path.Combine(shortcutPath, "Melsatia");
                            shortcutPath = Path.Combine(shortcutPath, "Uninstall Melsatia.lnk");

                            try
                            {
                                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(shortcutPath);
                                string shortcutArguments = shortcut.Arguments;
                                int iStart = shortcutArguments.IndexOf("{");
                                productcode = shortcutArguments.Substring(iStart);
                            }
                            catch (Exception ex)
                            {
                                logger.ErrorLog("Error reading product code :" + ex.ToString());
                                return false;
                            }

                        }
                        else if (path == null && installedVersion == null)
                        {
                            try
                            {
                                userKey = Microsoft.Win32.Registry.Users.OpenSubKey(Path.Combine(cuSid, @"Software"), true);
                                userKey.DeleteSubKeyTree(@"MelsatiaInstall");
                                userKey.Close();
                                return false;
                            }
                            catch(Exception)
                            {
                                return false;
                            }
                        }

                        // A target folder takes precedence and supplies the product code from its
                        // productcode.txt.
                        if (path != null)
                        {
                            productcode = this.GetProductCode(path);
                        }
                        
                        // The product code counts only if a machine-wide uninstall entry of that
                        // name exists. The uninstall then runs through msiexec from the system
                        // folder with /passive and /x followed by the code.
                        if (productcode != string.Empty)
                        {
                            string productEntryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productcode;

                            Microsoft.Win32.RegistryKey productEntry;
                            try
                            {
                                productEntry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(productEntryPath);
                            }
                            catch (Exception)
                            {
                                return false;
                            }

                            if (productEntry != null)
                            {
                                uninstallFile = System.IO.Path.Combine(Environment.SystemDirectory, @"msiexec.exe");
                                uninstallArguments = @" /passive /x" + productcode;
                                uninstallString = System.IO.Path.Combine(Environment.SystemDirectory, @"msiexec.exe") + " /passive /x" + productcode;
                                this._installVersion = InstallerVersion.MSI;
                                melsatiaInUser = cuSid;
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;

                    }	/// Software\MelsatiaInstall key is not present
                    else
                    {
                        return false;
                    }
                }

                catch (Exception ex)
                {
                    Instance.Log.ErrorLog(ex.ToString());
                }
			
            return false;
        }

        /// <summary>
        /// Goes through the HKEY_USERS subkeys in the order the registry lists them and returns the
        /// name of the first one that contains the per-user install key, or an empty string. A hive
        /// that cannot be opened is logged and skipped.
        /// </summary>
        private string GetCUMelsatiaInstall()
        {
            string installKeyPath = @"Software\MelsatiaInstall";
            string[] cuSids = Microsoft.Win32.Registry.Users.GetSubKeyNames();

            Microsoft.Win32.RegistryKey subKeyCU;
            foreach (string s in cuSids)
            {
                try
                {
                    subKeyCU = Microsoft.Win32.Registry.Users.OpenSubKey(Path.Combine(s, installKeyPath));
                    if (subKeyCU != null)
                    {
                        subKeyCU.Close();
                        return s;
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorLog("Unable to close registry key while checking for MSI :" +ex.ToString());
                }
            }
            return string.Empty;

        }
        /// <summary>
        /// Returns the default install directory
        /// </summary>
        /// <returns>string installation directory</returns>
        private string GetInstallDir()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Falls back to the ProgramFiles environment variable when the special-folder lookup
            // returns an empty string; the result is also written into installDir.
            installDir = System.IO.Path.Combine(programFiles != string.Empty ? programFiles : Environment.GetEnvironmentVariable("ProgramFiles"), @"Melsatia");
            return installDir;
        }

        /// <summary>
        /// Retrievs the Uninstall string from the registry
        /// </summary>
        /// <returns></returns>
        private string GetUninstallString()
        {
            string uninstallString = string.Empty;
            try
            {
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia\");
                if (rk != null)
                {
                    // A missing value yields null rather than an empty string; any registry error
                    // is swallowed and gives the empty string.
                    uninstallString = rk.GetValue(@"UninstallString") as string;
                    rk.Close();
                return uninstallString;
                }
            }
            catch(Exception)
            {}
            return uninstallString;
        }

        /// <summary>
        /// Returns the trimmed first line of productcode.txt in the given folder. It returns an
        /// empty string when the folder or file is missing, the file is empty, or reading fails.
        /// </summary>
        private string GetProductCode(string path)
        {
            string strRetVal = string.Empty;

            if (Directory.Exists(path) && File.Exists(Path.Combine(path, "productcode.txt")))
            {
                try
                {
                    using (StreamReader reader = new StreamReader(Path.Combine(path, "productcode.txt")))
                    {
                        strRetVal = reader.ReadLine() ?? string.Empty;
                        strRetVal = strRetVal.Trim();
                        reader.Close();
                    }
                }
                catch(Exception ex)
                {
                    logger.ErrorLog("Error reading product code :" + ex.ToString());
                }
            }
            return strRetVal;

        }

        /// <summary>
        /// Returns the version that melsatia installer bears
        /// </summary>
        /// <returns>valid version</returns>
        private string GetCurrentVersion()
        {
            string version = string.Empty;
            string fileName = "";
            // On removal the version comes from the installed copy. Otherwise it comes from
            // Version.txt in the current directory, or, when no local file exists, from a copy
            // fetched from the URL that Utilities.GetFileUrl builds.
            if(_install == InstallStatus.REMOVE)
            {
                fileName = Path.Combine(Instance.InstallDirectory, "Version.txt");
            }
            else
            {
                if (!File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Version.txt")))
                {
                    FileFetcher fetcher = new FileFetcher();
                    fileName = fetcher.FetchFile(Utilities.Utilities.GetFileUrl("Version.txt"));
                    
                }
                else
                {
                    fileName = Path.Combine(Directory.GetCurrentDirectory(), "Version.txt");
                }
                
            }

            try
            {
                // Only the trimmed first line is used. A missing or unreadable file is logged and
                // gives an empty string, which Init treats as a failure when installing.
                StreamReader reader = new StreamReader(fileName);
                version = reader.ReadLine() ?? string.Empty;
                version = version.Trim();
                reader.Close();

            }
            catch (Exception ex)
            {
                Instance.Log.ErrorLog(ex.ToString());
            }
            return version;
        }

        #endregion Private methods

        #region Public methods


        /// <summary>
        /// Gets the current status of installation.
        /// </summary>
        public InstallStatus CurrentStatus
        {
            get
            {
                // Set only by Init; before Init it holds the enum's default value.
                return _install;
            }
        }

        /// <summary>
        /// Language properties
        /// </summary>
        public string Language
        {
            get
            {
                // Starts as "en-GB" from the constructor.
                return language;
            }
            set
            {
                language = value;
            }

        }

        /// <summary>
        /// Partner Provider Id
        /// </summary>
        public string Partner
        {
            get
            {
                return _partner;
            }
            set
            {
                _partner = value;
            }
        }


        public string MelsatiaInUser
        {
            get
            {
                return melsatiaInUser;
            }
        }

        /// <summary>
        /// Gets or sets the operating system language
        /// </summary>
        public string OSLanguage
        {
            get
            {
                // Empty until the archive handler stores the language of the file list it used;
                // the content installer builds its content file name from it.
                return osLanguage;
            }
            set
            {
                osLanguage = value;
            }
        }
        /// <summary>
        /// Logger object
        /// </summary>
        public Logger Log
        {
            get
            {
                return logger;
            }
            // Replacing the logger affects every later log call made through Status.Instance.Log.
            set
            {
                logger = value;
            }
        }

        /// <summary>
        /// Installation is possible or not
        /// </summary>
        public bool IsDriveFree
        {
            get
            {
                // Computed once when the singleton is created and not refreshed afterwards.
                return isDriveFree;
            }
        }

        /// <summary>
        /// Uninstall file
        /// </summary>
        public string UninstallFile
        {
            get
            {
                return uninstallFile;
            }
        }
        /// <summary>
        /// Uninstall argument
        /// </summary>
        public string UninstallArguments
        {
            get
            {
                return uninstallArguments;
            }
        }

        /// <summary>
        /// Uninstall string
        /// </summary>
        public string UninstallString
        {
            get
            {
                return uninstallString;
            }
        }

        /// <summary>
        /// Installation path
        /// </summary>
        public string InstallDirectory
        {
            get
            {
                // Always the Program Files based folder, even when an existing installation was
                // found through the registry.
                return installDir;
            }
        }


        /// <summary>
        /// Type of installation
        /// </summary>
        public InstallerVersion Type
        {
            get
            {
                // Set only by MelsatiaInstalled; until then it holds the enum's default value.
                return _installVersion;
            }
        }

        /// <summary>
        /// Version of the installtion
        /// </summary>
        public string Version
        {
            get
            {
                // The installer's own version, or on removal the version of the installed copy.
                return currentVersion;
            }
        }

        #endregion Public methods

        #region Singleton methods
        /// <summary>
        /// singleton Instance function
        /// </summary>
        public static Status Instance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops a second thread that also saw null from building
                // another instance.
                if(_self == null)
                {
                    lock(_obj)
                    {
                        if(_self == null)
                        {
                            _self = new Status();
                        }
                    }
                }
                return _self;
            }
        }
        #endregion Singleton methods
    }

    /// <summary>
    /// Client Version
    /// </summary>
    public class ClientVersion
    {
        /// <summary>
        /// Major version of the client
        /// </summary>
        private long _majorVersion;
        /// <summary>
        /// minor version of the client
        /// </summary>
        private long _minorVersion;
        /// <summary>
        /// build number of client
        /// </summary>
        private long _buildNumber;
        /// <summary>
        /// revision of the build
        /// </summary>
        private long _revision;
        /// <summary>
        /// platform architecture
        /// </summary>
        private string _platform = string.Empty;

        /// <summary>
        /// Number of dot-separated parts in the version string; both comparison operators require
        /// the counts to be equal.
        /// </summary>
        private int _length;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="version">any string format version</param>
        public ClientVersion(string version)
        {
            // An empty string is read as 0.0.0, three parts of zero; a null string throws.
            if(version.Equals(""))
            {
                version="0.0.0";
            }
            string[] components = version.Split(new char[] {'.'});
            _length = components.Length;
            // A single part such as "5" leaves every number at zero with Length 1.
            if(_length <=1 )		//no version number found through exception..do process..
                return;
            // A non-numeric part stops parsing where it occurs: "1.a.3" gives major 1 and leaves
            // minor and build at zero, while Length stays 3. Parts beyond the fourth count towards
            // Length but are not parsed. A value too large for long throws OverflowException,
            // which is not caught here.
            try
            {
                _majorVersion = long.Parse(components[0]);
                _minorVersion = long.Parse(components[1]);					
                if(_length >2)
                {
                    _buildNumber = long.Parse(components[2]);
                    
                }
                if(_length > 3 )
                {
                    _revision = long.Parse(components[3]);
                    
                }
            }
            catch(FormatException)
            {
                
            }
        }
        /// <summary>
        /// Major version accessor
        /// </summary>
        public long MajorVersion
        {
            get
            {
                return _majorVersion;
            }
        }
        /// <summary>
        /// Minor version accessor
        /// </summary>
        public long MinorVersion
        {
            get
            {
                return _minorVersion;
            }
        }

        /// <summary>
        /// Build number accessor
        /// </summary>
        public long BuildNumber
        {
            get
            {
                return _buildNumber;
            }
        }

        /// <summary>
        /// Revision accessor
        /// </summary>
        public long Revision
        {
            get
            {
                return _revision;
            }
        }

        /// <summary>
        /// version to compare
        /// </summary>
        public int Length
        {
            get
            {
                return _length;
            }
        }

        /// <summary>
        /// Greater than operator overload
        /// </summary>
        /// <param name="x">client version 1</param>
        /// <param name="y">client version 2</param>
        /// <returns>If the version x is greater than version y</returns>
        public static bool operator > (ClientVersion x , ClientVersion y)
        {
            // Versions with different part counts are never greater: "2.0" > "1.0.0" is false, and
            // so is the reverse.
            if(x.Length != y.Length)
                return false;
            // Compares major, then minor, then build and revision only as far as the version has
            // parts, all numerically, so "1.2.10" > "1.2.9" is true; equal versions give false.
            if(x.MajorVersion > y.MajorVersion)
                return true;
            else 
                if(x.MajorVersion == y.MajorVersion && x.MinorVersion > y.MinorVersion)
                return true;
            
            if(x.Length > 2)		//major.minor.build
                if(x.MajorVersion == y.MajorVersion && x.MinorVersion == y.MinorVersion && x.BuildNumber > y.BuildNumber)
                    return true;
            
            if(x.Length > 3)		//major.minor.build.revision
            {
                if(x.MajorVersion == y.MajorVersion && x.MinorVersion == y.MinorVersion && x.BuildNumber == y.BuildNumber && x.Revision > y.Revision)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Less than operator overload
        /// </summary>
        /// <param name="x">client version 1</param>
        /// <param name="y">client version 2</param>
        /// <returns>If the version x is less than version y</returns>
        public static bool operator < (ClientVersion x , ClientVersion y)
        {
            // Mirrors the greater-than test with the operands swapped, so for equal part counts x
            // < y holds exactly when y > x.
            if(x.Length != y.Length)
                return false;
            if(y.MajorVersion > x.MajorVersion)
                return true;
            else 
                if(y.MajorVersion == x.MajorVersion && y.MinorVersion > x.MinorVersion)
                return true;

            if(y.Length > 2)		//major.minor.build
                if(y.MajorVersion == x.MajorVersion && y.MinorVersion == x.MinorVersion && y.BuildNumber > x.BuildNumber)
                    return true;

            if(y.Length > 3)		//major.minor.build.revision
            {
                if(y.MajorVersion == x.MajorVersion && y.MinorVersion == x.MinorVersion && y.BuildNumber == x.BuildNumber && y.Revision > x.Revision)
                    return true;
            }
            return false;
        }

    }

}
