/*
 * Reads action definitions from an Actions.xml file into a table keyed by ID, then runs them one
 * after another according to the current install mode. Each action names a handler type that is
 * created by reflection and must implement IAction. Install calls DoProcessAction, upgrade calls
 * UpgradeProcessAction and remove calls UndoProcessAction. Install and upgrade run in ascending ID
 * order and, on the first false result or exception, undo every action that already succeeded, in
 * descending order. Remove runs in descending order and does not stop on a false result. Loading
 * happens only in the constructor, so ExecuteActions sees just what was read then.
 */
namespace Melsatia.Installer
{
    using System;
    using ICSharpCode.SharpZipLib.Tar;
    using System.Collections.Generic;
    using System.IO ;
    using System.Xml.XPath;
    using System.Xml;
    using System.Reflection;
    

    /// <summary>
    /// Action manager poerforms actions specified in xml.
    /// This reads action manifest form Actions.xml
    /// </summary>
    public class ActionManager
    {
        /// <summary>
        /// Constructs action manager and reads actions from file
        /// </summary>
        public ActionManager()
        {
            // The table must exist before LoadXML adds to it; an empty path makes LoadXML look in
            // the folder of the running assembly.
            actionTable =
                new Dictionary<int, ActionsEntry>();

            // Read actions from file.
            LoadXML(string.Empty);
        }

        /// <summary>
        /// Reads Actions.xml from the given folder instead of the assembly's folder.
        /// </summary>
        public ActionManager(string path)
        {
            actionTable =
                new Dictionary<int, ActionsEntry>();

            // Read actions from file.
            LoadXML(path);

        }

        /// <summary>
        /// loads XML into an XPathNavigator
        /// </summary>
        private void LoadXML(string path)
        {
            XPathDocument xPathDoc;
            XPathNavigator xPathNav;
            XPathNodeIterator itr = null;
            string fileName = string.Empty;
            // Location is the full path of the assembly file; cutting at the last separator leaves
            // its folder, e.g. C:\Setup\Setup.exe becomes C:\Setup.
            string exefolder = Assembly.GetExecutingAssembly().Location;

            // chop off the Setup.exe part
            exefolder = exefolder.Substring(0, exefolder.LastIndexOf(Path.DirectorySeparatorChar));
            
            // Only the empty string selects the assembly folder; any other value is used as the
            // folder holding Actions.xml.
            if (path == string.Empty)
            {
                fileName = Path.Combine(exefolder, "Actions.xml");
            }
            else
            {
                fileName = Path.Combine(path, "Actions.xml");
            }
            

            try
            {
                
                // read xml here
                if (File.Exists(fileName))
                {
                    xPathDoc = new XPathDocument(fileName);
                    xPathNav = xPathDoc.CreateNavigator();

                    // Selects every Action element at any depth in the document.
                    XPathExpression xpathExp = xPathNav.Compile("//Action");
                    itr = xPathNav.Select(xpathExp);
                }
                else  // file does not exist !
                {
                    // A missing file is only logged; the table stays empty, so ExecuteActions
                    // later runs nothing and returns true.
                    Status.Instance.Log.ErrorLog("Actions.xml not found " );
                    return;
                }

                while (itr.MoveNext())
                {
                    // Clone gives a navigator independent of the iterator's position, so walking
                    // the children does not disturb the outer loop.
                    XPathNavigator tempNav = itr.Current.Clone();

                    string elementContent = string.Empty;
                    if (tempNav.HasChildren)
                    {
                        XPathNodeIterator childItr =
                            tempNav.SelectChildren(XPathNodeType.Element);

                        ActionsEntry entry = GetActionsEntry(childItr);
                        if (entry != null)
                        {
                            // Network installations keep every entry; local ones keep only entries
                            // whose ValidInLocalInstallation is true, and that is false when the
                            // element is absent.
                            if (ConsistencyManager.Instance.NetworkInstallation)
                            {
                                AddEntryToTable(entry);
                            }
                            else
                            {
                                // For local we need to see of the Action is valid for local Install
                                if (entry.ValidInLocalInstallation)
                                {
                                    AddEntryToTable(entry);
                                }
                            }
                        }

                    }//End of if
                }//End of for action move next
                
            }
            catch ( Exception er)
            {
                // Any exception, such as a non-numeric ID, ends loading here; entries already
                // added stay in the table and the rest of the file is skipped.
                Status.Instance.Log.ErrorLog("Could not create Action Entries :" + er.Message);
                InstallerUI.Instance.ShowMessage("Error while parsing actions xml :" + er.Message);
            }
        }

        /// <summary>
        /// Parses Xml node and create a Action Entry
        /// </summary>
        /// <param name="_itrr"> current node iterator</param>
        /// <returns>action entry</returns>
        private ActionsEntry GetActionsEntry(XPathNodeIterator _itrr)
        {
            // Fields left unset keep their defaults: ID 0, null Name and Handler,
            // ValidInLocalInstallation false. Unknown element names are ignored, and a repeated
            // element overwrites the earlier value.
            ActionsEntry tempEntry = new ActionsEntry();
            while (_itrr.MoveNext())
            {
                switch (_itrr.Current.LocalName)
                {
                    case "ID":
                        // Int32.Parse throws on non-numeric or empty text; nothing here catches
                        // it, so it ends the whole load in LoadXML.
                        tempEntry.ID = Int32.Parse(_itrr.Current.Value);
                        break;

                    case "Name":
                        tempEntry.Name = _itrr.Current.Value;
                        break;

                    case "Handler":
                        tempEntry.Handler = _itrr.Current.Value;
                        break;

                    case "ValidInLocalInstallation":
                        try
                        {
                            tempEntry.ValidInLocalInstallation = Boolean.Parse(_itrr.Current.Value.Trim());
                        }
                        catch (Exception e)
                        {
                            Status.Instance.Log.ErrorLog("Unable to parse, setting local:" + e.ToString());
                            // Unparseable text counts as valid for local installs, so the entry is
                            // kept rather than dropped.
                            tempEntry.ValidInLocalInstallation = true;
                        }
                        break;
                }

            }
            return tempEntry;
        }

        /// <summary>
        /// Add the entry to the hash table
        /// </summary>
        /// <param name="entry">action entry to be added to the action table</param>
        /// <returns>true else false</returns>
        private bool AddEntryToTable(ActionsEntry entry)
        {
            // On a duplicate ID the first entry read wins and later ones are dropped; LoadXML
            // ignores the returned flag.
            if (!actionTable.ContainsKey(entry.ID))
            {
                // Add to the hash table .
                actionTable.Add(entry.ID, entry);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// implements reverse comparision for indexes
        /// </summary>
        /// <param name="x">object 1</param>
        /// <param name="y">object 2</param>
        /// <returns>reverse comparision</returns>
        static int ReverseCompareIndices(int x, int y)
        {
            // Comparison for a descending sort: IDs 1, 3, 2 sort to 3, 2, 1.
            if (x == y)
                return 0;
            if (x > y)
                return -1;
            if (x < y)
                return 1;
            return 0; // make compiler happy 
        }
        /// <summary>
        /// Comparison for an ascending sort: IDs 3, 1, 2 sort to 1, 2, 3.
        /// </summary>
        static int CompareIndices(int x, int y)
        {
            if (x == y)
                return 0;
            if (x > y)
                return 1;
            if (x < y)
                return -1;

            return 0; // make compiler happy 
        }

        /// <summary>
        /// executes an action by from actionTable
        /// </summary>
        /// <returns>true if successful else false</returns>
        public bool ExecuteActions()
        {
            ICollection<ActionsEntry> collection = 
                actionTable.Values;

            // in case of rollback use this list 
            // of succeful actions
            List<int> succActions = new List<int>();


            // Keys are copied into a list because the key collection cannot be sorted and
            // Dictionary enumeration order is not a sorted order.
            Dictionary<int, ActionsEntry>.KeyCollection arr =
                actionTable.Keys;
            List<int> actionIndices = new List<int>();
            foreach (int i in arr)
            {
                actionIndices.Add(i);
            }
          

            // Install and upgrade go ascending; any other status, including REMOVE, goes
            // descending, so removal handles the highest IDs first.
            if (Status.Instance.CurrentStatus == InstallStatus.INSTALL ||
                    Status.Instance.CurrentStatus == InstallStatus.UPGRADE)
            {
                actionIndices.Sort(CompareIndices);
            }
            else
            {
                // Sort it in reverse order.
                actionIndices.Sort(ReverseCompareIndices);
            }
            

            try
            {

                foreach (int id in actionIndices)
                {
                    // Type.GetType needs an assembly-qualified name unless the type lives in this
                    // assembly or mscorlib; a null type, or one not implementing IAction, throws
                    // into the catch below, which rolls back and returns false.
                    IAction action = (IAction)
                        Activator.CreateInstance(Type.GetType(actionTable[id].Handler));

                    // At most one of the three status blocks below applies; for NOACTION or ERROR
                    // each handler is still created but none of its methods is called.
                    if (Status.Instance.CurrentStatus == InstallStatus.INSTALL)
                    {
                        Status.Instance.Log.InfoLog("Executing " + actionTable[id].Handler);
                        // Execute the action.
                        if (action.DoProcessAction())
                        {
                            Status.Instance.Log.InfoLog("Success : " + actionTable[id].Handler);
                            // add the list of successful actions
                            succActions.Add(
                                actionTable[id].ID);

                        }
                        else
                        {
                            InstallerUI.Instance.ShowMessage("Custom Actions Failed :" + actionTable[id].Handler);
                            // action failed. we need to rollback
                            Status.Instance.Log.InfoLog("Rollback triggerred : Action failed: " + actionTable[id].Name);
                            // Undo covers only the actions that succeeded before this one; the
                            // action that returned false is not undone.
                            RollbackActions(succActions);
                         
                            return false;

                        }

                    }
                    if (Status.Instance.CurrentStatus == InstallStatus.REMOVE)
                    {
                        // Rollback making no sense, if we have failed the Uninstall
                        // we continue to uninstall the rest of the components
                        Status.Instance.Log.InfoLog("Executing " + actionTable[id].Handler);
                        // The returned value is ignored and success is logged regardless, so every
                        // remaining action still runs.
                        action.UndoProcessAction();
                        Status.Instance.Log.InfoLog("Success :" + actionTable[id].Handler);

                    }
                    if (Status.Instance.CurrentStatus == InstallStatus.UPGRADE)
                    {
                        Status.Instance.Log.InfoLog("Executing " + actionTable[id].Handler);
                        if (action.UpgradeProcessAction())
                        {
                            Status.Instance.Log.InfoLog("Success : " + actionTable[id].Handler);
                            // add the list of successful actions
                            succActions.Add(
                                actionTable[id].ID);
                        }
                        else
                        {
                            InstallerUI.Instance.ShowMessage("Custom Actions Failed :" + actionTable[id].Handler);
                            // action failed. we need to rollback
                            Status.Instance.Log.InfoLog("Rollback triggerred : Action failed: " + actionTable[id].Name);
                            RollbackActions(succActions);

                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception anywhere, including one thrown inside an action, undoes the actions
                // that succeeded and returns false.
                InstallerUI.Instance.ShowMessage("Exception while executing actions :" + e.Message);
                Status.Instance.Log.ErrorLog("Returning false from Action Manager :" + e.Message);
                RollbackActions(succActions);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// undo the actions which have succeeded
        /// </summary>
        /// <param name="list">list of succeeded actions</param>
        private void RollbackActions(List<int> list)
        {
            // Each handler is created afresh, so an undo cannot rely on state held by the instance
            // that ran the action.
            try
            {
                if (list.Count > 0)
                {
                    // Undo runs in descending ID order, as remove does, the reverse of the order the
                    // actions succeeded in; an exception in one undo is logged and the rest go on.
                    list.Reverse();
                    foreach (int i in list)
                    {
                        try
                        {
                            IAction action = (IAction)
                            Activator.CreateInstance(Type.GetType(actionTable[i].Handler));
                            Status.Instance.Log.InfoLog("Rollback triggerred : Undoing : " + actionTable[i].Handler);
                            action.UndoProcessAction();
                        }
                        catch (Exception e)
                        {
                            Status.Instance.Log.ErrorLog("Performing Rollback... Error: " + e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Performing Rollback... Error: " + e.ToString());

            }
        }

        #region private members

        /// <summary>
        /// key is the id key and action entry is the value.
        /// </summary>
        private Dictionary<int, ActionsEntry> actionTable;
        #endregion

    }
}
