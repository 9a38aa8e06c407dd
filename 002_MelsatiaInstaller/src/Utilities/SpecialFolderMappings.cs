/*
 * Builds a fixed table when constructed that maps a few keys to folders named Melsatia under the
 * user's application-data and TEMP directories, or to plain request names. GetMapping looks keys
 * up by exact, case-sensitive match.
 */
using System;
using System.Collections.Generic;

namespace Melsatia.Installer.Utilities
{
    public class SpecialFolderMappings
    {

        Dictionary<string, string> mapping = null;
        
        public SpecialFolderMappings()
        {
            mapping = new Dictionary<string, string>();
            
            
            
            mapping.Add("APPDATA", System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Melsatia"));
            // If the TEMP environment variable is unset, Path.Combine receives null and throws, so
            // construction fails.
            mapping.Add("TEMP", System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), "Melsatia"));
            mapping.Add("PACK_REQUEST", "get-install-time-packs");
            mapping.Add("INSTALLFILE_REQUEST", "installfile.php");
            mapping.Add("LANGUAGERESOURCES", System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), 
                "Melsatia"), "LanguageResources"));

        }

        public string GetMapping(string key)
        {
            if (mapping.ContainsKey(key))
                return mapping[key];
            // An unknown key returns an empty string instead of throwing, so callers must test for
            // empty.
            return string.Empty;
        }

    }
}
