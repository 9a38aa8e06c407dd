/*
 * States a file can pass through, from not downloaded to verified, installed, finished, failed or
 * rolled back.
 */
namespace Melsatia.Installer
{
    /// <summary>
    /// status to be used in filemaps
    /// status of files in Filemap will be used to ascertain if download was attempted
    /// verified on succesful downlaod
    /// </summary>
    public enum DownloadStatus
    { 
        NOTDOWNLOADED,
        DOWNLOADED,
        VERIFIED,
        NONE ,
        FAILED,
        INVALID,
        INSTALLED,
        FINISHED,
        ROLLBACKED
    };

}
