/*
 * A single shared borderless, topmost dialog with a message, two buttons and an optional check
 * box, shown modally to ask a two-way question. Callers fill it with SetText and setCaption, or
 * with ShowMessageBox, which does both and shows it. They read Result and CheckBoxResult after it
 * closes; the first button sets Result true and the second false. Because the same instance is
 * reused, button layout, check box state and the last Result carry over between showings. The form
 * is dragged by pressing and moving the left mouse button over it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Melsatia.Installer
{
	/// <summary>
	/// Summary description for DialogForm.
	/// </summary>
	public class DialogForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Label labelCaption;
        private System.Windows.Forms.CheckBox checkBox;
        private System.Windows.Forms.Label labelCheckBox;
		/// <summary>
		/// Lock for the lazy creation of _self in Instance.
		/// </summary>
		private static object _syncRoot= new object();
		/// <summary>
		/// Starts true and is never reset, so closing without a button keeps the previous answer.
		/// </summary>
		private bool result = true;
		private static DialogForm _self;
		private Point moveStart ;
		private delegate void ShowMessageBoxDelegate(string labelText,  string caption, string button1Text, string button2Text);

		protected DialogForm()
		{
			InitializeComponent();
			this.BackgroundImage=(System.Drawing.Image)InstallerResourceManager.Instance.GetObject("UnInstall");
		}

		/// <summary>
		/// Creates the form on first access under _syncRoot; every later access returns the same
		/// instance.
		/// </summary>
		public static DialogForm Instance
		{
			get
			{
				lock(_syncRoot)
				{
					if(_self == null)
					{
						_self = new DialogForm();
					}
				}
				return _self;
			}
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DialogForm));
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.labelCaption = new System.Windows.Forms.Label();
            this.checkBox = new System.Windows.Forms.CheckBox();
            this.labelCheckBox = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.AutoSize = true;
			this.button1.BackColor = System.Drawing.Color.WhiteSmoke;
			this.button1.Font = new System.Drawing.Font("Verdana", 9f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.button1.Location = new System.Drawing.Point(200, 251);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(106, 29);
			this.button1.TabIndex = 0;
			this.button1.TabStop = false;
			this.button1.UseVisualStyleBackColor = false;
			this.button1.Click += new System.EventHandler(this.Delete_Click);
			// 
			// button2
			// 
			this.button2.AutoSize = true;
			this.button2.BackColor = System.Drawing.Color.WhiteSmoke;
			this.button2.Font = new System.Drawing.Font("Verdana", 9f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.button2.Location = new System.Drawing.Point(327, 251);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(104, 29);
			this.button2.TabIndex = 1;
			this.button2.TabStop = false;
			this.button2.UseVisualStyleBackColor = false;
			this.button2.Click += new System.EventHandler(this.Retain_Click);
			// 
			// labelCaption
			// 
			this.labelCaption.AutoSize = true;
			this.labelCaption.BackColor = System.Drawing.Color.Transparent;
			this.labelCaption.Font = new System.Drawing.Font("Verdana", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelCaption.ForeColor = System.Drawing.Color.White;
			this.labelCaption.Location = new System.Drawing.Point(43, 7);
			this.labelCaption.Name = "labelCaption";
			this.labelCaption.Size = new System.Drawing.Size(52, 16);
			this.labelCaption.TabIndex = 3;
			this.labelCaption.Text = "label1";
			// 
			// checkBox
			// 
			this.checkBox.BackColor = System.Drawing.Color.Transparent;
			this.checkBox.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkBox.Checked = true;
			this.checkBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBox.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.checkBox.Location = new System.Drawing.Point(37, 99);
			this.checkBox.Name = "checkBox";
			this.checkBox.Size = new System.Drawing.Size(374, 31);
			this.checkBox.TabIndex = 4;
			this.checkBox.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkBox.UseVisualStyleBackColor = false;
			this.checkBox.Visible = false;
			// 
			// labelCheckBox
			// 
			this.labelCheckBox.BackColor = System.Drawing.Color.Transparent;
			this.labelCheckBox.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelCheckBox.Location = new System.Drawing.Point(34, 148);
			this.labelCheckBox.Name = "labelCheckBox";
			this.labelCheckBox.Size = new System.Drawing.Size(404, 100);
			this.labelCheckBox.TabIndex = 5;
			this.labelCheckBox.Text = "label1";
			// 
			// DialogForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(164)), ((System.Byte)(88)));
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.ClientSize = new System.Drawing.Size(457, 301);
			this.Controls.Add(this.labelCheckBox);
			this.Controls.Add(this.checkBox);
			this.Controls.Add(this.labelCaption);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DialogForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Melsatia";
			this.TopMost = true;
			this.TransparencyKey = System.Drawing.Color.LavenderBlush;
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.DialogForm_MouseMove);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.DialogForm_MouseDown);
			this.Load += new System.EventHandler(this.DialogForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		/// <summary>
		/// Close on a form shown with ShowDialog hides it without disposing it, so the singleton
		/// can be shown again.
		/// </summary>
		private void Delete_Click(object sender, System.EventArgs e)
		{
			result = true;
			this.Close();
		}

		private void Retain_Click(object sender, System.EventArgs e)
		{
			result = false;
			this.Close();

		}
		public bool Result
		{
			get
			{
				return result;
			}

		}

//		Think we can thread safely access this function. The reasoning being that all the threads
//		will be dead and by the time the package management is called by the main thread..

		public void ShowMessageBox(string labelText,  string caption, string button1Text, string button2Text)
		{
			// When the installer runs without UI, nothing is shown and Result keeps its last
			// value.
			if ((InstallerUI.Instance.ShowUI) )
			{
				SetText(labelText, button1Text, button2Text);
				setCaption(caption);
                this.ShowDialog();
			}

		}

        /// <summary>
        /// Method to the delete the proper content option while uninstalling
        /// </summary>
        public void ShowCheckBox()
        {
            checkBox.Visible = true;
            checkBox.Enabled = true;
            // Each call re-checks the box, so an earlier uncheck does not carry over.
            checkBox.Checked = true;
            checkBox.Text = InstallerResourceManager.Instance.GetResourceString("DeleteContent");
        }

        public bool CheckBoxResult()
        {
            return checkBox.Checked;
        }

        public void HideCheckBox()
        {
            checkBox.Visible = false;
            checkBox.Text = "";
        }
        /// <summary>
        /// This function sets the text in the dialog box
        /// </summary>
        /// <param name="labelText">The label/description for the text</param>
        /// <param name="button1Text">The text for yes button</param>
        /// <param name="button2Text">The text for No button</param>
		public void SetText(string labelText,  string button1Text, string button2Text)
		{

			this.labelCheckBox.Text = labelText;
			this.button1.Text = button1Text;
			// An empty second label gives a one-button dialog: button2 is hidden and button1 takes
			// its place at x 327. button2Text must not be null, since Equals is called on it.
			if(button2Text.Equals(""))
			{
				button2.Visible = false;
				button1.Left =button2.Left;

			}
			else
			{
				// Both buttons again, where an earlier one-button dialog left only the first.
				button2.Visible = true;
				button1.Left = 200;
				this.button2.Text= button2Text;
			}

		}

        public void setCaption(string caption)
        {
            this.labelCaption.Text = caption;
        }
        private void CarveDialog()
        {
        }
		// method to move the dialog
		private void DialogForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Remembers the press point in form coordinates for the drag in DialogForm_MouseMove.
			if(e.Button == MouseButtons.Left)
			{
				moveStart = new Point(e.X, e.Y);  
			}

		}

		public void ShowMe(object obj)
		{
			this.ShowDialog();
		}

		private void DialogForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if((e.Button & MouseButtons.Left) != 0)
			{
				// Moves the form by how far the cursor has drifted from the press point. Pressed
				// at (10,10) and moved to (15,12), the form shifts 5 right and 2 down, which puts
				// the press point back under the cursor.
				Point p = new Point(e.X - moveStart.X, e.Y - moveStart.Y); 
				this.Location = new Point(this.Location.X+p.X, this.Location.Y+p.Y);
			}

	
		}

		private void DialogForm_Load(object sender, System.EventArgs e)
		{
			CarveDialog();
		}
	}
}
