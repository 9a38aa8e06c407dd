namespace ICSharpCode.SharpZipLib.Tar
{
	/// <summary>
	/// The TarEntry delegate is invoked by the TarArchive on each entry in the archive.
	/// </summary>
	public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}
