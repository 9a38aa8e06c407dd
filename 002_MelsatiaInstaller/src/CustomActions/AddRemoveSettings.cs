/*
 * Registers and removes the product's machine-wide registry entries: an Add/Remove Programs
 * uninstall entry, a tracker key under HKLM\Software\MelsatiaInstall, and a .wpk file association
 * that opens files with MelsatiaClient.exe. DoProcessAction writes the three in that order and
 * stops at the first failure. UndoProcessAction first clears per-user keys in HKCU and in every
 * hive loaded under HKEY_USERS, then attempts all three removals whatever the earlier results.
 * Every step reports failure by logging and returning false rather than throwing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Melsatia.Installer.Utilities;
using System.Security.Principal;

namespace Melsatia.Installer.CustomActions
{
	/// <summary>
	/// Each helper takes a flag that chooses between writing (true) and deleting (false) one group
	/// of keys; the delete branches remove whole subtrees, so values added later under those keys
	/// are removed with no extra code.
	/// </summary>
	internal class AddRemoveSettings  : IAction
	{
		///<Summary>
		/// CreateEntry Creates the installer entry in the 'Control panel-Add/Remove Programs'
		/// It also sets the uninstall.exe which is called when an uninstall event is raised
		/// through add/remove programs.
		/// 
		/// InstallTrackerInfo: Install/ Uninstall tracking information
		/// 
		/// AddWpkInfo: Associates melsatiainstaller with .wpk files. Creates/deletes the extension and 
		/// registers the tracker exec to handle .wpk file extension.
		/// </Summary>

		private string message = "";

		public bool DoProcessAction()
		{

			message = InstallerResourceManager.Instance.GetResourceString("CreatingEntries");
			InstallerUI.Instance.IncrementProgressBarBy(10);
			// The && chain short-circuits: if the Add/Remove entry fails, neither the tracker key
			// nor the .wpk association is written.
			return CreateEntry(true)&&InstallTrackerInfo(true)&&AddWpkInfo(true);
		}

		public bool UpgradeProcessAction()
		{
			message = InstallerResourceManager.Instance.GetResourceString("CreatingEntries");
			// Reruns the install path, which overwrites existing values and adds its own 10 to the
			// progress bar, so an upgrade advances it by 20 in total.
			bool tempResult = this.DoProcessAction();
			// Runs even when tempResult is false; its own failures are only logged and never
			// change the returned result.
			UpdateRegistry();
			InstallerUI.Instance.IncrementProgressBarBy(10);
			return tempResult;
		}

		public bool UndoProcessAction()
		{
			message = InstallerResourceManager.Instance.GetResourceString("RemovingEntries");
			InstallerUI.Instance.SetlabelText(message);
			
			InstallerUI.Instance.IncrementProgressBarBy(10);
            this.CleanAllCURegistry();
			// Unlike DoProcessAction, each removal is stored in its own variable, so all three run
			// even when an earlier one fails.
			bool entryRemoved = this.CreateEntry(false);
			bool trackerRemoved = this.InstallTrackerInfo(false);
			bool wpkRemoved =  this.AddWpkInfo(false);
			if(entryRemoved && trackerRemoved && wpkRemoved)
				return true;
			return false;
		}

		/// The user's SID; Mono has none, so there the user's name stands in for it.
		private static string CurrentUser()
		{
			try { return WindowsIdentity.GetCurrent().User.Value; }
			catch (NotImplementedException) { return WindowsIdentity.GetCurrent().Name; }
		}

		private bool CreateEntry(bool add)
		{
			RegistryKey tempKey = null;
			RegistryKey uninstallKey = null;
			try
			{
				Status.Instance.Log.InfoLog("Trying to create ARP entry " + add);
				tempKey = Registry.LocalMachine;
				// Opened writable because the add branch creates a child under it and the remove
				// branch deletes one; if it is missing, it is created so the add branch has a
				// parent.
				tempKey = tempKey.OpenSubKey ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",true);
				if(tempKey==null)
				{
					tempKey = Registry.LocalMachine;
					tempKey = tempKey.CreateSubKey ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
				}
				if (add) 
				{
					int tempVar=1;
					uninstallKey = tempKey;
					// CreateSubKey opens an existing Melsatia key, so a reinstall overwrites its
					// values in place; the parent is closed at once because only the child is
					// written.
					tempKey = tempKey.CreateSubKey("Melsatia");
					uninstallKey.Close();
					tempKey.SetValue("DisplayName", "Melsatia");
					string exeUninstall = Path.Combine(Status.Instance.InstallDirectory,"Install.exe");
					// Example: with InstallDirectory C:\Melsatia and Partner abc this stores
					// C:\Melsatia\Install.exe -task=uninstall -partner=abc.
					exeUninstall = exeUninstall + " -task=uninstall -partner=" + Status.Instance.Partner;
					tempKey.SetValue("UninstallString", exeUninstall);
					// tempVar is an int, so these flags are stored as DWORD 1 rather than as
					// strings.
					tempKey.SetValue("NoModify", tempVar);
					tempKey.SetValue("NoRepair", tempVar);
					tempKey.SetValue("DisplayIcon", Path.Combine(Status.Instance.InstallDirectory,"melsatia.ico"));
					tempKey.SetValue("DisplayVersion", Status.Instance.Version);
					tempKey.SetValue("TargetDir", Status.Instance.InstallDirectory);
					tempKey.SetValue("Language", Status.Instance.Language);
					tempKey.SetValue("Type", "MultiUser");
					
					tempKey.SetValue("User", CurrentUser()); 
					
					tempKey.SetValue("Partner", Status.Instance.Partner);
					
				} 
				else 
				{
					// DeleteSubKeyTree throws when Melsatia is absent, so removing an entry that
					// was never created reaches the catch and returns false.
					tempKey.DeleteSubKeyTree("Melsatia");
				}
				tempKey.Close();
			}
			catch(Exception exc)
			{
				if(tempKey!=null)
					tempKey.Close();
				if(uninstallKey!=null)
					uninstallKey.Close();
				Status.Instance.Log.ErrorLog("An exception while handling entries in " + add + " mode. Exception :" + exc.Message);
				return false;
			}
			Status.Instance.Log.InfoLog("Done proceesing ARP entries in "+add+" mode.");
			return true;
		}
		private bool InstallTrackerInfo(bool install)
		{
			RegistryKey iKey = null;
			if(install)
			{
				try
				{
					Status.Instance.Log.InfoLog("Installing tracker information.");
					iKey = Registry.LocalMachine.CreateSubKey("Software\\MelsatiaInstall");
					iKey.SetValue("BuildTracker",ConsistencyManager.Instance.Tracker);
					iKey.SetValue("TargetDir", Status.Instance.InstallDirectory);
					iKey.SetValue("Version",Status.Instance.Version);
					// ShowWelcomePage is written only on a fresh install; for other statuses any
					// existing value is left as it was.
					if(Status.Instance.CurrentStatus==InstallStatus.INSTALL)
						iKey.SetValue("ShowWelcomePage","1");					
					iKey.Close();
				}
				catch(Exception exc)
				{
					Status.Instance.Log.ErrorLog("Error in processing trcker information :" + exc.Message);
					return false;
				}
				Status.Instance.Log.InfoLog("Finished installing tracker information: Success");
				return true;
			}
			try
			{
				Status.Instance.Log.InfoLog("Trying to delete tracker information");
				// A missing MelsatiaInstall key makes DeleteSubKeyTree throw; that case is logged
				// as info and returns false.
				iKey = Registry.LocalMachine.OpenSubKey("Software",true);
				iKey.DeleteSubKeyTree("MelsatiaInstall");
				iKey.Close();
			}
			catch(Exception exc)
			{
				if(iKey!=null)
					iKey.Close();
				Status.Instance.Log.InfoLog("Could not delete Tracker information :" + exc.Message);
				return false;
			}		
			Status.Instance.Log.InfoLog("Deleted tracker information from registry");
			return true;
		}

		private bool AddWpkInfo(bool add)
		{
			try
			{
				if(add)
				{
					RegistryKey extKey = Registry.ClassesRoot.CreateSubKey(".wpk");
					extKey.SetValue("",  "Melsatia.Webpack");
					extKey.Close();

					RegistryKey encKey = Registry.ClassesRoot.CreateSubKey("Melsatia.Webpack");
					encKey.SetValue("", "Melsatia Webpack");

					string exeCommand = @"shell\open\command";
					RegistryKey cmdKey = encKey.CreateSubKey(exeCommand);
					// The quoted exe path is followed by wpk="%L", which the shell fills with the
					// long path of the opened file.
					cmdKey.SetValue("", "\"" + Path.Combine(Status.Instance.InstallDirectory,"MelsatiaClient.exe") + @""" wpk=""%L"" ");
					cmdKey.Close();
					
					string melsatiaIcon = "DefaultIcon";
					RegistryKey iconKey = encKey.CreateSubKey(melsatiaIcon);
					iconKey.SetValue("",Path.Combine(Status.Instance.InstallDirectory,"melsatia.ico"));
					iconKey.Close();
					encKey.Close();
				}
				else
				{
					// If .wpk is missing this throws, the ProgID tree is not deleted, and the
					// method returns false.
					Registry.ClassesRoot.DeleteSubKey(".wpk");
					Registry.ClassesRoot.DeleteSubKeyTree("Melsatia.Webpack");
				}
			}
			catch(Exception exc)
			{
				Status.Instance.Log.ErrorLog("An exception while adding wpk entries in " + add + " mode. Exception :" + exc.Message);
				return false;
			}
			Status.Instance.Log.InfoLog("Done adding wpk entries in "+add+" mode.");
			return true;
		}



		private void CleanAllCURegistry()
		{
			string runSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
			RegistryKey key;

			// Remove from startup , runSubKey
			try
			{
				key = Registry.CurrentUser.OpenSubKey(runSubKey,true);
				// Passing false makes an absent value a no-op; a missing Run key leaves key null,
				// and the resulting exception is only logged.
				key.DeleteValue("melsatia",false);
				key.Close();
			}
			catch(Exception e)
			{
				Status.Instance.Log.ErrorLog("Error deleting startup entry:" + e.ToString());
			}

            //// Remove from all users key , melsatiaSubkey
			/// melsatiaSubkey = Software/MelsatiaInstall
			/// comparisonKey = Software
			string melsatiaSubkey = @"Software\MelsatiaInstall";
			string comparisonKey = @"Software";	
			// One name per loaded hive under HKEY_USERS, so this reaches other signed-in users'
			// Software keys and not only the current user's.
			string[] subKeys = Registry.Users.GetSubKeyNames();
			foreach(string subkey in subKeys)
			{
				/// try opening blah/subkey/softwarekey/melsatiaInstallkey      
				try
				{
					// Path.Combine joins registry paths here; on Windows it inserts a backslash,
					// giving <sid>\Software\MelsatiaInstall.
					string fileDepKey= Path.Combine(subkey,melsatiaSubkey);						
					key = Registry.Users.OpenSubKey(fileDepKey,true);
					if(key!=null)
					{
						/// try closing it.
						try
						{
							key.Close();
						}
						catch( Exception e)
						{
							Status.Instance.Log.ErrorLog("Unable to close regkey: " + e.ToString());
						}

						/// try Opening blah/subKey/softwarekey       
						try
						{
							fileDepKey = Path.Combine(subkey,comparisonKey);
							// Deleting needs a writable handle on the parent Software key; a hive
							// that fails is logged and the loop moves on to the next one.
							key = Registry.Users.OpenSubKey(fileDepKey,true);
							
							/// try deleting melsatia dependency keys
							if(key!=null)
								key.DeleteSubKeyTree("MelsatiaInstall");
						}
						catch (Exception exce)
						{
							Status.Instance.Log.ErrorLog("Unable to delete melsatiaInstall key: " + exce.ToString());
						}
						finally
						{
							 try
							 {
								 if(key!=null)
									key.Close();
							 }
							 catch( Exception e)
							 {
								Status.Instance.Log.ErrorLog("Unable to close regkey: " + e.ToString());
							 }
						}
					}
				}
				catch(Exception e1)
				{
					Status.Instance.Log.ErrorLog("Error opening key: " + e1.ToString());
				}
			}
		}
		
		private void UpdateRegistry()
		{
			try
			{	
				try
				{
					// Runs only if the tracker key exists, which DoProcessAction creates unless
					// CreateEntry failed first; a missing key is skipped silently.
					RegistryKey iKey = Registry.LocalMachine.OpenSubKey("Software\\MelsatiaInstall",true);
					if(iKey!=null)
					{
						iKey.SetValue("ShowNewFeatures","1");
						iKey.Close();
					}
				}
				catch (Exception exc)
				{
					Status.Instance.Log.ErrorLog("Could not update registry information :" + exc.Message);
				}



				if(Status.Instance.Type==InstallerVersion.MSI)
				{
					/// Remove the upgrade flag if it exists.
					RegistryKey iKeys = Registry.CurrentUser.OpenSubKey (@"Software\MelsatiaInstall\UpgradeOn");
					if (iKeys!= null)
					{
						// The existence check used a read-only handle, so a second, writable
						// handle on the parent is opened for the delete.
						iKeys.Close();
						RegistryKey fKey = Registry.CurrentUser;
						fKey = fKey.OpenSubKey(@"Software\MelsatiaInstall",true);
						fKey.DeleteSubKeyTree("UpgradeOn");
						fKey.Close();
					}
				}
							
			}
			catch (Exception exc)
			{
				Status.Instance.Log.ErrorLog("Could not update registry information :" + exc.Message);
			}
			
		}
	}
}
