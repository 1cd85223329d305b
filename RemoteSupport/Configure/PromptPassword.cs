/*
 * Asks for the password of the PFX certificate file Configure loads. OK returns the text in
 * Password; closing the dialog otherwise reports Cancel.
 */
using System;
using System.Windows.Forms;

namespace RemoteSupport.Configure
{
    public class PromptPassword : Form
    {
        public string Password;

        private Label label1;
        private TextBox tbPassword;
        private Button btnOK;
        private Button btnCancel;

        public PromptPassword()
        {
            InitializeComponent();
        }

        void OnBtnOKClick(object sender, EventArgs e)
        {
            Password = tbPassword.Text;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            tbPassword = new TextBox();
            btnOK = new Button();
            btnCancel = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 15);
            label1.Name = "label1";
            label1.Text = "Certificate password:";
            // 
            // tbPassword
            // 
            tbPassword.Location = new System.Drawing.Point(130, 12);
            tbPassword.Name = "tbPassword";
            tbPassword.Size = new System.Drawing.Size(150, 20);
            tbPassword.TabIndex = 0;
            tbPassword.UseSystemPasswordChar = true;
            // 
            // btnOK
            // 
            btnOK.Location = new System.Drawing.Point(124, 45);
            btnOK.Name = "btnOK";
            btnOK.Size = new System.Drawing.Size(75, 23);
            btnOK.TabIndex = 1;
            btnOK.Text = "OK";
            btnOK.Click += new EventHandler(OnBtnOKClick);
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(205, 45);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 2;
            btnCancel.Text = "Cancel";
            // 
            // PromptPassword
            // 
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(292, 80);
            Controls.Add(label1);
            Controls.Add(tbPassword);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PromptPassword";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Certificate password";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
