using System;
using System.Collections;

using Melsatia.Installer;

namespace Melsatia.Installer
{
	public class InstallerArgs
	{
		private Hashtable argTable;

		public InstallerArgs()
		{
			argTable = new Hashtable();
			setArg("mode", "ui");
					
			setArg("task", "install");
			
			setArg("lang", "en-GB");
			setArg("partner", "GA"); //Default partner
							
		}

		/// <summary>
		/// Get the value of key if present.
		//  If key is not present, return empty string.
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public String getArg(String key)
		{
            if ( argTable.ContainsKey(key.Trim()) )
            
            return (String) argTable[key.Trim()];
            
			return(string.Empty);
		}

		/// <summary>
		/// Adds the key/value in the table. Replaces old value if
		/// key already exists.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void setArg(String key, String value)
		{
			try
			{
				//And now check whether this file already exists in the hashtable. If it
				//does, just replace what's there.

				key = key.Trim();
				if (argTable.ContainsKey(key))
				{
					//We already have this entry. Just replace the old object with the new
					//one.
					argTable[ key ] = value;
				}
				else
				{
					//We are seeing this object for the first time. Add to hashtable.
					argTable.Add(key, value);
				}			
			}
			catch(Exception e1)
			{
				Status.Instance.Log.ErrorLog("Could not add key: " + key + " err: " + e1.ToString() );
			}
		}


	}
}
