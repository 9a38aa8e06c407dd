/*
 * ActionManager creates implementers by type name and calls one method per mode.
 */
namespace Melsatia.Installer
{
    /// <summary>
    /// interface for action 
    /// </summary>
    public interface IAction
    {
        bool DoProcessAction();
        bool UpgradeProcessAction();
        bool UndoProcessAction();

    }
}
