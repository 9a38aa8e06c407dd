/*
 * Holds one process-wide InstallerResourceManager for localized strings and objects. Its
 * ResourceManager is built on first access from the language held in Status, or from en-GB when that
 * language has no resource library, and string and object lookups then go through it.
 */
using System;
using System.Resources;
namespace Melsatia.Installer
{
    /// <summary>
    /// This is Singleton class which deals with getting the resource information for the all the localized strings
    /// </summary>
    public class InstallerResourceManager
    {
        private ResourceManager rm;
        private InstallerResource installerResource;
        private static InstallerResourceManager _self;

        protected InstallerResourceManager()
        {
            installerResource = new InstallerResource(Status.Instance.Language);
            rm = installerResource.GetResource();
            if (rm == null)
                rm = new InstallerResource().GetResource();
        }

        public static InstallerResourceManager Instance
        {
            get
            {
                // The lock ensures that concurrent first callers create only one instance; the
                // language is read at that moment and never again.
                lock (_syncRoot)
                {
                    if (_self == null)
                    {
                        _self = new InstallerResourceManager();
                    }
                }

                return _self;
            }
        }

        public string GetResourceString(string resourceString)
        {
            // rm is null only when neither the language nor en-GB has a resource library.
            return rm.GetString(resourceString);
        }

        public object GetObject(string objString)
        {

            return rm.GetObject(objString);
        }

        private static Object _syncRoot = new Object();
    }
}
