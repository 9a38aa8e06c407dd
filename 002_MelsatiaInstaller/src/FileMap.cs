/*
 * Keeps the installer's file list as a table of FileMapEntry objects keyed by install path plus
 * name. The table is filled either by parsing an XML manifest of /InstallFiles/Files/file elements
 * or by deserializing a binary cache in the user's application-data folder. The install
 * constructor reuses that cache only if it was accessed recently and matches the running version;
 * otherwise it rebuilds from XML. Saving briefly adds a Version entry beside the entries and then
 * removes it. GenerateXMLFromMap writes the table back in the shape the parser reads, and
 * FileMapBinder limits the types the cache may deserialize into.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using Melsatia.Installer.Utilities;


namespace Melsatia.Installer
{
	public class FileMap
	{
		/// <summary>
		/// Fixed cache location used by the parameterless load and save methods and by ClearCache;
		/// the path overloads bypass it.
		/// </summary>
		private string FileSavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"FileList.bin");
		
		///Table wheich contains the mapping between filekeys and FileMapEntries
		private Hashtable fileHash; 
		/// <summary>
		/// Shared cursor for GetNextEntry, created lazily and replaced by Reset; changing the table
		/// after it exists makes its next MoveNext throw, so call Reset after any edit.
		/// </summary>
		private IDictionaryEnumerator enumerator;
		/// <summary>
		/// Starts true and is cleared only by a disk load whose stored version matches
		/// Status.Instance.Version; Loaded reports its inverse.
		/// </summary>
		private bool startAgain=true;
		private object syncObj = new object(); 
		private string version;
		public string InstallerVersion
		{
            get
			{
				return this.version;
			}
		}

		
		
		public int Length
		{
			get 
			{
				return this.fileHash.Count;
			}

		}

		public FileMap(string installfilexml,bool install)
		{
			this.version=Status.Instance.Version;
			if(install)
			{
				/// Load the filemap
				/// Check if the map exist
				if (File.Exists(this.FileSavePath))
				{
					DateTime fileLastTime = File.GetLastAccessTime(FileSavePath);
					DateTime timeNow      = DateTime.Now;
					// Day-of-year difference, used together with the year check: last access on
					// day 100 and today day 110 gives 10, so the cache is tried; day 120 gives 20,
					// so it is rebuilt; any change of year, even across New Year, forces a
					// rebuild.
					int      diff         = timeNow.DayOfYear - fileLastTime.DayOfYear;
					if ((fileLastTime.Year == timeNow.Year) && (diff>=0 && diff<15))
					
					{
						// LoadTableFromDisk logs its own errors and leaves startAgain true unless
						// the versions match, so a corrupt or outdated cache falls through to the
						// XML rebuild.
						try {this.LoadTableFromDisk();}
						catch (Exception) { startAgain= true;}
						
					}
				}
					

				if(startAgain)
				{
					// The rebuild starts from an empty table, which discards anything an outdated
					// cache load left behind.
					this.fileHash = new Hashtable();
					this.LoadFileMap(installfilexml);
				}

				InstallerUI.Instance.ShowMessage("Created flemap");
			}

		}

		public FileMap(string filename)
		{
			this.fileHash = new Hashtable();
			this.version=Status.Instance.Version;
			this.LoadFileMap(filename);
		}

		public FileMap()
		{
			this.fileHash = new Hashtable();
			this.version = Status.Instance.Version;
		}

		public bool Loaded
		{
			get 
			{
				return !this.startAgain;
			}
		}

		/// <summary>
		/// Mutates and returns the left operand: entries from two whose keys already exist in one
		/// are skipped, and the added entries are the same objects, not copies.
		/// </summary>
		public static FileMap operator + (FileMap one,FileMap two) 
		{	
			FileMapEntry[] list = two.GetAllFileMapEntries();
			foreach(FileMapEntry entry in list)
			{
				one.AddFileMapEntry(entry);
			}
			return one;
		}
		
		
		private void LoadFileMap(string installFiles)
		{
			XPathDocument doc;
			XPathNavigator nav;
			XPathExpression expr;
			XPathNodeIterator  itr = null;
			try
			{
				
				/// verify if the file exist. If not return.
				if(!File.Exists(installFiles))
					return;			
				

				// A missing manifest returns silently and an unparsable one is logged; in both
				// cases the table is left as it was.
				try
				{
					doc = new  XPathDocument(installFiles);
				}
				catch(Exception e)
				{
					// File is corrupt
					Status.Instance.Log.ErrorLog("InstallFiles.xml is corrupt :" + e.ToString());
					return;
				}

				
				nav = doc.CreateNavigator();
				expr = nav.Compile("/InstallFiles/Files/file");
				itr = nav.Select(expr);
				while(itr .MoveNext ())
				{
					XPathNavigator nodeNav = itr.Current.Clone();
					FileMapEntry entry;
					if ( nodeNav .HasChildren)
					{						
						XPathNodeIterator  _itrr = nodeNav.SelectChildren (XPathNodeType.Element);														
						// AddFileMapEntry keeps the first entry for each duplicate key. An
						// exception while reading one entry ends the loop in the catch below,
						// keeping only the entries added so far.
						entry = this.GetFileMapEntry(_itrr);
						if(entry!=null)				
							this.AddFileMapEntry(entry);
					}
				}
			}
			catch(Exception exc)
			{
				Status.Instance.Log.InfoLog ("Loaded Map exception: " + exc.ToString());
				InstallerUI.Instance.ShowMessage(" LOaded Map");
			}
		}

		private FileMapEntry GetFileMapEntry(XPathNodeIterator itrr)
		{
			FileMapEntry entry = new FileMapEntry();			
			// Children are matched by local name; unknown names are ignored and a repeated name
			// overwrites the earlier value.
			while(itrr.MoveNext()) 
			{
				switch(itrr.Current.LocalName )
				{
					case "Name":
						   entry.Name = itrr.Current.Value;
						   break;
					case "DownloadUrl":
						string Url = string.Empty;
						/// TO handle relative paths (for mac)
						if(itrr.Current.Value.StartsWith("/"))
						{
							Url = itrr.Current.Value.Substring(1);
						}
						else Url = itrr.Current.Value;
						Uri result=null;
						try
						{
							result= new Uri(Url);
						}
						catch(Exception)
						{
                          Status.Instance.Log.InfoLog("Not absolute url, appending path of updateserver"+Url);
							if(!Url.StartsWith("Local"))
							entry.DownloadUrl=Utilities.Utilities.GetFileUrl(Url);						
						}
						try
						{												
							if(result.IsAbsoluteUri)
								entry.DownloadUrl = Url;
							else
								entry.DownloadUrl=Utilities.Utilities.GetFileUrl(Url);		
						}
						catch(Exception )
						{
							/// Marker for local files which needs to be updated with a path which is
							/// not relative to the webserver. E.g Desktop icons
							if(Url.StartsWith("Local"))
								entry.DownloadUrl=Url;
							Status.Instance.Log.InfoLog("Malformed url.");
						}
						break;
					case "InstallPath":
						string installDir = itrr.Current.Value;
						// One leading backslash is dropped so that Path.Combine treats the value
						// as relative to InstallDirectory rather than as rooted.
						if(installDir.StartsWith("\\"))
							installDir=installDir.Substring(1);
						/// Handling  for special installpath. For eg , windows desktop
						if(installDir.StartsWith("$"))
						{
							// Traced for $Desktop$\Melsatia.lnk: tempStr becomes Desktop, fileName
							// skips the closing $ and the separator after it to give Melsatia.lnk,
							// and the folder name is resolved through specialFolder.GetMapping.
							// Without a closing $, IndexOf returns -1 and Substring throws.
							string tempStr = installDir.Substring(1);
							string fileName = tempStr ;
							tempStr = tempStr.Substring(0,tempStr.IndexOf("$"));
							fileName=fileName.Substring(fileName.IndexOf("$")+2);

							tempStr = Status.Instance.specialFolder.GetMapping(tempStr);
							entry.InstallPath = Path.Combine(tempStr,fileName);

						}
						else
							entry.InstallPath=Path.Combine(Status.Instance.InstallDirectory,installDir);            
						break;
					case "Type":
						// Comparisons are case-sensitive; any value other than these six words
						// leaves Type at NONE.
						if( itrr.Current.Value == "image" )
							entry.Type = FileType.IMAGE;
						if( itrr.Current.Value == "binary" )
							entry.Type = FileType.BINARY;
						if( itrr.Current.Value == "xml" )
							entry.Type = FileType.XML;
						if( itrr.Current.Value == "text" )
							entry.Type = FileType.TEXT;
						if( itrr.Current.Value == "html" )
							entry.Type = FileType.HTML;
						if( itrr.Current.Value == "dll" )
							entry.Type = FileType.DLL;
						break ;
					case "MD5":
						entry.HashMD5 = itrr.Current.Value;
						break;
					case "Version" :
						entry.Version = itrr.Current.Value;
						break;
					case "Compatible" :
						entry.Compatible = itrr.Current.Value;
						break;
					case "Status":						
						// The status words differ in case; any other value leaves Status at NONE.
						if( itrr.Current.Value == "new" )
							entry.Status = FileStatus.NEW;
						if( itrr.Current.Value == "Remove" )
							entry.Status=FileStatus.DELETED;
						if( itrr.Current.Value == "Upgrade" )
							entry.Status = FileStatus.UPGRADE;
						break ;
				}
			}
			return entry;
		}

		public bool AddFileMapEntry(FileMapEntry entry)
		{
			lock(syncObj) 
			{

				/// Check for the entry if already exists
				if(!this.fileHash.ContainsKey(entry.Key))			
				{
					/// DO nothing if already added. 
					this.fileHash.Add(entry.Key,entry);
					return true;
				}
				else
					return false;
			}
		}

		public bool RemoveFileMapEntry(FileMapEntry entry)
		{
			// Looks up by entry.Key as it is computed now, so an entry whose InstallPath or Name
			// changed after it was added is not found.
			if(this.fileHash.ContainsKey(entry.Key))			
			{
				this.fileHash.Remove(entry.Key);
				return true;
			}
			return false;
		}

		public bool RemoveFileMapEntry(string entryKey)
		{
			if(this.fileHash.ContainsKey(entryKey))			
			{
				this.fileHash.Remove(entryKey);
				return true;
			}
			return false;
		}

		public FileMapEntry [] GetAllFileMapEntries()
		{
			FileMapEntry[] dict=null;
			lock(fileHash)
			{
				try
				{
					dict = new FileMapEntry[this.fileHash.Count];
					this.fileHash.Values.CopyTo(dict,0);
				}
				catch(Exception )
				{
					dict = null;
					
				}
				
			}
				
			return dict;

		}

		public string [] GetAllKeys()
		{
			ArrayList list = new ArrayList(this.fileHash.Keys);
			return (string [])list.ToArray(typeof(string));
		}

		public FileMapEntry GetMapEntry(string key)
		{
			if(this.fileHash.ContainsKey(key))	
			{
				return (FileMapEntry)this.fileHash[key];
			}
			
			return null;
		}

		public FileMapEntry GetNextEntry()
		{
			if(enumerator==null) enumerator =  this.fileHash.GetEnumerator();
			if(enumerator.MoveNext())
				return enumerator.Value as FileMapEntry;
			else return null;
		}
		public void Reset()
		{
			enumerator =  this.fileHash.GetEnumerator();
		}

		public void LoadTableFromDisk()
		{
			try
			{
				using(Stream stream = File.Open(this.FileSavePath,FileMode.Open,FileAccess.Read))
				{
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Binder = new FileMapBinder();
					// The binder rejects any type outside FileMapBinder's list; the resulting
					// exception is logged below and the table is left unchanged.
					this.fileHash = (Hashtable) formatter.Deserialize(stream);	
				}

				/// check the build information
				string tempVer = (string)this.fileHash["Version"];
				// A cache saved without a Version entry yields null, which differs from any
				// non-null running version, so the cache counts as outdated.
				if(tempVer!=Status.Instance.Version)
				{
					this.startAgain=true;
				}
				else
				{
					this.startAgain=false;
				}
				// The version is kept beside the entries only on disk.
				this.fileHash.Remove("Version");
			}
			catch(Exception e)
			{
				Status.Instance.Log.ErrorLog("LoadtableFromDisk "+e.ToString());
			}
		}

		public void LoadTableFromDisk(string path)
		{
			try
			{
				using(Stream stream = File.Open(path,FileMode.Open,FileAccess.Read))
				{
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Binder = new FileMapBinder();
					this.fileHash = (Hashtable) formatter.Deserialize(stream);	
				}

				/// check the build information
				string tempVer = (string)this.fileHash["Version"];
				if(tempVer!=Status.Instance.Version)
				{
					this.startAgain=true;
				}
				else
				{
					this.startAgain=false;
				}
				this.fileHash.Remove("Version");
			}
			catch(Exception e)
			{
				Status.Instance.Log.ErrorLog(e.ToString());
			}
		}

		///Saves the file map.
		public void SaveTableToDisk()
		{
			Stream stream = null;
			try
			{
				stream = File.Open(this.FileSavePath,FileMode.Create,FileAccess.ReadWrite);
				BinaryFormatter formatter = new BinaryFormatter();
				
				/// save the build information, on disk only: the entries stay FileMapEntry values
				this.fileHash["Version"] = this.version;				
				formatter.Serialize(stream,this.fileHash);	
				stream.Close();
			}
			catch(Exception e)
			{
				if(stream!=null)
					stream.Close();
				// A partly written cache is deleted so that a later load cannot read truncated
				// data; the error itself is only logged.
				try
				{
					if(File.Exists(this.FileSavePath))
						File.Delete(this.FileSavePath);
				}
				catch {}
				Status.Instance.Log.ErrorLog(e.ToString());
			}
			finally
			{
				// Runs on success and on failure, so the Version entry never stays in memory to be
				// counted by Length or returned as an entry.
				this.fileHash.Remove("Version");
			}
		}

		public void SaveTableToDisk(string path)
		{
			Stream stream = null;
			try
			{
				stream = File.Open(path,FileMode.Create,FileAccess.ReadWrite);
				BinaryFormatter formatter = new BinaryFormatter();
				
				/// save the build information, on disk only: the entries stay FileMapEntry values
				this.fileHash["Version"] = this.version;				
				formatter.Serialize(stream,this.fileHash);	
				stream.Close();
			}
			catch(Exception e)
			{
				if(stream!=null)
					stream.Close();
				try
				{
					if(File.Exists(path))
						File.Delete(path);
				}
				catch {}
				Status.Instance.Log.ErrorLog(e.ToString());
				// Unlike the parameterless save, this overload rethrows after cleanup, and the
				// finally block still removes the Version entry first.
				throw;
			}
			finally
			{
				this.fileHash.Remove("Version");
			}
		}

		///Removes the file map cache
		public void ClearCache()
		{
			try
			{

				if(File.Exists(this.FileSavePath))
					File.Delete(this.FileSavePath);
				this.fileHash.Clear();		
			}
			catch(Exception e)
			{
				Status.Instance.Log.ErrorLog("Error Clearing Cache: " + e.ToString());
			}

		}

		/// Checks if a filemap entry exists with a given key.
		public bool HasKey(string key)
		{
			if(this.fileHash.ContainsKey(key))
			{
				return true;		
			}
			else return false;
		}



		public string GenerateXMLFromMap()
		{
			// Computed before the try, so a failure while building this path reaches the caller
			// instead of returning an empty string.
			string fileLocation = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),"Melsatia\\Installer\\UpdatedFile\\InstallFiles.xml");
			try
			{
				if(!Directory.Exists(Path.GetDirectoryName(fileLocation)))
					Directory.CreateDirectory(Path.GetDirectoryName(fileLocation));
			
				StringWriter strWriter= new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(strWriter);

				/// Create the Filelist
				writer.WriteStartElement("InstallFiles");
				writer.WriteStartElement("Files");
				// Rewinds the shared cursor and leaves it at the end, so any other caller that
				// walks the map must call Reset again.
				this.Reset();
				FileMapEntry entry=null;;
				while((entry =this.GetNextEntry())!=null)
				{
					this.WriteXMLEntryToStream(entry,writer);
				}
				writer.WriteEndElement();
				writer.WriteEndElement();

				/// Cleanup
				writer.Close();
				String xmlstrContent = strWriter.ToString();
				strWriter.Close();
				// The text is parsed back into an XmlDocument before saving, so the file is
				// written only from XML that parses.
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xmlstrContent);
				doc.Save(fileLocation);
				return fileLocation;
			}
			catch(Exception ex)
			{
				Status.Instance.Log.ErrorLog("GenerateXMLFromMap failed: " + ex.Message);
				return string.Empty;
			}
		}

		private void WriteXMLEntryToStream(FileMapEntry entry , XmlTextWriter writer)
		{
			/// Start of file element
			writer.WriteStartElement("file");
			try
			{
				/// Name, Status, Compatible, Version, Type,DownloadUrl,Installpath,MD5
				writer.WriteElementString("Name",entry.Name);
				/// Status and Type in the words that GetFileMapEntry reads
				writer.WriteElementString("Status",entry.Status == FileStatus.NEW ? "new" : entry.Status == FileStatus.DELETED ? "Remove" : entry.Status == FileStatus.UPGRADE ? "Upgrade" : entry.Status.ToString());
				writer.WriteElementString("Compatible",entry.Compatible);
				writer.WriteElementString("Version",entry.Version);
				// Lowercased enum names match the words GetFileMapEntry accepts; NONE becomes
				// none, which the parser ignores, so the type reads back as NONE.
				writer.WriteElementString("Type",entry.Type.ToString().ToLowerInvariant());
				writer.WriteElementString("DownloadUrl",entry.DownloadUrl);
				// This is the resolved full path; when it is read back, Path.Combine returns it
				// unchanged because it is rooted, so the round trip keeps the location.
				writer.WriteElementString("InstallPath",entry.InstallPath);
				writer.WriteElementString("MD5",entry.HashMD5);
			}
			catch(Exception e)
			{
				Status.Instance.Log.ErrorLog("WriteXMLEntry failed: " + e.ToString());
			}

			/// End of file element
			writer.WriteEndElement();			
		}

	}



	/// Restricts the cached file map to the types it is made of.
	internal sealed class FileMapBinder : SerializationBinder
	{
		private static readonly Type[] allowedTypes = new Type[]
		{
			typeof(Hashtable),
			typeof(FileMapEntry),
			typeof(FileType),
			typeof(FileStatus),
			typeof(DownloadStatus),
			typeof(string)
		};

		public override Type BindToType(string assemblyName, string typeName)
		{
			// Only the full type name is compared and the assembly name is ignored; any other name
			// throws, which aborts the whole deserialization.
			foreach(Type type in allowedTypes)
			{
				if(type.FullName == typeName)
					return type;
			}
			throw new SerializationException("Type not allowed in file map: " + typeName);
		}
	}



	/// Maintains a FileMapEntry
	[Serializable]
	public class FileMapEntry
	{

		/// Member variables
		private string name = string.Empty;
		private string downloadUrl = string.Empty ;
		private string installPath = string.Empty;
		private string localPath = string.Empty;
		private string hashMD5= string.Empty;
		private FileType type = FileType.NONE;
		private string version= string.Empty;
		private FileStatus status = FileStatus.NONE;
		private string compatible = string.Empty;
		private DownloadStatus downloadStatus = DownloadStatus.NONE;

		public FileMapEntry()
		{

		}

		public string Name
		{
			get {return this.name; }
			set { this.name=value; }
		}

		public DownloadStatus Downloadstatus
		{
		  get {return this.downloadStatus; }
		  set { this.downloadStatus = value; }
		}

		public string LocalPath
		{
			get {return this.localPath; }
			set { this.localPath=value; }
		}

		public string DownloadUrl
		{
			get {return this.downloadUrl; }
			set { this.downloadUrl=value; }
		}

		public string InstallPath
		{
			get {return this.installPath; }
			set { this.installPath=value; }
		}

		public string HashMD5
		{
			get {return this.hashMD5; }
			set { this.hashMD5=value; }
		}

		public string Version
		{
			get { return this.version; }
			set { this.version=value; }
		}

		public string Compatible
		{
			get { return this.compatible;}
			set { this.compatible=value; }
		}

		public FileStatus Status
		{
			get {return this.status; }
			set { this.status = value; }
		}


		public FileType Type
		{
			get {return this.type; }
			set { this.type = value;}
		}

		/// <summary>
		/// Plain concatenation with no separator: InstallPath C:\App\bin and Name a.dll give
		/// C:\App\bina.dll. Because this is the table key, changing either property of a stored
		/// entry separates it from its key.
		/// </summary>
		public string Key
		{
			get { return this.installPath + this.name;}
		}


	}
}
