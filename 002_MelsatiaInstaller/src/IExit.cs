/*
 * Contract with one parameterless Exit method that returns nothing.
 */
namespace Melsatia.Installer
{
    public interface IExit
    {
        void Exit();
    }
}
