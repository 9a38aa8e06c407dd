// This file just needs to be included anywhere in the project
// for Status to be recognised.

namespace Melsatia.Installer
{
    /// <summary>
    /// Status of Integrity check
    /// </summary>
    public enum ConsistencyStatus { CONSISTENT, NONCONSISTENT };

}
