/*
 * Per-file outcome: new, upgraded, deleted, or none.
 */
namespace Melsatia.Installer
{
    /// <summary>
    /// file status
    /// </summary>
    public enum FileStatus
    {     
        NEW ,
        UPGRADE,
        DELETED,
        NONE

    };
}
