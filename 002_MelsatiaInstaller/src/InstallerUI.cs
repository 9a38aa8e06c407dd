using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using System.Drawing.Imaging;
using System.Resources;


namespace Melsatia.Installer
{
	/// <summary>
	/// This is the InstallUI class, this is a singleton class
	/// </summary>
	public class InstallerUI : Form
	{
		private static object _syncRoot = new Object();
		/// <summary>
		/// this is the Installer UI singleton object
		/// </summary>
		private static InstallerUI _self = null;
		private System.Windows.Forms.ProgressBar progressBar;

		private bool showUI = true;
		private int barOffset = 1;
		private int lastProgressBarValue;
		private IExit iexit;
		private bool debugInstaller;

		private System.ComponentModel.IContainer components;
		private SmallDialog smallDialog = new SmallDialog();

		public static InstallerUI Instance
		{
			get
			{
				lock(_syncRoot)
				{
					if(_self == null)
					{
						_self = new InstallerUI();
					}
				}
				return _self;
			}
		}

		/// <summary>
		/// To show or not to show the UI
		/// </summary>
		public bool ShowUI
		{
			get { return showUI; }
			set { showUI = value; }
		}
		
		/// <summary>
		/// any thread that has the handle to the UI can abort the installation by calling this
		/// this tells the looping threads of the interest to terminate
		/// </summary>
		public IExit ExitApp
		{
			set { iexit = value; }
			get { return iexit; }
		}
	
		private System.Windows.Forms.Label label;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label labelCaption;
		private System.Windows.Forms.Label labelImage1;
		private System.Windows.Forms.Label labelImage2;
		private System.Windows.Forms.Label labelImage3;
		private System.Windows.Forms.Button Abort;

		/// <summary>
		/// for inheritance purpose
		/// </summary>
		protected InstallerUI()
		{
			string debugInstaller = Environment.GetEnvironmentVariable("DEBUGINSTALLER");
			if (debugInstaller != String.Empty && debugInstaller != null)
				this.debugInstaller = true;

			// this is called to allow calling to UI control without marshalling across appdomains
			CheckForIllegalCrossThreadCalls = false;

			//initialize the UI components
			InitializeComponent();
		}
		public void SetlabelText(string labelText)
		{
			try
			{
				if (this.InvokeRequired)
				{
					this.BeginInvoke(new SetLabelTextDelegate(SetlabelText), new Object[] { labelText });
					return;
				}
				label.ResetText();
				label.Text = labelText;
			}
			catch
			{}
		}

		public void SetText(bool install)
		{   
			if (this.InvokeRequired)
			{
				// usually 'this' is INstallUI : but could be something else 
				// whose thread is not this instance's thread
				this.BeginInvoke(new SetTextDelegate(SetText), new Object[] { install });
				return;
			}
			Abort.BackgroundImage = (Image)InstallerResourceManager.Instance.GetObject("CancelButton");
			labelCaption.Text = InstallerResourceManager.Instance.GetResourceString("MelsatiaCaption");

			if (install)
			{
				label.Text = InstallerResourceManager.Instance.GetResourceString("DependenciesDownloaded");
				Abort.Visible = true;
			}
			else
			{
				labelImage1.Text = "";
				labelImage2.Text = "";
				labelImage3.Text = "";
				label.Text = InstallerResourceManager.Instance.GetResourceString("UninstallingMelsatia");
				Abort.Visible = false;
			}
		}

		/// <summary>
		/// in a multi-threaded environment, it would be nice if we offset the progress bar increment by a certain value
		/// this allows the user feedback to be better and more visible
		/// </summary>
		/// <param name="percentage">the increment percentage value</param>
		/// <param name="value">the range of the progress bar - the maxvalue</param>
		public void SetOffset(int percentage, int value)
		{
			barOffset = value / percentage;
			if (barOffset == 0)
				barOffset = 1;
		}

		/// <summary>
		/// reset the progress bar range
		/// </summary>
		/// <param name="maxRange">maximun range of the progress bar</param>
		public void SetProgressBarRange(int maxRange)
		{
			lastProgressBarValue = 0;
			progressBar.Minimum = 0;
			progressBar.Maximum = maxRange;
		}

		/// <summary>
		/// this is used to display messagebox that are not toplevelwindows
		/// </summary>
		/// <param name="message"></param>
		public void ShowMessage(string message)
		{
			if (debugInstaller)
				MessageBox.Show(message);
		}

		/// <summary>
		/// offsets the increment of the progress bar with the offset value and increments the progress bar
		/// </summary>
		/// <param name="value">the increment just before the offset value is factored in</param>
		public void IncrementProgressBarWithOffest(int value)
		{
			//do it only if the valueis there 
			//this will require a bit more of careful selection of initial ranges and offsets 
			//so that no progress would happen for 
			if (value % barOffset == 0)
			{
				lastProgressBarValue++;
				IncrementProgressBar(1);
			}
		}

		/// <summary>
		/// offsets the increment of progress bar by
		/// </summary>
		/// <param name="value">the increment to the progress bar</param>
		public void IncrementProgressBarBy(int value)
		{
			lastProgressBarValue += value;
			IncrementProgressBar(value);
			System.Threading.Thread.Sleep(500);

		}

		/// <summary>
		/// moves the bar on the window's own thread, as SetText does: the download threads call in
		/// together, and Mono's drawing (libgdiplus) breaks when several threads draw at once
		/// </summary>
		private void IncrementProgressBar(int value)
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new IncrementDelegate(IncrementProgressBar), new Object[] { value });
				return;
			}
			progressBar.Increment(value);
			progressBar.Invalidate();
		}

		/// <summary>
		/// sets the background image to be repelcened by installbackground or uninstall background image
		/// </summary>
		/// <param name="install">true changes background image to install</param>
		public void SetBackgroundImage(bool install)
		{
			if (install)
				BackgroundImage = (Image)InstallerResourceManager.Instance.GetObject("Install");
			else
				BackgroundImage = (Image)InstallerResourceManager.Instance.GetObject("UnInstall");
			SetText(install);

		}
		/// <summary>
		/// Preprocess Function to do minimal window message handling - this being a modal dialog
		/// usually there not anything to thread the control, to prevent the user from terminating abruptly
		/// this function checks for Alt-F4 press
		/// </summary>
		/// <param name="m">the message that is being handled</param>
		/// <returns>true - means it has handled the message
		/// </returns>
		public override bool PreProcessMessage(ref Message m)
		{
			Keys key = (Keys)(int)m.WParam;
			if (key == Keys.F4 && Control.ModifierKeys == Keys.Alt)
			{
				if (Abort.Enabled == false)
				{
					// eating up user inputs when installer is in uninstall step
					return true;
				}
				else
				{
					smallDialog.SetVariables(InstallerResourceManager.Instance.GetResourceString("QuitInstallationCaption"), InstallerResourceManager.Instance.GetResourceString("QuitInstallation"), InstallerResourceManager.Instance.GetResourceString("Yes"), InstallerResourceManager.Instance.GetResourceString("No"));
					smallDialog.ShowDialog();
					if (smallDialog.Result == true && Abort.Enabled == true)
					{
						System.Threading.Thread thread = new System.Threading.Thread(new ThreadStart(iexit.Exit));
						thread.Name = "Application Terminating Thread";
						thread.Start();
					}
					else
						return true;
				}
			}
			return base.PreProcessMessage (ref m);
		}

		/// <summary>
		/// this actually makes the window visible
		/// </summary>
		public void ShowMe()
		{
			if(showUI)
				ShowDialog();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallerUI));
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.label = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.labelCaption = new System.Windows.Forms.Label();
			this.labelImage1 = new System.Windows.Forms.Label();
			this.labelImage2 = new System.Windows.Forms.Label();
			this.Abort = new System.Windows.Forms.Button();
			this.labelImage3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			this.progressBar.BackColor = System.Drawing.Color.White;
			this.progressBar.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(231)), ((System.Byte)(82)), ((System.Byte)(0)));
			this.progressBar.Location = new System.Drawing.Point(47, 263);
			this.progressBar.Margin = new System.Windows.Forms.Padding(0);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(362, 19);
			this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.progressBar.TabIndex = 0;
			// 
			// label
			// 
			this.label.AutoSize = true;
			this.label.BackColor = System.Drawing.Color.Transparent;
			this.label.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label.Location = new System.Drawing.Point(44, 240);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(0, 13);
			this.label.TabIndex = 1;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(504, 223);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(35, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "label1";
			// 
			// labelCaption
			// 
			this.labelCaption.AutoSize = true;
			this.labelCaption.BackColor = System.Drawing.Color.Transparent;
			this.labelCaption.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelCaption.ForeColor = System.Drawing.Color.White;
			this.labelCaption.Location = new System.Drawing.Point(39, 6);
			this.labelCaption.Name = "labelCaption";
			this.labelCaption.Size = new System.Drawing.Size(0, 16);
			this.labelCaption.TabIndex = 3;
			// 
			// labelImage1
			// 
			this.labelImage1.BackColor = System.Drawing.Color.Transparent;
			this.labelImage1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(177)));
			this.labelImage1.ForeColor = System.Drawing.Color.SaddleBrown;
			this.labelImage1.Location = new System.Drawing.Point(20, 187);
			this.labelImage1.Name = "labelImage1";
			this.labelImage1.Size = new System.Drawing.Size(144, 35);
			this.labelImage1.TabIndex = 4;
			// 
			// labelImage2
			// 
			this.labelImage2.BackColor = System.Drawing.Color.Transparent;
			this.labelImage2.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelImage2.ForeColor = System.Drawing.Color.SaddleBrown;
			this.labelImage2.Location = new System.Drawing.Point(171, 187);
			this.labelImage2.Name = "labelImage2";
			this.labelImage2.Size = new System.Drawing.Size(144, 35);
			this.labelImage2.TabIndex = 5;
			// 
			// Abort
			// 
			this.Abort.AutoSize = true;
			this.Abort.BackColor = System.Drawing.Color.Transparent;
			this.Abort.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.Abort.FlatAppearance.BorderSize = 0;
			this.Abort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.Abort.Location = new System.Drawing.Point(425, 6);
			this.Abort.Name = "Abort";
			this.Abort.Size = new System.Drawing.Size(25, 23);
			this.Abort.TabIndex = 7;
			this.Abort.TabStop = false;
			this.Abort.UseVisualStyleBackColor = false;
			this.Abort.Click += new System.EventHandler(this.Abort_Click);
			this.Abort.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Abort_MouseDown);
			this.Abort.MouseMove += new MouseEventHandler(this.Abort_Move);
			// 
			// labelImage3
			// 
			this.labelImage3.BackColor = System.Drawing.Color.Transparent;
			this.labelImage3.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelImage3.ForeColor = System.Drawing.Color.SaddleBrown;
			this.labelImage3.Location = new System.Drawing.Point(314, 187);
			this.labelImage3.Name = "labelImage3";
			this.labelImage3.Size = new System.Drawing.Size(136, 44);
			this.labelImage3.TabIndex = 6;
			// 
			// InstallerUI
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Orange;
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.ClientSize = new System.Drawing.Size(457, 301);
			this.ControlBox = false;
			this.Controls.Add(this.Abort);
			this.Controls.Add(this.labelImage3);
			this.Controls.Add(this.labelImage2);
			this.Controls.Add(this.labelImage1);
			this.Controls.Add(this.labelCaption);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label);
			this.Controls.Add(this.progressBar);
			this.ForeColor = System.Drawing.SystemColors.ControlText;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "InstallerUI";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Melsatia";
			this.TransparencyKey = System.Drawing.Color.LavenderBlush;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.InstallerUI_Closing);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.InstallerUI_MouseMove);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.InstallerUI_MouseDown);
			this.Load += new System.EventHandler(this.InstallerUI_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		

		private Point moveStart;

		private void CarveDialog()
		{
		}

		private void InstallerUI_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			//start moving the form around
			if (e.Button == MouseButtons.Left)
			{
				moveStart = new Point(e.X, e.Y);
			}

		}

		private void InstallerUI_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if ((e.Button & MouseButtons.Left) != 0)
			{
				// continue moving the thing around
				Point diff = new Point(e.X - moveStart.X, e.Y - moveStart.Y);
				Point x = new Point(Location.X+diff.X, Location.Y+diff.Y);
				Location = x;
			}
		}

		private void InstallerUI_Closing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
		}

		private void InstallerUI_Load(object sender, System.EventArgs e)
		{
			CarveDialog();
		}

		private void Abort_Click(object sender, System.EventArgs e)
		{
			smallDialog.SetVariables(InstallerResourceManager.Instance.GetResourceString("QuitInstallationCaption"), InstallerResourceManager.Instance.GetResourceString("QuitInstallation"), InstallerResourceManager.Instance.GetResourceString("Yes"), InstallerResourceManager.Instance.GetResourceString("No"));
			smallDialog.ShowDialog();
			if (smallDialog.Result == true && Abort.Enabled == true)
			{
				System.Threading.Thread thread = new System.Threading.Thread(new ThreadStart(iexit.Exit));
				thread.Name = "Application Terminating Thread";
				thread.Start();
			}
		}

		public void DisableAbort()
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new MethodInvoker(DisableAbort));
				return;
			}
			Abort.Enabled = false;
			Abort.BackgroundImage = (Image)InstallerResourceManager.Instance.GetObject("Disabled");
		}

		private void Abort_Move(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (Abort.Enabled == true)
				Abort.BackgroundImage = (Image)InstallerResourceManager.Instance.GetObject("MouseOver");
		}

		private void Abort_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (Abort.Enabled == true)
				Abort.BackgroundImage = (Image)InstallerResourceManager.Instance.GetObject("OnPress");
		}

		private delegate void SetTextDelegate(bool install);
		private delegate void IncrementDelegate(int value);
		private delegate void SetLabelTextDelegate(string labelText);

	}
	/// <summary>
	/// This is class is responsible for defining the next set of tasks
	/// Normal Installation Mode : Check for networkconnectivity , Get the Installation File , Check the file for mulicasting support ,
	/// 							collect the list of files - get install time packs are to be fetched now , use the list to fetch 
	/// 							the approriate files
	/// Networkless Installation Mode : Check for the presence of the melsatia directory in current working directory
	/// 								check the files on that directory for valid hashes if the files are not present then 
	/// 							    fallback to Normal Installation Mode
	/// </summary>
	public class ConsistencyManager
	{
		private static object _obj = new object();
		/// <summary>
		/// to check the singleton pattern
		/// </summary>
		private static ConsistencyManager _self = null;
		
		/// <summary>
		/// Get the ConsistencyManager singleton Instance
		/// </summary>
		public static ConsistencyManager Instance
		{
			get
			{
				if (_self == null)
				{
					lock(_obj)
					{
						if(_self == null)
						{
							_self = new ConsistencyManager();
						}
					}
				}
				return _self;
			}
		}

		/// <summary>
		/// for each consistency manager run
		/// </summary>
		#region state variables
		private ConsistencyStatus state;
		private bool networkInstallation;
		private FileMap fileMap;
		#endregion

		//internal variables
		private string updateServerUrl = String.Empty;
		private FileFetcher fileFetcher = new FileFetcher();
		private int tracker;
		private string version = String.Empty;
		private bool contentInstallerFlag = true; // is true , we download content installer too for the parent package
		private List<FileMapEntry> failedList;
		private string installfilepath = String.Empty; //the install file path
		private string realUpdateServer = string.Empty;
		private Dictionary<string, string> paramsDictionary = new Dictionary<string, string>();
		private string message = "";


		//This is applicable only to a NetworkLess Installation - the Procedure is as below:
		//When the Installer looks in the current directory for AGZs_ folder 
		//The AGZs_ folder in the local directory for installtion has to contains a minimum of 2xml and 1exe as specified below
		// 	-- Params.xml
		//  -- InstallFiles.xml
		//	-- Melsatia.exe
		private string localInstallerMelsatiaDirectoryName = "AGZs_";
		/// <summary>
		/// to store the local path of the installation file
		/// </summary>
		private string localPath = String.Empty;

		/// <summary>
		/// to store the local source path of the installation
		/// </summary>
		private string localSourcePath = String.Empty;

		/// <summary>
		/// Constructor
		/// </summary>
		private ConsistencyManager()
		{
			if (LoadParams())
			{
				tracker = System.Int32.Parse(GetConfigParams("Tracker").Trim());
				version = GetConfigParams("Version").Trim();
				//the updateserver checker - the updateserver field of 
				updateServerUrl = GetConfigParams("UpdateServer").Trim();
				realUpdateServer = GetConfigParams("RealUpdateServer").Trim();
				string nwFlag = GetConfigParams("NetworkInstall").Trim();
				if (nwFlag.Equals("true"))
				{
					networkInstallation = true;
				}
				else
				{
					networkInstallation = false;
				}

				//A flag to check whether the content installer needs to be downloaded with the parent packages
				//You would not want content packagers
				string contentInstaller = GetConfigParams("ContentInstaller").Trim();
				if (contentInstaller.Equals("true"))
				{
					contentInstallerFlag = true;
				}
				else
				{
					contentInstallerFlag = false;
				}

				this.state = ConsistencyStatus.NONCONSISTENT;
			}
		}

		/// <summary>
		/// get a config parameter
		/// </summary>
		/// <param name="param">the parameter name to look for</param>
		/// <returns>string corresponding to the value of the parameter</returns>
		private string GetConfigParams(string param)
		{
			if (paramsDictionary.ContainsKey(param))
				return paramsDictionary[param];
			return String.Empty;
		}

		/// <summary>
		/// Loads the Config Parameters for the Installer Run
		/// </summary>
		private bool LoadParams()
		{
			//load the params - Name-Value pairs
			//Read the params.xml file from the local directory
			System.Xml.XPath.XPathDocument paramsFile;
			System.Xml.XPath.XPathNavigator paramsNavigator;
			System.Xml.XPath.XPathNodeIterator paramsIterator = null;

			string cwd = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			string paramsFilePath = System.IO.Path.Combine(cwd, "Params.xml");

			try
			{
				if (System.IO.File.Exists(paramsFilePath))
				{
					paramsFile = new System.Xml.XPath.XPathDocument(paramsFilePath);
					paramsNavigator = paramsFile.CreateNavigator();
					System.Xml.XPath.XPathExpression paramsExpresion = paramsNavigator.Compile("/Params");

					paramsIterator = paramsNavigator.Select(paramsExpresion);
				}
				else
				{
					//display an error message to launch the installer from installdir
					return false;
				}
				while (paramsIterator.MoveNext())
				{
					System.Xml.XPath.XPathNavigator paramNavigator = paramsIterator.Current.Clone();

					System.Xml.XPath.XPathNodeIterator paramsInstanceIterator;
					if (paramNavigator.HasChildren)
					{
						paramsInstanceIterator = paramNavigator.SelectChildren(System.Xml.XPath.XPathNodeType.Element);
						while (paramsInstanceIterator.MoveNext())
						{
							if (!paramsDictionary.ContainsKey(paramsInstanceIterator.Current.LocalName))
							{
								paramsDictionary.Add(paramsInstanceIterator.Current.LocalName, paramsInstanceIterator.Current.Value);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
                message = InstallerResourceManager.Instance.GetResourceString("ErrorLoadingParams");
				InstallerUI.Instance.ShowMessage(message + e.Message);
				return false;
			}
			return true;			
		}

		#region PROPERTIES

		//NetworkInstallation type
		//this tells you whether the installation is going to be through the net or through a NetworkLess standalone
		//installer executable
		public bool NetworkInstallation
		{
			get
			{
				return networkInstallation;
			}
		}

		//to check if the manager is in state for fetching files
		public ConsistencyStatus Consistent
		{
			get
			{
				return state;
			}
		}

		/// <summary>
		/// get the update server url
		/// </summary>
		public string UpdateServer
		{
			get
			{
				return updateServerUrl;
			}
		}

		public string RealUpdateServer
		{
			get
			{
				return realUpdateServer;
			}
		}

		/// <summary>
		/// return the path of the install files, this is used by the ContentManager 
		/// to load the path for each individual process files
		/// </summary>
		public string InstallXML
		{
			get
			{
				return installfilepath;
			}
		}
		#endregion

		/// <summary>
		/// make the consistency state to a state that is executionable
		/// </summary>
		/// <returns>successful on making the state consistent</returns>
		public bool MakeConsistent()
		{
			//check the online install file for the packages that we are going to install
			//if tracker is 0 atleast issue an installation - this makes sense if it is a switch platform process
			//if it does not exist proceed with the installation fetching files from the network
			installfilepath = FetchInstallationXML();
			
			if (installfilepath == string.Empty)
			{
				message = InstallerResourceManager.Instance.GetResourceString("NetworkDown");
				InstallerUI.Instance.ShowMessage(message);
				InstallerUI.Instance.Close();
				Melsatia.Installer.Utilities.Utilities.ShowDownloadFailure();
				return false;
			}

			//setting the state to executable installation for various modes
			fileMap = new FileMap(installfilepath, true);

			if (fileMap.Length == 0)
			{
				Status.Instance.Log.ErrorLog("No entries in filemap.");
				InstallerUI.Instance.Close();
				Melsatia.Installer.Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption", "ActionsFailed", "Ok");
				return false;
			}

			//Fetch the dependencies : write the files onto disk
			if (FetchDependencies())
			{
				message = InstallerResourceManager.Instance.GetResourceString("FilesFetched");
				InstallerUI.Instance.ShowMessage(message);
			}
			else
			{
				InstallerUI.Instance.Close();
				Melsatia.Installer.Utilities.Utilities.ShowDownloadFailure();
				return false;
			}

			return true;
		}

		/// <summary>
		/// the file map as populated by from installfiles.xml file of the update server
		/// </summary>
		public FileMap CurrentFileMap
		{
			get
			{
				return fileMap;
			}
		}

		/// <summary>
		/// Returns to the client , the last reapplied tracker , this property should only 
		/// be used at the end of the installation
		/// </summary>
		public int Tracker
		{
			get
			{
				return tracker;
			}
			set
			{
				tracker = value;
			}
		}
	
		/// <summary>
		/// fetch the intallation xml from the network
		/// </summary>
		private string FetchInstallationXML()
		{
			string tempFile;
			if (!networkInstallation)
			{
				//do not fetch the file , but copy the files from the 
				//location where we are right now
				localSourcePath = this.GetMelsatiaDirectoryPath();
				Status.Instance.Log.InfoLog("Found Installation" + localSourcePath);
				if (localSourcePath != string.Empty)
				{
					//do a copy in this case
					Melsatia.Installer.Utilities.Utilities.CopyDirectory(localSourcePath, fileFetcher.DestinationPath);
					InstallerUI.Instance.IncrementProgressBarBy(20);
					tempFile = System.IO.Path.Combine(fileFetcher.DestinationPath, "InstallFiles.xml");
					if (System.IO.File.Exists(tempFile))
						return tempFile;
				}
				networkInstallation = true;
			}
			Status.Instance.Log.ErrorLog("No Local Directory for Installation Found.. Falling back to Network Installation");
			//okay if is a network Installation
			string installXmlFile = fileFetcher.FetchFile(Melsatia.Installer.Utilities.Utilities.GetInstallFileUrl(true), "InstallFiles.xml.gz");
			if (installXmlFile == String.Empty)
			{
				return fileFetcher.FetchFile(Melsatia.Installer.Utilities.Utilities.GetInstallFileUrl(false), "InstallFiles.xml");				
			}
			else
			{
				string unzippedFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(installXmlFile), "InstallFiles.xml");
				try
				{
					using (System.IO.FileStream reader = new System.IO.FileStream(installXmlFile, System.IO.FileMode.Open))
					using (System.IO.FileStream writer = new System.IO.FileStream(unzippedFile, System.IO.FileMode.Create))
					{
						if(Melsatia.Installer.Utilities.Utilities.Decompress(reader, writer))
						{
							reader.Close();
							writer.Close();
							return unzippedFile;
						}
						else{
							throw new Exception("Unable to get proper formatted installfiles.xml.gz");
						}
					}
				}
				catch (Exception)
				{
					Status.Instance.Log.ErrorLog("Unable to parse installfiles.gz");
					return fileFetcher.FetchFile(Melsatia.Installer.Utilities.Utilities.GetInstallFileUrl(false), "InstallFiles.xml");				
				}
			}
		}
			
		
		/// <summary>
		/// returns the path that contains the melsatia binary files that are to be installed
		/// </summary>
		/// <returns>the file path of the melsatia directory, if not found return empty string</returns>
		private string GetMelsatiaDirectoryPath()
		{
			string cwd = System.IO.Directory.GetCurrentDirectory();
			string pathdir = System.IO.Path.Combine(cwd, localInstallerMelsatiaDirectoryName);
			string filepath = System.IO.Path.Combine(pathdir, "InstallFiles.xml");
			if (System.IO.File.Exists(filepath))
			{
				return pathdir;
			}
			else
			{
				//now check fo removable drives
				return GetMelsatiaDirectoryPathFromNonFixedMedias();
			}
		}

		/// <summary>
		/// fetches the melsatia directory path from all available non-fixed drives
		/// this is an addition to the feature of being able to install from a melsatia directory
		/// </summary>
		/// <returns>the melsatia path or empty string - to be treated as booleans</returns>
		private string GetMelsatiaDirectoryPathFromNonFixedMedias()
		{
			System.IO.DriveInfo[] systemDrives = System.IO.DriveInfo.GetDrives();
			List<string> driveList = new List<string>();
			foreach (System.IO.DriveInfo drive in systemDrives)
			{
				try
				{
					if (drive.DriveType != System.IO.DriveType.Fixed)
					{
						System.IO.DirectoryInfo drv_info = drive.RootDirectory;
						System.IO.DirectoryInfo[] agz = null;
						try
						{
							agz = drv_info.GetDirectories(this.localInstallerMelsatiaDirectoryName, System.IO.SearchOption.TopDirectoryOnly);
						}
						catch (Exception e)
						{
							Status.Instance.Log.InfoLog("Exception " + e.Message + " Occured");
							continue;
						}
						foreach (System.IO.DirectoryInfo item in agz)
						{
							System.IO.FileInfo[] installFiles = null;
							installFiles = item.GetFiles("InstallFiles.xml", System.IO.SearchOption.TopDirectoryOnly);
							if (installFiles != null)
							{
								string filepath = installFiles[0].FullName;
								System.Xml.XPath.XPathDocument file = new System.Xml.XPath.XPathDocument(filepath);
								System.Xml.XPath.XPathNavigator navigator = file.CreateNavigator();
								System.Xml.XPath.XPathExpression expression = navigator.Compile("/InstallFiles/Files/file");

								System.Xml.XPath.XPathNodeIterator iterator = null;
								iterator = navigator.Select(expression);
								//now move to the first file and get that path 
								iterator.MoveNext();
								System.Xml.XPath.XPathNavigator fileNavigator = iterator.Current.Clone();
								//get all the elements in the file
								System.Xml.XPath.XPathNodeIterator fileChildIterator = fileNavigator.SelectChildren(System.Xml.XPath.XPathNodeType.Element);
								string md5 = null;
								while (fileChildIterator.MoveNext())
								{
									if (fileChildIterator.Current.LocalName.CompareTo("MD5") == 0)
									{
										md5 = fileChildIterator.Current.Value;
										break;
									}
								}
								if (md5.CompareTo(GetConfigParams("MD5Hash")) == 0)
								{
									driveList.Add(item.FullName);	
								}
								else
								{
									Status.Instance.Log.InfoLog("MD5 hash mentioned in file at location : " + filepath + " " + "doesnot match with hash in params.xml");
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					Status.Instance.Log.ErrorLog("Encountered Exception : " + e.Message);
				}
			}
			
			if (driveList.Count > 0)
				return driveList[0];//takes the first AGZ that does not have fixed media
			else
				return String.Empty;
		}

		/// <summary>
		/// fetch the dependencies : binaries to be installed
		/// </summary>
		private bool FetchDependencies()
		{
			failedList = new List<FileMapEntry>();
			
			message = InstallerResourceManager.Instance.GetResourceString("FetchingDependencies");
			InstallerUI.Instance.SetlabelText(message);
			fileFetcher.SetFileMap(fileMap);
			fileFetcher.DownloadFiles();

			//while fetching files - the fileFetcher does a check on MD5 for certifying the files
			//but for filte copied over from a local network location - we need to do a manual check
			//using the checking mechanism of the filemap
			failedList = fileFetcher.getFailedList();
			InstallerUI.Instance.IncrementProgressBarBy(10);

			if (failedList.Count == 0)
			{
				message = InstallerResourceManager.Instance.GetResourceString("DependenciesDownloaded");
				InstallerUI.Instance.ShowMessage(message);
			}
			else
			{
				string fails = String.Empty;
				foreach (FileMapEntry entry in failedList)
				{
					fails += " : " + entry.Name;
				}
				message = InstallerResourceManager.Instance.GetResourceString("CheckNetworkConnections");
				
				if (failedList.Count > 5)
				//if there are more than 5 failures, then it is the networks probably
				//we should not retry again
				//also we need to keep in mind how to recover the system from a partial installation
				{
					return false;
				}
				else
				{
					FileMap newMap = new FileMap();
					foreach (FileMapEntry e in failedList)
					{
						newMap.AddFileMapEntry(e);
					}
					FileFetcher fetcher = new FileFetcher();
					fetcher.SetFileMap(newMap);
					fetcher.DownloadFiles();
					failedList = fetcher.getFailedList();
					if (failedList.Count > 0)
						return false;
				}
			}
			return true;
		}

		private bool CheckSum(FileMapEntry fileMapEntry)
		{
			if (fileMapEntry.HashMD5.Trim().ToUpper() == Melsatia.Installer.Utilities.Utilities.GetHashOfFile(fileMapEntry.LocalPath).Trim())
			{
				return true;
				
			}
			else
			{
					InstallerUI.Instance.ShowMessage("hashfailed for :" + fileMapEntry.Name);
					return false;
			}
		}
		/// <summary>
		/// ensure the consistency of the installer in this stage
		/// </summary>
		public void SetTracker()
		{
			if (Status.Instance.CurrentStatus == InstallStatus.UPGRADE)
			{
				//if the installation is a upgradation : it should go until the tracker is set correct
				if (Status.Instance.Type == InstallerVersion.MELSATIASINGLEUSER || Status.Instance.Type == InstallerVersion.MSI)
				{
					//switched our multiuser
					try
					{
						RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\MelsatiaInstall");
						tracker = (int)regKey.GetValue("BuildTracker");
						regKey.Close();
					}
					catch (Exception e)
					{
						Status.Instance.Log.ErrorLog("Unable to read tracker info from CU :" + e.ToString());
					}
				}
				else
				{
					//the common call to read the tracker - if ever installation switches from multiuser to
					//single user or viz-a-viz
					try
					{
						RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\MelsatiaInstall");
						tracker = (int)regKey.GetValue("BuildTracker");
						regKey.Close();
					}
					catch (Exception e)
					{
						Status.Instance.Log.ErrorLog("Unable to read tracker info from LM :" + e.ToString());
					}
				}
			}
		}
		
		public void SealInstaller()
		{
			Status.Instance.Log.Close();
			//now close the file map
			fileMap.ClearCache();
		}

		public void KillThreads()
		{
			fileFetcher.KillThreads();
		}
		
	}
}
