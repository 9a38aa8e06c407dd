/*
 * A small borderless, topmost dialog created fresh for each use. SetVariables fills the caption,
 * body and button labels, the caller shows it, and Result is true only if the first button closed
 * it. Like DialogForm, it is dragged with the left mouse button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melsatia.Installer
{
	/// <summary>
	/// Summary description for SmallDialog.
	/// </summary>
	public class SmallDialog: System.Windows.Forms.Form
	{
		/// <summary>
		/// False until Button1 is clicked, so closing the dialog any other way reads as a no.
		/// </summary>
		private bool result=false;
		
		private Point moveStart ;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button Button1;
		private System.Windows.Forms.Button Button2;
		private System.Windows.Forms.Label labelBodyText;
		private System.Windows.Forms.Label labelCaption;
		public bool Result
		{
			get
			{return result;}
		}
		public SmallDialog()
		{
			InitializeComponent();
            this.BackgroundImage = (System.Drawing.Image)InstallerResourceManager.Instance.GetObject("SmallerBox");
		}

		private void CarveDialog()
		{
		}
		public void SetVariables(string captionText, string bodyText, string button1Text, string button2Text)
		{
			this.labelCaption.Text= captionText;
			this.labelBodyText.Text = bodyText;
			// Body text over 130 characters drops the label's font by one point, from 8.25 to 7.25
			// with the designer font.
			if(labelBodyText.Text.Length > 130)
			{
				Font newFont = new Font(labelBodyText.Font.FontFamily, labelBodyText.Font.Size-1);
				labelBodyText.Font= newFont;
			}
			this.Button1.Text = button1Text;
			// For one button, Button2 is hidden and Button1 is placed at the midpoint of the
			// form's Left and Right, less half its width. A Left of 100 and width of 240 give
			// (100+340)/2 - 47 = 173.
			if(button2Text.Equals(""))
			{
				Button2.Visible=false;
				Button1.Left =(this.Left+this.Right)/2 - Button1.Size.Width/2;

			}
			else
				this.Button2.Text= button2Text;
		}


		private void Button1_Click(object sender, System.EventArgs e)
		{
			result = true;
			this.Close();
		}

		private void Button2_Click(object sender, System.EventArgs e)
		{
			result = false;
			this.Close();
		}

		private void SmallDialog_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Left)
			{
				moveStart = new Point(e.X, e.Y);  
			}
		}

		/// <summary>
		/// Same drag as in DialogForm: the form moves by the cursor's offset from the point stored
		/// on mouse down.
		/// </summary>
		private void SmallDialog_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if((e.Button & MouseButtons.Left) != 0)
			{
				Point p = new Point(e.X - moveStart.X, e.Y - moveStart.Y); 
				this.Location = new Point(this.Location.X+p.X, this.Location.Y+p.Y);
			}

	
		}

		private void SmallDialog_Load(object sender, System.EventArgs e)
		{
			CarveDialog();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SmallDialog));
            this.Button1 = new System.Windows.Forms.Button();
            this.Button2 = new System.Windows.Forms.Button();
            this.labelBodyText = new System.Windows.Forms.Label();
            this.labelCaption = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Button1
            // 
            this.Button1.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Button1.Location = new System.Drawing.Point(16, 135);
            this.Button1.Name = "Button1";
            this.Button1.Size = new System.Drawing.Size(95, 24);
            this.Button1.TabIndex = 0;
            this.Button1.UseVisualStyleBackColor = true;
            this.Button1.Click += new System.EventHandler(this.Button1_Click);
            // 
            // Button2
            // 
            this.Button2.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Button2.Location = new System.Drawing.Point(127, 135);
            this.Button2.Name = "Button2";
            this.Button2.Size = new System.Drawing.Size(95, 24);
            this.Button2.TabIndex = 1;
            this.Button2.UseVisualStyleBackColor = true;
            this.Button2.Click += new System.EventHandler(this.Button2_Click);
            // 
            // labelBodyText
            // 
            this.labelBodyText.BackColor = System.Drawing.Color.Transparent;
            this.labelBodyText.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelBodyText.Location = new System.Drawing.Point(20, 45);
            this.labelBodyText.Name = "labelBodyText";
            this.labelBodyText.Size = new System.Drawing.Size(191, 87);
            this.labelBodyText.TabIndex = 2;
            this.labelBodyText.Text = "label1";
            // 
            // labelCaption
            // 
            this.labelCaption.BackColor = System.Drawing.Color.Transparent;
            this.labelCaption.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCaption.Location = new System.Drawing.Point(46, 24);
            this.labelCaption.Name = "labelCaption";
            this.labelCaption.Size = new System.Drawing.Size(176, 24);
            this.labelCaption.TabIndex = 3;
            this.labelCaption.Text = "label1";
            // 
            // SmallDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(240, 168);
            this.Controls.Add(this.labelCaption);
            this.Controls.Add(this.labelBodyText);
            this.Controls.Add(this.Button2);
            this.Controls.Add(this.Button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SmallDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Melsatia";
            this.TopMost = true;
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SmallDialog_MouseMove);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SmallDialog_MouseDown);
            this.Load += new System.EventHandler(this.SmallDialog_Load);
            this.ResumeLayout(false);

		}
		#endregion

	}
}
