/*
 * Selects which IAction method ActionManager calls and the ID order; NOACTION and ERROR call none.
 */
namespace Melsatia.Installer
{
    /// <summary>
    /// status to be used in filemaps
    /// status of files in Filemap will be used to ascertain if the files are to be installed ,
    /// upgraded, deleted or left as is
    /// </summary>
    public enum InstallStatus
    { INSTALL, UPGRADE, 
        REMOVE,   // Not the same as Uninstall! 
        NOACTION,
        ERROR 
    };

}
