/*
 * Appends timestamped lines to a text file. Each log call opens the file in append mode, writes
 * one line, then closes it, so nothing holds the file between calls. All public log methods are
 * synchronized on the instance, and write errors are swallowed silently. The parameterless
 * constructor logs under %TEMP%\Melsatia\Logs\InstallerLogs\log.txt.
 */
namespace Melsatia.Installer
{
using System;

public class Logger
{
	/// <summary>
	/// Opening and closing once up front creates the log directory and checks the file can be
	/// opened.
	/// </summary>
	public Logger()
	{
		logPath = System.IO.Path.Combine( System.Environment.GetEnvironmentVariable("TEMP"),@"Melsatia\Logs\InstallerLogs\log.txt");
		networkLog= false;
		InitializeLogger();	
		Close();
	}
	public Logger(string path)
	{
		logPath = path;
		networkLog= false;
		InitializeLogger();
		Close();
	}
	/// <summary>
	/// Unlike the other constructors, this one does not touch the disk until the first log call.
	/// </summary>
	public Logger(string path,bool networkLog)
	{
		logPath = path;
		this.networkLog = networkLog;
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	private void InitializeLogger()
	{
		if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(logPath))) 
		{
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath));
		}
		try
		{
			// Passing true appends to any existing log instead of overwriting it. If opening
			// fails, writer keeps its previous instance, so the write below fails and is
			// swallowed.
			writer = new System.IO.StreamWriter(logPath,true);
		}
		catch(Exception)
		{
		}
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public void ErrorLog(string message)
	{
		InitializeLogger();
		// Produces lines such as "<local time> : ERROR :message"; the timestamp format follows the
		// current culture.
		string logMessage = System.DateTime.Now.ToString() + " : ERROR :" + message;
		try
		{
			writer.WriteLine (logMessage);
		}
		catch(Exception)
		{
		}
		LogToNetwork(message);
		Close();

	}
	
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public void InfoLog(string message)
	{
		InitializeLogger();
		string logMessage = System.DateTime.Now.ToString()+" : INFO :"+message;
		try
		{
			writer.WriteLine (logMessage);
		}
		catch(Exception)
		{
		}
		Close();

	}
	
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public void DebugLog(string message)
	{
		InitializeLogger();
		string logMessage = System.DateTime.Now.ToString()+" : DEBUG :"+message;
		try
		{
			writer.WriteLine (logMessage);
		}
		catch(Exception)
		{
		}
		Close();

	}
	
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public void Close()
	{
		if (writer!=null)
		{
			try
			{
				writer.Flush ();
				writer.Close ();
			}
			catch(Exception)
			{
			}
		}
	}
	private void LogToNetwork(string message)
	{
	}
	private bool networkLog = false;
	private System.IO.StreamWriter writer = null;
	private string logPath = string.Empty;

}
}
