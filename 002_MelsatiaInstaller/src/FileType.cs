/*
 * Content kinds a file can be tagged with, plus NONE.
 */
namespace Melsatia.Installer
{
    /// <summary>
    /// File type
    /// </summary>
    public enum FileType
    { 
        BINARY,
        IMAGE,
        TEXT,
        HTML,
        XML,
        DLL,
        NONE
    };
}
