/*
 * Loads a per-language resource library from beside the running assembly and builds one
 * ResourceManager over it. The manager is cached in the instance so later lookups reuse it. When
 * no language is given, en-GB is used.
 */
using System;
using System.Resources;
using System.Globalization;
using System.IO;
using System.Reflection;
namespace Melsatia.Installer
{
    public class InstallerResource
    {
        private CultureInfo _current = null;
        private string language = string.Empty;

        public InstallerResource(string language)
        {
            this.language = language;
        }

        public InstallerResource()
        {
            language = "en-GB";

        }

        public string CurrentLanguage
        {
            get
            {
                return this.language;
            }
        }

        /// <summary>
        /// Stays null while the library file is missing, so each call repeats the file check until
        /// a load succeeds.
        /// </summary>
        ResourceManager objResourceManager;
        public ResourceManager GetResource()
        {
            return GetResourceFrom("Melsatia.Installer", this.language);

        }

        public ResourceManager GetResourceFrom(string strResourceFile, string strLanguage)
        {
            // Once cached, this manager is returned whatever resource file or language a later
            // call passes.
            if (objResourceManager != null)
            {
                return objResourceManager;
            }
            try
            {
                //The executing assembly's location is the root directory
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                //Resources are stored in InstallerLanguages 
                dir = Path.Combine(dir, "InstallerLanguages");
                // For en-GB this gives <assembly
                // dir>\InstallerLanguages\en-GB\InstallerLib.resources.dll, and the base name
                // becomes Melsatia.Installer.Resources.en-GB.
                dir = Path.Combine(dir, strLanguage + "\\InstallerLib.resources.dll");

                strResourceFile = strResourceFile + ".Resources." + strLanguage;
                if (File.Exists(dir))
                {
                    objResourceManager = new ResourceManager(strResourceFile, Assembly.LoadFrom(dir));
                }
            }
            catch (Exception ex)
            {

                // Any path or load failure is rethrown as an ApplicationException, prefixed with
                // the app domain name and keeping only the inner message.
                throw new ApplicationException(AppDomain.CurrentDomain.FriendlyName + " :GetResource Unable to get Resource info\n" + ex.Message);
            }
            return objResourceManager;
        }
    }
}
