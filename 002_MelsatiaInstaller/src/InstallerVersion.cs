namespace Melsatia.Installer
{
    /// <summary>
    /// versions of installer which decide the paths to search the files in
    /// </summary>
    public enum InstallerVersion
    {
        /// <summary>
        /// not defined
        /// </summary>
        NULL,
        
        /// <summary>
        /// when launching installer from msi
        /// </summary>
        MSI,
        
        /// <summary>
        /// when installer is launched from website as a stub, network
        /// </summary>
        MELSATIA,

         /// <summary>
         /// local installer from cd
         /// </summary>
        MELSATIASINGLEUSER
    }
}
