/*
 * Rewrites the per-user XML database into a new layout during install or upgrade, then swaps the
 * rewritten file in for the old one and keeps the old file beside it. UpdateMetadataStore drives
 * the work: it loads an old-to-new pack id table from a text file in the install directory, asks
 * UpdateDBXML for the new document text, writes that text to a temporary file and then renames the
 * files. UpdateDBXML walks each top-level element and copies the children it knows under new
 * element names, escaping their text and mapping pack ids through GetNewPackId. For subscriptions
 * that are not "mysites" it pulls extra details by reflection from a services assembly, and falls
 * back to defaults when that fails. Categories gathered along the way are appended at the end of
 * the document, and source elements that only the new layout has make the builder return the
 * sentinel "AlreadyUpdated" so that no file is touched.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;

namespace Melsatia.Installer.CustomActions
{
    /// <summary>
    /// Details of one subscription, filled by FillSubscriptionInfo from the services assembly's
    /// reply or with defaults by GetServiceManagerSubscriptions. UpdateDBXML writes id, authorinfo,
    /// maxsize, imageurl, smallimageurl, updateserveruri, categories, application, updatefreq and
    /// description into the new document.
    /// </summary>
    public class SubscriptionInfo
    {
        public string title;
        public string id;
        public string description;
        public string authorinfo;
        /// <summary>
        /// Filled by GetLong, which drops the last character of the source string before parsing,
        /// or with DateTime.Now.Ticks in the fallback.
        /// </summary>
        public long lastupdated;
        public long creationtime;
        public long maxsize;
        public long currentsize;
        public int updatefreq;
        public string imageurl;
        public string smallimageurl;
        public string homepage;
        public string language;
        public string updateserveruri;
        public string application;
        /// <summary>
        /// Comma-separated "key:name" pairs, such as "1:News,2:Tech". UpdateDBXML splits them into
        /// the shared _categories table.
        /// </summary>
        public string categories;
    }

    /// <summary>
    /// Installer action that upgrades the database file. Do and Upgrade run the same idempotent
    /// rewrite, so running it on an already converted file ends early with success.
    /// </summary>
    public class MetadataUpgrader : IAction
    {
        /// <summary>
        /// Written as the RegistryUrl of every subscription whose details came through
        /// GetServiceManagerSubscriptions.
        /// </summary>
        private const string DefaultRegistryUrl = "http://us1.delivery.vendor.example/1.3/rest/";
        /// <summary>
        /// Full path of the live database, under the user's application data folder. The other
        /// paths are its siblings in the same folder.
        /// </summary>
        string _xmlFile;
        string _basePath;
        string newDB;
        string orgDB;
        string orgDBBackup;
        /// <summary>
        /// Filled while UpdateDBXML walks subscriptions and written out at the end of the same
        /// call. The first name seen for a key wins, and the table is never cleared, so it lives as
        /// long as this instance.
        /// </summary>
        Hashtable _categories;//<categoryId,name>
        /// <summary>
        /// Maps an old pack id to a new one. InitPackIdMap loads it, and it must run before
        /// UpdateDBXML, because GetNewPackId reads it and finds no entries otherwise.
        /// </summary>
        Hashtable packIdMap;

        /// <summary>
        /// Fresh installs and upgrades both run the same conversion; when no database file exists
        /// yet it has nothing to do and reports success.
        /// </summary>
        public bool DoProcessAction()
        {
            return UpdateMetadataStore();
        }

        public bool UpgradeProcessAction()
        {
            return UpdateMetadataStore();
        }

        /// <summary>
        /// The rewrite is not undone, and this always reports success; the previous file stays on
        /// disk as org_db.xml.
        /// </summary>
        public bool UndoProcessAction()
        {
            return true;
        }

        /// <summary>
        /// Builds every path from the user's roaming application data folder: the live file is
        /// Melsatia\Database\db.xml, with new_db.xml, org_db.xml and db.xml.bak beside it.
        /// </summary>
        public MetadataUpgrader()
        {
            _basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia");
            _xmlFile = Path.Combine(Path.Combine(_basePath, "Database"), "db.xml");
            // Replace swaps the file name on the full path, so each sibling ends up in the
            // Database folder next to db.xml.
            newDB = _xmlFile.Replace("db.xml", "new_db.xml");
            orgDB = _xmlFile.Replace("db.xml", "org_db.xml");
            orgDBBackup = _xmlFile.Replace("db.xml", "db.xml.bak");
            _categories = new Hashtable();
            packIdMap = new Hashtable();
        }

        private string EscapeText(string st)
        {
            return EscapeText(st, false);
        }

        private string EscapeXmlText(string st)
        {
            return EscapeText(st, true);
        }

        /// <summary>
        /// Escapes text for the hand-built XML. With onlyXml true, double quotes are left as they
        /// are, which is enough for element text. The quoting form is used for attribute values and
        /// for a few text fields. Null or empty input gives an empty string, and if a regex throws,
        /// the error is logged and the unescaped input is returned.
        /// </summary>
        private string EscapeText(string st, bool onlyXml)
        {
            if (st == null || st == String.Empty)
            {
                return string.Empty;
            }
            string origSt = st;
            try
            {
                // The negative lookahead leaves existing &lt; &gt; &quot; &amp; entities alone, so
                // text that is already escaped is not escaped twice. For example "a & b &amp; c"
                // becomes "a &amp; b &amp; c".
                st = Regex.Replace(st, "&(?!(lt;|gt;|quot;|amp;))", "&amp;");
                if (!onlyXml)
                {
                    // The ampersand pass has to run first; run later, it would turn the &quot;
                    // written here into &amp;quot;.
                    st = Regex.Replace(st, "\"", "&quot;");
                }
                st = Regex.Replace(st, "<", "&lt;");
                st = Regex.Replace(st, ">", "&gt;");
                return st;
            }
            catch (Exception xe)
            {
                Status.Instance.Log.ErrorLog("Could not escape text: " + origSt + " due to exception :" + xe.ToString());
            }
            return origSt;
        }

        /// <summary>
        /// Builds the whole new document as text by walking the top-level children of the loaded
        /// db.xml in document order. Each known child element is copied under its new name, and
        /// child elements not listed in a switch are dropped. An unreadable file makes Load throw,
        /// which UpdateMetadataStore catches. The result is either the full document or exactly
        /// "AlreadyUpdated" when the file is in the new layout already.
        /// </summary>
        StringBuilder UpdateDBXML()
        {
            //load the db xml file
            XmlDocument mainDoc = new XmlDocument();
            mainDoc.Load(_xmlFile);
            // The XML declaration and root are written by hand, so every value appended later must
            // go through EscapeText or be numeric to keep the output well formed.
            StringBuilder xmlSb = new StringBuilder("<?xml version=\"1.0\" standalone=\"yes\"?>\n");
            xmlSb.Append("<DataStore>\n");
            XmlNode rootNode = mainDoc.DocumentElement;
            // Holds the name from the most recent user element. A later store element without a
            // username attribute inherits it, so it only works when the user element comes first
            // in the file.
            string user = string.Empty;
            foreach (XmlNode node in rootNode.ChildNodes)
            {
                // Reset for each top-level element. Inside a subscription it becomes true only
                // once a type child reading "mysites" has been seen, so the size, id and
                // autoupdatefrequency handling depends on type coming before them.
                bool mySiteSource = false;
                XmlAttributeCollection attributes = null;
                switch (node.Name.ToLower())
                {
                    case "user":
                        attributes = node.Attributes;
                        // A user with no active attribute is written as active="yes".
                        string active = attributes["active"] != null ? attributes["active"].Value : "yes";
                        xmlSb.Append("  <user active=\"").Append(EscapeText(active)).Append("\">\n");
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            switch (child.Name.ToLower())
                            {
                                case "name":
                                    xmlSb.Append("    <name>").Append(EscapeXmlText(child.InnerText)).Append("</name>\n");
                                    user = child.InnerText;
                                    break;
                                case "email":
                                    xmlSb.Append("    <email>").Append(EscapeXmlText(child.InnerText)).Append("</email>\n");
                                    break;
                                case "country":
                                    xmlSb.Append("    <country>").Append(EscapeXmlText(child.InnerText)).Append("</country>\n");
                                    break;
                                case "language":
                                    xmlSb.Append("    <language>").Append(EscapeXmlText(child.InnerText)).Append("</language>\n");
                                    break;
                                case "zipcode":
                                    xmlSb.Append("    <zipcode>").Append(EscapeXmlText(child.InnerText)).Append("</zipcode>\n");
                                    break;
                                case "password":
                                    xmlSb.Append("    <password>").Append(EscapeXmlText(child.InnerText)).Append("</password>\n");
                                    break;
                                case "registered":
                                    xmlSb.Append("    <registered>").Append(EscapeXmlText(child.InnerText)).Append("</registered>\n");
                                    break;
                            }
                        }
                        xmlSb.Append("  </user>\n");
                        break;
                    case "package":
                        xmlSb.Append("  <package>\n");
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            switch (child.Name.ToLower())
                            {
                                case "number":
                                    xmlSb.Append("    <number>").Append(EscapeXmlText(child.InnerText)).Append("</number>\n");
                                    break;
                                case "datapath":
                                    xmlSb.Append("    <datapath>").Append(EscapeXmlText(child.InnerText)).Append("</datapath>\n");
                                    break;
                                case "dependenciespath":
                                    xmlSb.Append("    <dependenciespath>").Append(EscapeXmlText(child.InnerText)).Append("</dependenciespath>\n");
                                    break;
                                case "indexpath":
                                    xmlSb.Append("    <indexpath>").Append(EscapeXmlText(child.InnerText)).Append("</indexpath>\n");
                                    break;
                                case "creationtime":
                                    xmlSb.Append("    <creationtime>").Append(EscapeXmlText(child.InnerText)).Append("</creationtime>\n");
                                    break;
                                case "packagesubscription":
                                    // Old pack ids in a package are rewritten to the new form via
                                    // packIdMap.
                                    xmlSb.Append("    <packagesubscription>").Append(EscapeXmlText(GetNewPackId(child.InnerText))).Append("</packagesubscription>\n");
                                    break;
                                case "metadatapath":
                                    xmlSb.Append("    <metadatapath>").Append(EscapeXmlText(child.InnerText)).Append("</metadatapath>\n");
                                    break;
                            }
                        }
                        xmlSb.Append("  </package>\n");
                        break;
                    case "subscription":
                        xmlSb.Append("  <subscription>\n");
                        // One-slot holder for the service details of this subscription. It is only
                        // filled when a non-mysites id child is met.
                        SubscriptionInfo[] subInfos = new SubscriptionInfo[1];
                        // Becomes true when the subscription has a datapath child. Without one, a
                        // DataPath pointing at the base folder is added after the loop.
                        bool ssStored = false;
                        // Becomes true once the service details are filled. The
                        // autoupdatefrequency and description children only use those details if
                        // the id came before them.
                        bool smUsed = false;
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            switch (child.Name.ToLower())
                            {
                                case "name":
                                    xmlSb.Append("    <Name>").Append(EscapeText(child.InnerText)).Append("</Name>\n");
                                    break;
                                case "imagecopyoption":
                                    xmlSb.Append("    <ImageCopyOption>").Append(EscapeXmlText(child.InnerText)).Append("</ImageCopyOption>\n");
                                    break;
                                case "domainfilteroption":
                                    xmlSb.Append("    <DomainFilterOption>").Append(EscapeXmlText(child.InnerText)).Append("</DomainFilterOption>\n");
                                    break;
                                case "type":
                                    xmlSb.Append("    <Type>").Append(EscapeXmlText(child.InnerText)).Append("</Type>\n");
                                    // Type is compared after trimming and lower-casing, so "
                                    // MySites " also counts.
                                    if (child.InnerText != null && child.InnerText.Trim().ToLower() == "mysites")
                                    {
                                        mySiteSource = true;
                                    }
                                    break;
                                case "size":
                                    long size = 0;
                                    try
                                    {
                                        // Sizes of non-mysites subscriptions are taken as
                                        // megabytes and stored in bytes; for example, 5 becomes 5
                                        // * 1024 * 1024 = 5242880. MySites sizes are copied as
                                        // they are.
                                        if (!mySiteSource)
                                        {
                                            //convert to bytes
                                            size = Int64.Parse(child.InnerText) * 1024 * 1024;
                                        }
                                        else
                                        {
                                            size = Int64.Parse(child.InnerText);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    // A size that fails to parse, or overflows, is written as 0.
                                    xmlSb.Append("    <Size>").Append(size).Append("</Size>\n");
                                    break;
                                case "id":
                                    bool isMySite = false;
                                    if (child.InnerText != null)
                                    {
                                        // The id prefix decides the mysites case on its own:
                                        // "-1^..." or "-1:..." counts as mysites. If it disagrees
                                        // with the type child, only a log line records it, and the
                                        // id still wins.
                                        isMySite = child.InnerText.Trim().StartsWith("-1^") ? true : child.InnerText.Trim().StartsWith("-1:");
                                    }
                                    if (isMySite != mySiteSource)
                                    {
                                        Status.Instance.Log.ErrorLog("Deduction of whether sub is my site failed for: " + child.InnerText + " isMySite: " + mySiteSource.ToString());
                                    }
                                    if (!isMySite)
                                    {
                                        // Fetches details from the services assembly, or defaults
                                        // when that fails. The returned id is already mapped
                                        // through GetNewPackId.
                                        subInfos[0] = GetServiceManagerSubscriptions(child.InnerText);
                                        smUsed = true;
                                        xmlSb.Append("    <id>").Append(EscapeXmlText(subInfos[0].id)).Append("</id>\n");
                                        xmlSb.Append("    <RegistryUrl>").Append(EscapeXmlText(DefaultRegistryUrl)).Append("</RegistryUrl>\n");
                                        xmlSb.Append("    <Author>").Append(EscapeXmlText(subInfos[0].authorinfo)).Append("</Author>\n");
                                        xmlSb.Append("    <Maxsize>").Append(subInfos[0].maxsize).Append("</Maxsize>\n");
                                        xmlSb.Append("    <Imageurl>").Append(EscapeXmlText(subInfos[0].imageurl)).Append("</Imageurl>\n");
                                        xmlSb.Append("    <Smallimageurl>").Append(EscapeXmlText(subInfos[0].smallimageurl)).Append("</Smallimageurl>\n");
                                        xmlSb.Append("    <UpdateserverUrl>").Append(EscapeXmlText(subInfos[0].updateserveruri)).Append("</UpdateserverUrl>\n");
                                        xmlSb.Append("    <Categories>").Append(EscapeXmlText(subInfos[0].categories)).Append("</Categories>\n");
                                        xmlSb.Append("    <Application>").Append(EscapeXmlText(subInfos[0].application)).Append("</Application>\n");
                                        if (subInfos[0].categories != null)
                                        {
                                            // Each "key:name" token adds one category. Tokens
                                            // without exactly one colon are skipped, so "a:b:c"
                                            // and "a" add nothing, and a key seen before keeps its
                                            // first name.
                                            foreach (string token in subInfos[0].categories.Split(new char[] { ',' }))
                                            {
                                                try
                                                {
                                                    string[] categoryDetails = token.Split(new char[] { ':' });
                                                    if (categoryDetails.Length != 2)
                                                    {
                                                        continue;
                                                    }
                                                    if (!_categories.Contains(categoryDetails[0]))
                                                    {
                                                        _categories.Add(categoryDetails[0], categoryDetails[1]);
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                        break;
                                    }
                                    // MySites ids are kept as they are, with no pack id mapping.
                                    xmlSb.Append("    <id>").Append(EscapeXmlText(child.InnerText)).Append("</id>\n");
                                    break;
                                case "siteurl":
                                    xmlSb.Append("    <SiteURL>").Append(EscapeXmlText(child.InnerText)).Append("</SiteURL>\n");
                                    break;
                                case "linklevel":
                                    xmlSb.Append("    <LinkLevel>").Append(EscapeXmlText(child.InnerText)).Append("</LinkLevel>\n");
                                    break;
                                case "lastupdatetime":
                                    xmlSb.Append("    <LastUpdateTime>").Append(EscapeXmlText(child.InnerText)).Append("</LastUpdateTime>\n");
                                    break;
                                case "autoupdatefrequency":
                                    // MySites keep their own frequency. Others take the service's
                                    // updatefreq (24 in the fallback) when the id came before this
                                    // element, and otherwise keep the stored value.
                                    if (mySiteSource)
                                    {
                                        xmlSb.Append("    <AutoUpdateFrequency>").Append(EscapeXmlText(child.InnerText)).Append("</AutoUpdateFrequency>\n");
                                        break;
                                    }
                                    xmlSb.Append("    <AutoUpdateFrequency>").Append(EscapeXmlText(smUsed ? subInfos[0].updatefreq.ToString() : child.InnerText)).Append("</AutoUpdateFrequency>\n");
                                    break;
                                case "nextupdateduetime":
                                    xmlSb.Append("    <NextUpdateDueTime>").Append(EscapeXmlText(child.InnerText)).Append("</NextUpdateDueTime>\n");
                                    break;
                                case "pagelimit":
                                    xmlSb.Append("    <PageLimit>").Append(EscapeXmlText(child.InnerText)).Append("</PageLimit>\n");
                                    break;
                                case "sizelimit":
                                    xmlSb.Append("    <SizeLimit>").Append(EscapeXmlText(child.InnerText)).Append("</SizeLimit>\n");
                                    break;
                                case "filetypes":
                                    xmlSb.Append("    <FileTypes>").Append(EscapeXmlText(child.InnerText)).Append("</FileTypes>\n");
                                    break;
                                case "displayurl":
                                    xmlSb.Append("    <DisplayUrl>").Append(EscapeXmlText(child.InnerText)).Append("</DisplayUrl>\n");
                                    break;
                                case "updatetime":
                                    // An update time that does not parse is written as -1 and gets
                                    // no Tags element. Any value of 0 or more gets a Tags element
                                    // with the localized "TagString" text. The "daily updated"
                                    // default is only written if that resource lookup throws after
                                    // a successful parse.
                                    int updateTime = -1;
                                    string tags = "daily updated";
                                    try
                                    {
                                        updateTime = Int32.Parse(child.InnerText);
                                        if (updateTime > -1)
                                        {
                                            tags = InstallerResourceManager.Instance.GetResourceString("TagString");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    if (updateTime > -1)
                                    {
                                        xmlSb.Append("    <Tags>").Append(EscapeXmlText(tags)).Append("</Tags>\n");
                                    }
                                    xmlSb.Append("    <UpdateTime>").Append(updateTime).Append("</UpdateTime>\n");
                                    break;
                                case "createdon":
                                    xmlSb.Append("    <CreatedOn>").Append(EscapeXmlText(child.InnerText)).Append("</CreatedOn>\n");
                                    break;
                                case "datapath":
                                    ssStored = true;
                                    xmlSb.Append("    <DataPath>").Append(EscapeXmlText(child.InnerText)).Append("</DataPath>\n");
                                    break;
                                case "subscribedstore":
                                    xmlSb.Append("    <SubscribedStore>").Append(EscapeXmlText(child.InnerText)).Append("</SubscribedStore>\n");
                                    break;
                                case "cachedurl":
                                    xmlSb.Append("    <CachedUrl>").Append(EscapeXmlText(child.InnerText)).Append("</CachedUrl>\n");
                                    break;
                                case "source":
                                    xmlSb.Append("    <Source>").Append(EscapeXmlText(child.InnerText)).Append("</Source>\n");
                                    break;
                                case "lastedittime":
                                    xmlSb.Append("    <LastEditTime>").Append(EscapeXmlText(child.InnerText)).Append("</LastEditTime>\n");
                                    break;
                                case "filesize":
                                    xmlSb.Append("    <FileSize>").Append(EscapeXmlText(child.InnerText)).Append("</FileSize>\n");
                                    break;
                                case "description":
                                    // A blank stored description is replaced by the localized
                                    // "NoDesc" text. When service details were fetched first, a
                                    // non-blank service description takes precedence over both.
                                    string desc = child.InnerText == null || child.InnerText.Trim() == string.Empty ? InstallerResourceManager.Instance.GetResourceString("NoDesc") : child.InnerText;
                                    if (smUsed)
                                    {
                                        string newDescription = subInfos[0].description == null || subInfos[0].description.Trim() == string.Empty ? desc : subInfos[0].description;
                                        // Descriptions use the quoting form of escaping, which
                                        // also turns double quotes into &quot;.
                                        xmlSb.Append("    <Description>").Append(EscapeText(newDescription)).Append("</Description>\n");
                                        break;
                                    }
                                    xmlSb.Append("    <Description>").Append(EscapeText(desc)).Append("</Description>\n");
                                    break;
                                case "categories":
                                case "updateserverurl":
                                case "registryurl":
                                case "author":
                                case "imageurl":
                                    // These elements only exist in the new layout, so finding one
                                    // means the file was converted before. The builder is emptied
                                    // and only the sentinel text is returned, which
                                    // UpdateMetadataStore compares against exactly.
                                    return xmlSb.Remove(0, xmlSb.Length).Append("AlreadyUpdated");
                            }
                        }
                        // Gives every converted subscription a DataPath, using the base
                        // application data folder when the source had none.
                        if (!ssStored)
                        {
                            xmlSb.Append("    <DataPath>").Append(EscapeXmlText(_basePath)).Append("</DataPath>\n");
                        }
                        xmlSb.Append("  </subscription>\n");
                        break;
                    case "store":
                        attributes = node.Attributes;
                        // Keeps a store's username attribute, or falls back to the most recent
                        // user name; that is an empty string if no user element came first.
                        string storeName = attributes["username"] != null ? attributes["username"].Value : user;
                        xmlSb.Append("  <store username=\"").Append(EscapeText(storeName)).Append("\">\n");
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            switch (child.Name.ToLower())
                            {
                                case "name":
                                    xmlSb.Append("    <name>").Append(EscapeText(child.InnerText)).Append("</name>\n");
                                    break;
                                case "lastupdatetime":
                                    xmlSb.Append("    <lastupdatetime>").Append(EscapeXmlText(child.InnerText)).Append("</lastupdatetime>\n");
                                    break;
                                case "totalstorage":
                                    xmlSb.Append("    <totalstorage>").Append(EscapeXmlText(child.InnerText)).Append("</totalstorage>\n");
                                    break;
                                case "availablestorage":
                                    xmlSb.Append("    <availablestorage>").Append(EscapeXmlText(child.InnerText)).Append("</availablestorage>\n");
                                    break;
                                case "allocatedstorage":
                                    xmlSb.Append("    <allocatedstorage>").Append(EscapeXmlText(child.InnerText)).Append("</allocatedstorage>\n");
                                    break;
                                case "id":
                                    xmlSb.Append("    <id>").Append(EscapeXmlText(child.InnerText)).Append("</id>\n");
                                    break;
                                case "storetype":
                                    xmlSb.Append("    <storeType>").Append(EscapeXmlText(child.InnerText)).Append("</storeType>\n");
                                    break;
                                case "rootpath":
                                    xmlSb.Append("    <RootPath>").Append(EscapeXmlText(child.InnerText)).Append("</RootPath>\n");
                                    break;
                                case "metadatapath":
                                    xmlSb.Append("    <metadatapath>").Append(EscapeXmlText(child.InnerText)).Append("</metadatapath>\n");
                                    break;
                            }
                        }
                        xmlSb.Append("  </store>\n");
                        break;
                    case "appsettings":
                        // Stays true only if none of the five newer settings occur. If any one of
                        // them is present, no defaults are added at all, even for the others that
                        // are missing.
                        bool addDefaults = true;
                        xmlSb.Append("  <appsettings>\n");
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            switch (child.Name.ToLower())
                            {
                                case "proxyhost":
                                    xmlSb.Append("    <ProxyHost>").Append(EscapeXmlText(child.InnerText)).Append("</ProxyHost>\n");
                                    break;
                                case "proxyport":
                                    // A port that fails to parse, or is 0, is written as -1; for
                                    // example "" becomes -1 and "8080" stays 8080.
                                    int port = -1;
                                    try
                                    {
                                        port = Int32.Parse(child.InnerText);
                                    }
                                    catch
                                    {
                                    }
                                    if (port == 0)
                                    {
                                        port = -1;
                                    }
                                    xmlSb.Append("    <ProxyPort>").Append(port).Append("</ProxyPort>\n");
                                    break;
                                case "proxyusername":
                                    xmlSb.Append("    <ProxyUserName>").Append(EscapeXmlText(child.InnerText)).Append("</ProxyUserName>\n");
                                    break;
                                case "proxypassword":
                                    xmlSb.Append("    <ProxyPassword>").Append(EscapeXmlText(child.InnerText)).Append("</ProxyPassword>\n");
                                    break;
                                case "startmelsatia":
                                    xmlSb.Append("    <StartMelsatia>").Append(EscapeXmlText(child.InnerText)).Append("</StartMelsatia>\n");
                                    break;
                                case "launchmelsatia":
                                    xmlSb.Append("    <LaunchMelsatia>").Append(EscapeXmlText(child.InnerText)).Append("</LaunchMelsatia>\n");
                                    break;
                                case "updategranularity":
                                    xmlSb.Append("    <UpdateGranularity>").Append(EscapeXmlText(child.InnerText)).Append("</UpdateGranularity>\n");
                                    break;
                                case "mysitesupdategranularity":
                                    xmlSb.Append("    <MySitesUpdateGranularity>").Append(EscapeXmlText(child.InnerText)).Append("</MySitesUpdateGranularity>\n");
                                    break;
                                case "noproxylist":
                                    xmlSb.Append("    <NoProxyList>").Append(EscapeXmlText(child.InnerText)).Append("</NoProxyList>\n");
                                    break;
                                case "showpopupforcapturepage":
                                    addDefaults = false;
                                    xmlSb.Append("    <ShowPopupForCapturePage>").Append(EscapeXmlText(child.InnerText)).Append("</ShowPopupForCapturePage>\n");
                                    break;
                                case "datapath":
                                    addDefaults = false;
                                    xmlSb.Append("    <DataPath>").Append(EscapeXmlText(child.InnerText)).Append("</DataPath>\n");
                                    break;
                                case "showmelsatiaalert":
                                    addDefaults = false;
                                    xmlSb.Append("    <ShowMelsatiaAlert>").Append(EscapeXmlText(child.InnerText)).Append("</ShowMelsatiaAlert>\n");
                                    break;
                                case "showmelsatiacontentbrowsefolder":
                                    addDefaults = false;
                                    xmlSb.Append("    <ShowMelsatiaContentBrowseFolder>").Append(EscapeXmlText(child.InnerText)).Append("</ShowMelsatiaContentBrowseFolder>\n");
                                    break;
                                case "lastmessageid":
                                    addDefaults = false;
                                    xmlSb.Append("    <LastMessageId>").Append(EscapeXmlText(child.InnerText)).Append("</LastMessageId>\n");
                                    break;
                                case "language":
                                case "languagecultureinfo":
                                case "languagedefaultencoding":
                                case "p2pstate":
                                    // As with subscriptions, these settings mean the file has the
                                    // new layout already, so conversion stops with the sentinel.
                                    return xmlSb.Remove(0, xmlSb.Length).Append("AlreadyUpdated");
                            }
                        }
                        // Fills in the newer settings for files that have none of them: popups and
                        // alerts on, the base folder as data path, and message id 0.
                        if (addDefaults)
                        {
                            xmlSb.Append("    <ShowPopupForCapturePage>").Append("true").Append("</ShowPopupForCapturePage>\n");
                            xmlSb.Append("    <DataPath>").Append(EscapeXmlText(_basePath)).Append("</DataPath>\n");
                            xmlSb.Append("    <ShowMelsatiaAlert>").Append("true").Append("</ShowMelsatiaAlert>\n");
                            xmlSb.Append("    <ShowMelsatiaContentBrowseFolder>").Append("true").Append("</ShowMelsatiaContentBrowseFolder>\n");
                            xmlSb.Append("    <LastMessageId>").Append("0").Append("</LastMessageId>\n");
                        }
                        // The language settings and P2PState are always written with fixed values,
                        // since a source that already had them returned the sentinel earlier.
                        xmlSb.Append("    <Language>en</Language>\n");
                        xmlSb.Append("    <LanguageCultureInfo>en-GB</LanguageCultureInfo>\n");
                        xmlSb.Append("    <LanguageDefaultEncoding>en</LanguageDefaultEncoding>\n");
                        xmlSb.Append("\t<P2PState>ON</P2PState>\n");
                        xmlSb.Append("  </appsettings>\n");
                        break;
                }
            }
            // Categories from every subscription are written once each, after all other elements.
            // Their order follows Hashtable enumeration and is not defined.
            if (_categories.Count > 0)
            {
                foreach (DictionaryEntry dictionaryEntry in _categories)
                {
                    xmlSb.Append("  <category id=").Append("\"").Append(EscapeXmlText(dictionaryEntry.Key as string)).Append("\">").Append(EscapeXmlText(dictionaryEntry.Value as string)).Append("</category>\n");
                }
            }
            xmlSb.Append("</DataStore>\n");
            return xmlSb;
        }

        /// <summary>
        /// Loads MelsatiaServices.dll from the install directory by reflection, creates the service
        /// type with its parameterless constructor, and calls doGetNewSubscriptionInfo with the old
        /// id. The reply is expected to be a Hashtable. Any failure on the way, including a bad
        /// value inside FillSubscriptionInfo, is logged and replaced by the default record built
        /// below.
        /// </summary>
        private SubscriptionInfo GetServiceManagerSubscriptions(string subIds)
        {
            MethodInfo getInfoMethod = null;
            try
            {
                Assembly melsatiaServicesLib = Assembly.LoadFrom(Path.Combine(Status.Instance.InstallDirectory, "MelsatiaServices.dll"));
                Type melsatiaYmlService = melsatiaServicesLib.GetType("Melsatia.Services.MelsatiaYmlService");
                getInfoMethod = melsatiaYmlService.GetMethod("doGetNewSubscriptionInfo");
                object melsatiaYmlServiceInstance = Activator.CreateInstance(melsatiaYmlService);
                object packageInfoHashtable = getInfoMethod.Invoke(melsatiaYmlServiceInstance, new object[] { subIds });
                // The cast throws InvalidCastException if the call returns anything but a
                // Hashtable, and that lands in the catch below.
                return FillSubscriptionInfo((Hashtable)packageInfoHashtable, new SubscriptionInfo(), subIds);
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not get pack info for: " + subIds + ". Error: " + ex.ToString());
            }
            // Default record: empty strings, zero sizes, the current time for both timestamps, and
            // an update frequency of 24.
            SubscriptionInfo subInfo = new SubscriptionInfo();
            subInfo.application = string.Empty;
            subInfo.authorinfo = string.Empty;
            // A single "key:name" pair, so UpdateDBXML adds one category named by the localized
            // "Unknown" text.
            subInfo.categories = "999999999:" + InstallerResourceManager.Instance.GetResourceString("Unknown");
            subInfo.creationtime = DateTime.Now.Ticks;
            subInfo.currentsize = 0;
            subInfo.description = string.Empty;
            subInfo.homepage = string.Empty;
            subInfo.imageurl = string.Empty;
            subInfo.language = string.Empty;
            subInfo.lastupdated = DateTime.Now.Ticks;
            subInfo.maxsize = 0;
            subInfo.smallimageurl = string.Empty;
            subInfo.title = string.Empty;
            subInfo.updatefreq = 24;
            subInfo.updateserveruri = string.Empty;
            // The id is still mapped through packIdMap, so a failed lookup of details does not
            // leave the old id format in the output.
            subInfo.id = GetNewPackId(subIds);
            string[] packToken = subIds.Split(new char[] { '^' });
            // Only ids of exactly three '^'-separated parts whose first part is "5" get a fixed
            // application value; all others keep an empty one.
            if (packToken.Length == 3 && packToken[0] == "5")
            {
                subInfo.application = "http://www.vendor.example?sa=recency";
            }
            return subInfo;
        }

        /// <summary>
        /// Reads idmap.txt from the install directory line by line into packIdMap. If the file is
        /// missing or unreadable, the error is logged and the map keeps whatever was read so far,
        /// so pack ids then fall through unmapped in GetNewPackId.
        /// </summary>
        private void InitPackIdMap()
        {
            StreamReader idReader = null;
            try
            {
                string idFilePath = Path.Combine(Status.Instance.InstallDirectory, "idmap.txt");
                idReader = new StreamReader(idFilePath);
                string entry = idReader.ReadLine();
                while (entry != null)
                {
                    entry = entry.Trim();
                    if (entry != string.Empty)
                    {
                        // Split() with no arguments splits on each single whitespace character, so
                        // the old and new ids must be separated by exactly one space or tab; "a
                        // b" would map "a" to an empty string. Further tokens are ignored.
                        string[] entryDetails = entry.Split();
                        if (entryDetails != null && entryDetails.Length > 1)
                        {
                            // Indexer assignment means a repeated old id does not throw; the later
                            // line wins.
                            packIdMap[entryDetails[0]] = entryDetails[1];
                        }
                    }
                    entry = idReader.ReadLine();
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could not read idmap.txt: " + e.ToString());
            }
            finally
            {
                if (idReader != null)
                {
                    try
                    {
                        idReader.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps an old pack id to the new form. Blank input gives an empty string. An id with three
        /// '^' parts and a positive number first is reduced to "first:second" and looked up; for
        /// example "7^abc^def" becomes the lookup key "7:abc", and if that key is missing the
        /// result is "7:abc" itself. An id containing ':' is looked up as it is and kept if absent.
        /// Any other id comes back unchanged.
        /// </summary>
        private string GetNewPackId(string oldId)
        {
            if (oldId == null || oldId.Trim() == string.Empty)
            {
                return string.Empty;
            }
            string newId = oldId;
            int sourceNumber = 0;
            string[] packToken = oldId.Split(new char[] { '^' });
            if (packToken.Length == 3)
            {
                try
                {
                    sourceNumber = Int32.Parse(packToken[0]);
                }
                catch
                {
                }
                // A first part that fails to parse, or is 0 or negative (such as the "-1" of
                // mysites ids), leaves sourceNumber at 0 or below, so the id is returned
                // unchanged.
                if (sourceNumber > 0)
                {
                    string colonId = packToken[0] + ":" + packToken[1];
                    if (packIdMap.Contains(colonId))
                    {
                        newId = (string)packIdMap[colonId];
                    }
                    else
                    {
                        Status.Instance.Log.ErrorLog("Could not get new pack ID for: " + oldId + ". ColonId: " + colonId);
                        newId = colonId;
                    }
                }
            }
            else if (oldId.IndexOf(":") >= 0)
            {
                if (packIdMap.Contains(oldId))
                {
                    newId = (string)packIdMap[oldId];
                }
                else
                {
                    Status.Instance.Log.ErrorLog("Could not get new pack ID for: " + oldId);
                }
            }
            return newId;
        }

        /// <summary>
        /// Runs the whole upgrade and reports success or failure to the installer. The new file is
        /// written completely before the original is touched. Only after that is db.xml renamed to
        /// org_db.xml and new_db.xml renamed to db.xml. An exception anywhere in the main block is
        /// logged and returns false.
        /// </summary>
        private bool UpdateMetadataStore()
        {
            StreamWriter writer = null;
            try
            {
                // A db.xml.bak left from before is removed first. A failure to delete it is
                // ignored and does not stop the upgrade.
                if (File.Exists(orgDBBackup))
                {
                    File.Delete(orgDBBackup);
                }
            }
            catch
            {
            }
            try
            {
                // Without a database there is nothing to convert, which counts as success.
                if (!File.Exists(_xmlFile))
                {
                    return true;
                }
                Status.Instance.Log.InfoLog("Starting execution of Upgrade script");
                InstallerUI.Instance.ShowMessage("Executing upgrade script");
                // Must come before UpdateDBXML, because GetNewPackId reads packIdMap during the
                // rewrite.
                InitPackIdMap();
                StringBuilder doc = UpdateDBXML();
                // A file already in the new layout is left exactly as it is.
                if (doc.ToString() == "AlreadyUpdated")
                {
                    Status.Instance.Log.InfoLog("File already updated returning true;");
                    return true;
                }
                try
                {
                    if (File.Exists(newDB))
                    {
                        File.Delete(newDB);
                    }
                }
                catch
                {
                }
                try
                {
                    // FileMode.Create truncates any leftover file. The writer is closed in the
                    // finally block before the renames below, so the file is flushed and unlocked
                    // when it is moved.
                    writer = new StreamWriter(new FileStream(newDB, FileMode.Create, FileAccess.Write));
                    writer.Write(doc.ToString());
                }
                finally
                {
                    if (writer != null)
                    {
                        writer.Close();
                    }
                }
                try
                {
                    // File.Move throws if the target exists, so an older org_db.xml is removed
                    // first; a failure to remove it is ignored.
                    if (File.Exists(orgDB))
                    {
                        File.Delete(orgDB);
                    }
                }
                catch
                {
                }
                try
                {
                    // Keeps the unconverted database as org_db.xml. If the move fails, the
                    // copy-then-delete path is tried, and an error there falls through to the
                    // outer catch.
                    File.Move(_xmlFile, orgDB);
                }
                catch
                {
                    // Deleted only once the backup holds a copy of it
                    File.Copy(_xmlFile, orgDB, true);
                    File.Delete(_xmlFile);
                }
                // Only runs once db.xml is gone, since File.Move would throw if the target still
                // existed.
                File.Move(newDB, _xmlFile);
                Status.Instance.Log.InfoLog("Finished upgrading xmls returning true");
                return true;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("In UpgradeActions handler, returning false due to exception :" + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Copies the service reply into subInfo using the reply's hyphenated keys. Missing string
        /// keys become null through "as". The categories list is joined with commas, so
        /// ["1:News","2:Tech"] becomes "1:News,2:Tech". A missing categories list or an unparsable
        /// update-frequency throws, and that sends GetServiceManagerSubscriptions to its default
        /// record.
        /// </summary>
        private SubscriptionInfo FillSubscriptionInfo(Hashtable htable, SubscriptionInfo subInfo, string currentPackId)
        {
            // The id comes from the old id mapped through packIdMap, not from the reply.
            subInfo.id = GetNewPackId(currentPackId);
            subInfo.title = htable["title"] as string;
            subInfo.description = htable["description"] as string;
            subInfo.authorinfo = htable["author-info"] as string;
            subInfo.lastupdated = GetLong(htable["last-updated"] as string);
            subInfo.creationtime = GetLong(htable["created-on"] as string);
            subInfo.maxsize = GetLong(htable["maximum-size"] as string);
            subInfo.currentsize = GetLong(htable["current-size"] as string);
            subInfo.imageurl = htable["image"] as string;
            subInfo.smallimageurl = htable["image-small"] as string;
            subInfo.homepage = htable["homepage"] as string;
            subInfo.language = htable["language"] as string;
            subInfo.updateserveruri = htable["updateserver-url"] as string;
            subInfo.application = htable["application"] as string;
            ArrayList categories = htable["categories"] as ArrayList;
            // subInfo.categories starts null, and concatenating null adds nothing, so the first
            // item needs no special case.
            for (int i = 0; i < categories.Count; i++)
            {
                subInfo.categories = subInfo.categories + (i == categories.Count - 1 ? categories[i] : categories[i] + ",");
            }
            subInfo.updatefreq = Int32.Parse(htable["update-frequency"] as string);
            return subInfo;
        }

        /// <summary>
        /// Parses a number after dropping its last character, so "1234" gives 123. Null, blank or
        /// unparsable text gives 0.
        /// </summary>
        private long GetLong(string str)
        {
            try
            {
                if (str == null || str.Trim() == string.Empty)
                {
                    return 0;
                }
                return Int64.Parse(str.Substring(0, str.Length - 1));
            }
            catch (System.Exception)
            {
            }
            return 0;
        }
    }
}
