namespace Melsatia.Installer
{
    /// <summary>
    /// Interface for all file actions
    /// </summary>
    public interface IFileActions
    {
        /// <summary>
        /// sets the required data. 
        /// this method should cast the object depending on expected type
        /// for example DeleteAction expects a byte[] to be passed as an argument to write the new binary file
        /// </summary>
        /// <param name="o">data to be used ( really depends on type of action)</param>
        /// <returns></returns>
        bool SetArgument( string key , object o );

        /// <summary>
        /// proceeds with the action
        /// </summary>
        /// <returns></returns>
        bool Process();

        /// <summary>
        /// rewinds the action
        /// since this is just the interface, each action class will implement its own rewind
        /// </summary>
        /// <returns></returns>
        bool Rewind();
    }
}
