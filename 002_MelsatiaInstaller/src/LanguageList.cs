/*
 * Keeps a process-wide table that maps language culture codes to display names, read from an XML
 * file of supported languages. The first query loads it lazily. It settles the data folder (the
 * user's ApplicationData folder if none was set), copies the XML shipped beside the assembly into
 * that folder when it is absent, then parses whichever file ends up current. dpLock guards the
 * data path and m_lock guards the table and the current file path. refersh re-runs the whole load.
 */
namespace Melsatia.Installer
{
using System;

public class LanguageList
{
	/// <summary>
	/// Null or blank values are ignored. A real value rebuilds the default file path under it and
	/// makes that path current, e.g. "C:\Data" gives
	/// "C:\Data\Melsatia\LanguageResources\SupportedLanguages.xml".
	/// </summary>
	public static string DataPath
	{
		get
		{
			lock(dpLock)
			{
				return DATA_PATH;
			}
		}
		set
		{
			lock(dpLock)
			{
				if(value != null && value.Trim() != string.Empty)
				{
					DATA_PATH = value;
					SUPPORTED_LANGUAGES_FILE = System.IO.Path.Combine(System.IO.Path.Combine(DATA_PATH,System.IO.Path.Combine("Melsatia","LanguageResources")),SUPPORT_LANGUAGES_FILE_NAME);
					CurrentSupportFile = SUPPORTED_LANGUAGES_FILE;
				}
			}
		}
	}
	/// <summary>
	/// Always returns the data-folder path, even when a failed copy left CurrentSupportFile
	/// pointing at the bundled file.
	/// </summary>
	public static string GetDefualtSupportFilePath()
	{
		lock(m_lock)
		{
			if (!Initialized)
			{
				initializeLanguageList();
			}
			return SUPPORTED_LANGUAGES_FILE;
		}
	}

	/// <summary>
	/// May return the bundled file beside the assembly rather than the data-folder path if copying
	/// failed during initialization.
	/// </summary>
	public static string GetCurrentLangSupportFile()
	{
		if (!Initialized)
		{
			initializeLanguageList();
		}
		return CurrentSupportFile;
	}
	
	/// <summary>
	/// Matches element names case-insensitively; each &lt;language&gt; element gives one
	/// languagecountrycode-to-languagename pair. A missing file yields only en-GB/English. Any
	/// exception, including Hashtable.Add throwing on a duplicate code, discards partial results
	/// and leaves only that single en-GB entry. Every path sets Initialized.
	/// </summary>
	private static System.Collections.Hashtable readLanguageList(string SupportedLanguagesXml)
	{
		System.Collections.Hashtable readLanguageList = new System.Collections.Hashtable();
		System.Xml.XmlDocument supportedLangDoc = null;
		supportedLangDoc = new System.Xml.XmlDocument();
		// With no resolver, the load does not fetch external DTDs or entities.
		supportedLangDoc.XmlResolver = null;
		try
		{
			if(!System.IO.File.Exists(SupportedLanguagesXml))
			{
				Initialized = true;
				readLanguageList.Add("en-GB","English");
				return readLanguageList;
			}
			supportedLangDoc.Load(SupportedLanguagesXml);
			System.Xml.XmlElement root = supportedLangDoc.DocumentElement;
			foreach (System.Xml.XmlNode nodeLanguage in root.ChildNodes)
			{
				System.Xml.XmlElement objLanguage = nodeLanguage as System.Xml.XmlElement;
				if (objLanguage != null && objLanguage.Name.ToLower().Equals(LANGUAGE))
				{
					string countryCode = string.Empty;
					string name = string.Empty;
					foreach (System.Xml.XmlNode nodeCCode in objLanguage.ChildNodes)
					{
						System.Xml.XmlElement objCCode = nodeCCode as System.Xml.XmlElement;
						if (objCCode != null)
						{
							if (objCCode.Name.ToLower().Equals(LANGUAGE_COUNTRY_CODE))
							{
								countryCode = objCCode.InnerText.Trim();
							}
							else if (objCCode.Name.ToLower().Equals(LANGUAGE_NAME))
							{
								name = objCCode.InnerText.Trim();
							}
						}
					}
					// A language missing either its code or its name after trimming is skipped.
					if (!countryCode.Equals(string.Empty) && !name.Equals(string.Empty))
					{
						readLanguageList.Add(countryCode,name);
					}
				}
			}
		}		
		catch(Exception e)
		{
			Console.WriteLine(e.Message);
			readLanguageList.Clear();
			readLanguageList.Add("en-GB","English");
			Status.Instance.Log.ErrorLog(e.ToString());
		}
		supportedLangDoc=null;
		Initialized = true;
		return readLanguageList;
	}

	/// <summary>
	/// Scans every entry and returns the first code whose name matches exactly. Hashtable order is
	/// unspecified, so duplicate names give no fixed winner. Returns an empty string when nothing
	/// matches.
	/// </summary>
	public static string getCultureInfoFromName(string LanguageName)
	{
		if (!Initialized)
		{
			initializeLanguageList();
		}
		lock(m_lock)
		{
			System.Collections.ICollection c = languageList.Keys;
			foreach (string code in c)
			{
				if (languageList[code].ToString().Equals(LanguageName))
				{
					return code;
				}
			}
		}
		return string.Empty;
	}

	public static string getNameFromCultureInfo(string LanguageCultureInfo)
	{
		if (!Initialized)
		{
			initializeLanguageList();
		}
		string toRet;
		try
		{
			lock(m_lock)
			{
				// An unknown code makes the indexer return null, so ToString throws and the catch
				// turns that into an empty string.
				toRet = languageList[LanguageCultureInfo].ToString();
			}
		}
		catch(Exception)
		{
			toRet = string.Empty;
		}
		return toRet;
	}

	/// <summary>
	/// Builds names joined by commas, e.g. "English,Deutsch", in the table's unspecified key order,
	/// then trims the trailing comma.
	/// </summary>
	public static string getLanguageList()
	{
		if (!Initialized)
		{
			initializeLanguageList();
		}
		string languages = string.Empty;
		System.Collections.ICollection c;
		lock(m_lock)
		{
			c = languageList.Keys;
			foreach (string code in c)
			{
				languages+= languageList[code].ToString()+",";
			}
		}
		if (languages.Length > 0)
		{
			languages = languages.Substring(0,languages.Length-1);
		}
		return languages ;
	}
	private static void initializeLanguageList()
	{
		lock(dpLock)
		{
			// Reading DataPath re-enters dpLock, which Monitor allows for the same thread. Only an
			// empty path is replaced, so a value set before the first query is kept.
			if(DataPath == string.Empty)
			{
				DataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}
		}
		lock (m_lock)
		{
			// set that default file path
			CurrentSupportFile = SUPPORTED_LANGUAGES_FILE;

			// Move it to the correct data path so that user can remove or overwrite it for customization
			if(!System.IO.File.Exists(CurrentSupportFile))
			{
				// Copy the file present in bundle
				string bundleLanguagesFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), SUPPORT_LANGUAGES_FILE_NAME);

				try
				{
					System.IO.File.Copy(bundleLanguagesFile, CurrentSupportFile);
					// Keep the same modified time
					try
					{
						// A failure to copy the timestamp is ignored; the copied file is still
						// used.
						System.DateTime writeTime = System.IO.File.GetLastWriteTime(bundleLanguagesFile);
						System.IO.File.SetLastWriteTime(CurrentSupportFile, writeTime);
					}
					catch{}
				}
				catch (Exception)
				{
					// If can't copy, just use the file from bundle
					CurrentSupportFile = bundleLanguagesFile;
				}
			}
			languageList  = readLanguageList(CurrentSupportFile);
		}
	}

	/// <summary>
	/// Rereads the current file, so edits to the XML show up without restarting.
	/// </summary>
	public static void refersh()
	{
		lock(m_lock)
		{
			initializeLanguageList();
		}
	}

	/// <summary>
	/// Keeps the literal token path until DataPath is assigned.
	/// </summary>
	private static string SUPPORTED_LANGUAGES_FILE = System.IO.Path.Combine(System.IO.Path.Combine("$MELSATIA_DATA_PATH$",System.IO.Path.Combine("Melsatia","LanguageResources")),SUPPORT_LANGUAGES_FILE_NAME);
	private static System.Collections.Hashtable languageList=null;
	/// <summary>
	/// Set by readLanguageList, not by initializeLanguageList.
	/// </summary>
	private static bool Initialized = false;
	private static object m_lock = new object();
	private static string CurrentSupportFile = SUPPORTED_LANGUAGES_FILE;
	public const string SUPPORT_LANGUAGES_FILE_NAME = "SupportedLanguages.xml";
	private static object dpLock = new object();
	private static string DATA_PATH = string.Empty;
	private const string LANGUAGE = "language";
	private const string LANGUAGE_COUNTRY_CODE = "languagecountrycode";
	private const string LANGUAGE_NAME = "languagename";
}
}
