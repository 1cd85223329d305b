namespace RemoteSupport.Configure
{
	partial class Configure
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Configure));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.btnGenerateSrvKey = new System.Windows.Forms.Button();
			this.lblServerKey = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.cbShowPassword = new System.Windows.Forms.CheckBox();
			this.lblPwdMatch = new System.Windows.Forms.Label();
			this.tbPwdConfirm = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.tbPwdEnter = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.lblUriMatch = new System.Windows.Forms.Label();
			this.tbProxyURL = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.lblCertificateError = new System.Windows.Forms.Label();
			this.lblCertificate = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.btnBrowseCert = new System.Windows.Forms.Button();
			this.btnBuild = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnSave = new System.Windows.Forms.Button();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.tbPath = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.radioPath = new System.Windows.Forms.RadioButton();
			this.radioSubject = new System.Windows.Forms.RadioButton();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.btnGenerateSrvKey);
			this.groupBox1.Controls.Add(this.lblServerKey);
			this.groupBox1.Location = new System.Drawing.Point(13, 13);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(409, 46);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Server-side key";
			// 
			// btnGenerateSrvKey
			// 
			this.btnGenerateSrvKey.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnGenerateSrvKey.Location = new System.Drawing.Point(294, 12);
			this.btnGenerateSrvKey.Name = "btnGenerateSrvKey";
			this.btnGenerateSrvKey.Size = new System.Drawing.Size(108, 23);
			this.btnGenerateSrvKey.TabIndex = 1;
			this.btnGenerateSrvKey.Text = "Generate new key";
			this.btnGenerateSrvKey.UseVisualStyleBackColor = true;
			this.btnGenerateSrvKey.Click += new System.EventHandler(this.OnBtnGenerateSrvKeyClick);
			// 
			// lblServerKey
			// 
			this.lblServerKey.AutoSize = true;
			this.lblServerKey.Location = new System.Drawing.Point(6, 16);
			this.lblServerKey.Name = "lblServerKey";
			this.lblServerKey.Size = new System.Drawing.Size(35, 13);
			this.lblServerKey.TabIndex = 0;
			this.lblServerKey.Text = "label1";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.cbShowPassword);
			this.groupBox2.Controls.Add(this.lblPwdMatch);
			this.groupBox2.Controls.Add(this.tbPwdConfirm);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.tbPwdEnter);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Location = new System.Drawing.Point(13, 65);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(409, 99);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Client-side password";
			// 
			// cbShowPassword
			// 
			this.cbShowPassword.AutoSize = true;
			this.cbShowPassword.Location = new System.Drawing.Point(262, 22);
			this.cbShowPassword.Name = "cbShowPassword";
			this.cbShowPassword.Size = new System.Drawing.Size(101, 30);
			this.cbShowPassword.TabIndex = 5;
			this.cbShowPassword.Text = "Show password\r\ncharacters";
			this.cbShowPassword.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			this.cbShowPassword.UseVisualStyleBackColor = true;
			this.cbShowPassword.CheckedChanged += new System.EventHandler(this.OnShowPasswordCheckedChanged);
			// 
			// lblPwdMatch
			// 
			this.lblPwdMatch.AutoSize = true;
			this.lblPwdMatch.ForeColor = System.Drawing.Color.Red;
			this.lblPwdMatch.Location = new System.Drawing.Point(65, 68);
			this.lblPwdMatch.Name = "lblPwdMatch";
			this.lblPwdMatch.Size = new System.Drawing.Size(35, 13);
			this.lblPwdMatch.TabIndex = 4;
			this.lblPwdMatch.Text = "label3";
			// 
			// tbPwdConfirm
			// 
			this.tbPwdConfirm.Location = new System.Drawing.Point(68, 45);
			this.tbPwdConfirm.Name = "tbPwdConfirm";
			this.tbPwdConfirm.Size = new System.Drawing.Size(188, 20);
			this.tbPwdConfirm.TabIndex = 3;
			this.tbPwdConfirm.UseSystemPasswordChar = true;
			this.tbPwdConfirm.TextChanged += new System.EventHandler(this.OnPwdConfirmTextChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(45, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Confirm:";
			// 
			// tbPwdEnter
			// 
			this.tbPwdEnter.Location = new System.Drawing.Point(68, 19);
			this.tbPwdEnter.Name = "tbPwdEnter";
			this.tbPwdEnter.Size = new System.Drawing.Size(188, 20);
			this.tbPwdEnter.TabIndex = 1;
			this.tbPwdEnter.UseSystemPasswordChar = true;
			this.tbPwdEnter.TextChanged += new System.EventHandler(this.OnPwdEnterTextChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 22);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(56, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Password:";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.lblUriMatch);
			this.groupBox3.Controls.Add(this.tbProxyURL);
			this.groupBox3.Controls.Add(this.label3);
			this.groupBox3.Location = new System.Drawing.Point(13, 171);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(409, 65);
			this.groupBox3.TabIndex = 3;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Proxy URL";
			// 
			// lblUriMatch
			// 
			this.lblUriMatch.AutoSize = true;
			this.lblUriMatch.ForeColor = System.Drawing.Color.Red;
			this.lblUriMatch.Location = new System.Drawing.Point(65, 43);
			this.lblUriMatch.Name = "lblUriMatch";
			this.lblUriMatch.Size = new System.Drawing.Size(35, 13);
			this.lblUriMatch.TabIndex = 2;
			this.lblUriMatch.Text = "label4";
			// 
			// tbProxyURL
			// 
			this.tbProxyURL.Location = new System.Drawing.Point(68, 20);
			this.tbProxyURL.Name = "tbProxyURL";
			this.tbProxyURL.Size = new System.Drawing.Size(334, 20);
			this.tbProxyURL.TabIndex = 1;
			this.tbProxyURL.TextChanged += new System.EventHandler(this.OnProxyUrlTextChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(6, 23);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(51, 13);
			this.label3.TabIndex = 0;
			this.label3.Text = "Full URL:";
			// 
			// lblCertificateError
			// 
			this.lblCertificateError.AutoSize = true;
			this.lblCertificateError.ForeColor = System.Drawing.Color.Red;
			this.lblCertificateError.Location = new System.Drawing.Point(65, 39);
			this.lblCertificateError.Name = "lblCertificateError";
			this.lblCertificateError.Size = new System.Drawing.Size(35, 13);
			this.lblCertificateError.TabIndex = 6;
			this.lblCertificateError.Text = "label5";
			// 
			// lblCertificate
			// 
			this.lblCertificate.AutoSize = true;
			this.lblCertificate.Location = new System.Drawing.Point(65, 16);
			this.lblCertificate.Name = "lblCertificate";
			this.lblCertificate.Size = new System.Drawing.Size(35, 13);
			this.lblCertificate.TabIndex = 5;
			this.lblCertificate.Text = "label5";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 16);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(46, 13);
			this.label4.TabIndex = 4;
			this.label4.Text = "Subject:";
			// 
			// btnBrowseCert
			// 
			this.btnBrowseCert.Location = new System.Drawing.Point(327, 34);
			this.btnBrowseCert.Name = "btnBrowseCert";
			this.btnBrowseCert.Size = new System.Drawing.Size(75, 23);
			this.btnBrowseCert.TabIndex = 3;
			this.btnBrowseCert.Text = "Browse...";
			this.btnBrowseCert.UseVisualStyleBackColor = true;
			this.btnBrowseCert.Click += new System.EventHandler(this.OnBtnBrowseCertClick);
			// 
			// btnBuild
			// 
			this.btnBuild.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnBuild.Location = new System.Drawing.Point(234, 365);
			this.btnBuild.Name = "btnBuild";
			this.btnBuild.Size = new System.Drawing.Size(107, 23);
			this.btnBuild.TabIndex = 4;
			this.btnBuild.Text = "Save and Build";
			this.btnBuild.UseVisualStyleBackColor = true;
			this.btnBuild.Click += new System.EventHandler(this.OnBtnBuildClick);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(347, 365);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.OnBtnCancelClick);
			// 
			// btnSave
			// 
			this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSave.Location = new System.Drawing.Point(153, 365);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(75, 23);
			this.btnSave.TabIndex = 6;
			this.btnSave.Text = "Save";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.OnBtnSaveClick);
			// 
			// openFileDialog
			// 
			this.openFileDialog.Filter = "DER or Base-64 encoded X.509 (*.CER)|*.cer|Personal Information Exchange PKCS #12 " +
			"(*.PFX)|*.pfx";
			this.openFileDialog.Title = "Select proxy public key";
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.tbPath);
			this.groupBox4.Controls.Add(this.label5);
			this.groupBox4.Controls.Add(this.radioPath);
			this.groupBox4.Controls.Add(this.radioSubject);
			this.groupBox4.Controls.Add(this.lblCertificateError);
			this.groupBox4.Controls.Add(this.label4);
			this.groupBox4.Controls.Add(this.lblCertificate);
			this.groupBox4.Controls.Add(this.btnBrowseCert);
			this.groupBox4.Location = new System.Drawing.Point(13, 242);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(409, 117);
			this.groupBox4.TabIndex = 7;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Proxy certificate";
			// 
			// tbPath
			// 
			this.tbPath.Location = new System.Drawing.Point(171, 86);
			this.tbPath.Name = "tbPath";
			this.tbPath.Size = new System.Drawing.Size(231, 20);
			this.tbPath.TabIndex = 10;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(6, 65);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(48, 13);
			this.label5.TabIndex = 9;
			this.label5.Text = "Load by:";
			// 
			// radioPath
			// 
			this.radioPath.AutoSize = true;
			this.radioPath.Location = new System.Drawing.Point(68, 87);
			this.radioPath.Name = "radioPath";
			this.radioPath.Size = new System.Drawing.Size(97, 17);
			this.radioPath.TabIndex = 8;
			this.radioPath.TabStop = true;
			this.radioPath.Text = "Path on server:";
			this.radioPath.UseVisualStyleBackColor = true;
			this.radioPath.CheckedChanged += new System.EventHandler(this.OnRadioPathCheckedChanged);
			// 
			// radioSubject
			// 
			this.radioSubject.AutoSize = true;
			this.radioSubject.Location = new System.Drawing.Point(68, 63);
			this.radioSubject.Name = "radioSubject";
			this.radioSubject.Size = new System.Drawing.Size(284, 17);
			this.radioSubject.TabIndex = 7;
			this.radioSubject.TabStop = true;
			this.radioSubject.Text = "Locate Subject name in Personal Store (Windows only)";
			this.radioSubject.UseVisualStyleBackColor = true;
			// 
			// Configure
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(434, 400);
			this.Controls.Add(this.groupBox4);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnBuild);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Configure";
			this.Text = "Configure";
			this.Load += new System.EventHandler(this.OnFormLoad);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.groupBox4.ResumeLayout(false);
			this.groupBox4.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnGenerateSrvKey;
		private System.Windows.Forms.Label lblServerKey;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label lblPwdMatch;
		private System.Windows.Forms.TextBox tbPwdConfirm;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox tbPwdEnter;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.TextBox tbProxyURL;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button btnBuild;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label lblUriMatch;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.CheckBox cbShowPassword;
		private System.Windows.Forms.Label lblCertificate;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btnBrowseCert;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.Label lblCertificateError;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.TextBox tbPath;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.RadioButton radioPath;
		private System.Windows.Forms.RadioButton radioSubject;
	}
}
