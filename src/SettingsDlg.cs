/*
 * Modal form for editing the service settings: mediator address and port, NAT detection, trace
 * file name and trace level. The text boxes and the checkbox are public, so the code that opens
 * the dialog fills them beforehand and reads them back afterwards. The dialog itself only reports
 * whether the user confirmed or cancelled. OK keeps the dialog open until the port and the trace
 * level are numbers, which the caller converts.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Galvetro.Mediator
{
	/// <summary>
	/// Dialog for editing the service settings.
	/// </summary>
	public class SettingsDlg : System.Windows.Forms.Form
	{
		/// <summary>
		/// Public so the opening code can set and read the value directly, like the other public
		/// input fields.
		/// </summary>
		public System.Windows.Forms.TextBox textBoxAddress;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.TextBox textBoxPort;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		public System.Windows.Forms.TextBox textBoxTraceFilename;
		public System.Windows.Forms.TextBox textBoxTraceLevel;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		public System.Windows.Forms.CheckBox checkBoxDetectNAT;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SettingsDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
			this.textBoxAddress = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.textBoxPort = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.textBoxTraceFilename = new System.Windows.Forms.TextBox();
			this.textBoxTraceLevel = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.checkBoxDetectNAT = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// textBoxAddress
			// 
			this.textBoxAddress.Location = new System.Drawing.Point(120, 72);
			this.textBoxAddress.Name = "textBoxAddress";
			this.textBoxAddress.Size = new System.Drawing.Size(120, 20);
			this.textBoxAddress.TabIndex = 0;
			this.textBoxAddress.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "Mediator address";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 96);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(96, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "Mediator port";
			// 
			// textBoxPort
			// 
			this.textBoxPort.Location = new System.Drawing.Point(120, 96);
			this.textBoxPort.Name = "textBoxPort";
			this.textBoxPort.Size = new System.Drawing.Size(120, 20);
			this.textBoxPort.TabIndex = 1;
			this.textBoxPort.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 168);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(96, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "Trace level (0-4)";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 144);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(96, 16);
			this.label4.TabIndex = 5;
			this.label4.Text = "Trace file name";
			// 
			// textBoxTraceFilename
			// 
			this.textBoxTraceFilename.Location = new System.Drawing.Point(120, 144);
			this.textBoxTraceFilename.Name = "textBoxTraceFilename";
			this.textBoxTraceFilename.Size = new System.Drawing.Size(120, 20);
			this.textBoxTraceFilename.TabIndex = 3;
			this.textBoxTraceFilename.Text = "";
			// 
			// textBoxTraceLevel
			// 
			this.textBoxTraceLevel.Location = new System.Drawing.Point(120, 168);
			this.textBoxTraceLevel.Name = "textBoxTraceLevel";
			this.textBoxTraceLevel.Size = new System.Drawing.Size(120, 20);
			this.textBoxTraceLevel.TabIndex = 4;
			this.textBoxTraceLevel.Text = "";
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(32, 200);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(80, 24);
			this.buttonOK.TabIndex = 5;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(136, 200);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(24, 24);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(224, 24);
			this.label5.TabIndex = 10;
			this.label5.Text = "Registry settings for the Mediator service";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(17, 121);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(96, 16);
			this.label6.TabIndex = 12;
			this.label6.Text = "Detect NAT";
			// 
			// checkBoxDetectNAT
			// 
			this.checkBoxDetectNAT.Location = new System.Drawing.Point(120, 120);
			this.checkBoxDetectNAT.Name = "checkBoxDetectNAT";
			this.checkBoxDetectNAT.Size = new System.Drawing.Size(16, 16);
			this.checkBoxDetectNAT.TabIndex = 2;
			// 
			// SettingsDlg
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(258, 239);
			this.Controls.Add(this.checkBoxDetectNAT);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.textBoxTraceLevel);
			this.Controls.Add(this.textBoxTraceFilename);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.textBoxPort);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBoxAddress);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "SettingsDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Service settings";
			this.Load += new System.EventHandler(this.SettingsDlg_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void SettingsDlg_Load(object sender, System.EventArgs e)
		{
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			int number;
			if (!Int32.TryParse(textBoxPort.Text, out number) || !Int32.TryParse(textBoxTraceLevel.Text, out number))
			{
				MessageBox.Show(this, "The port and the trace level must be numbers.", Text);
				return;
			}
			// Unlike buttonCancel, buttonOK has no DialogResult set in the designer, so the result
			// has to be set here. Enter also lands here because this button is the form's
			// AcceptButton.
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
