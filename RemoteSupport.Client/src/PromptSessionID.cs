/*
 * Collects a session ID typed as three groups of four hex characters separated by spaces, plus a
 * password. Each edit re-inserts the separators and then re-checks the input. OK stays disabled
 * until the ID matches the pattern and the password is non-empty. On OK, the spaces are turned
 * into dashes.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using RemoteSupport.Client;

namespace RemoteSupport.Client
{
	public class PromptSessionID : Form
	{
        public string SessionID;
        public string Password;

        private IContainer components;
		private Button btnOK;
		private Label label1;
        private TextBox tbSessionID;
        private Label label2;
        private TextBox tbPassword;
        private int _typedLength;

        public PromptSessionID()
        {
            // Set before the form is shown, so closing it without OK reports Cancel.
            DialogResult = DialogResult.Cancel;
            InitializeComponent();

            // disable ok button until empty text boxes
            btnOK.Enabled = false;
        }

        void OnBtnOKClick(object sender, EventArgs e)
        {
            // For example, "1A2B 3C4D 5E6F" becomes "1A2B-3C4D-5E6F".
            SessionID = tbSessionID.Text.ToUpper().Replace(' ', '-');
            Password = tbPassword.Text;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void VerifyInput()
        {
            // The pattern is unanchored. MaxLength 14 limits the box to exactly three groups and
            // two spaces, and upper-case casing keeps A-F matching.
            Regex regex = new Regex(@"(\d|[A-F]){4} (\d|[A-F]){4} (\d|[A-F]){4}");

            btnOK.Enabled =
                regex.IsMatch(tbSessionID.Text) &&
                !String.IsNullOrEmpty(tbPassword.Text);
        }

        void OnSessionIDTextChanged(object sender, EventArgs e)
        {
            int pos = tbSessionID.SelectionStart;
            string text = tbSessionID.Text;

            // automatically put space in teh position, when typing rather than erasing
            if ((text.Length == 4 || text.Length == 9) && text.Length > _typedLength)
            {
                // Typing the fourth character turns "1A2B" into "1A2B " and moves the caret past
                // the space. Setting Text fires this handler again, and at length 5 nothing more
                // changes.
                text += " ";
                pos ++;
            }

            // correct errors
            if ((text.Length > 4 && text[4] != ' ') || (text.Length > 9 && text[9] != ' '))
            {
                // Pasted text without separators is rebuilt. For example, "1A2B3C4D5E6F" becomes
                // "1A2B 3C4D 5E6F".
                text = text.Replace(" ", "");
                if (text.Length > 4 && text[4] != ' ')
                    text = text.Insert(4, " ");
                if (text.Length > 9 && text[9] != ' ')
                    text = text.Insert(9, " ");
            }

            _typedLength = text.Length;
            tbSessionID.Text = text;
            tbSessionID.SelectionStart = pos;

            VerifyInput();
        }

        void OnPasswordTextChanged(object sender, EventArgs e)
        {
            VerifyInput();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PromptSessionID));
            btnOK = new Button();
            label1 = new Label();
            tbSessionID = new TextBox();
            label2 = new Label();
            tbPassword = new TextBox();
            SuspendLayout();
            // 
            // btnOK
            // 
            btnOK.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            btnOK.Location = new System.Drawing.Point(100, 95);
            btnOK.Name = "btnOK";
            btnOK.Size = new System.Drawing.Size(75, 23);
            btnOK.TabIndex = 1;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += new EventHandler(OnBtnOKClick);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 32);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(122, 13);
            label1.TabIndex = 2;
            label1.Text = "Enter remote session ID:";
            // 
            // tbSessionID
            // 
            tbSessionID.CharacterCasing = CharacterCasing.Upper;
            tbSessionID.Location = new System.Drawing.Point(140, 29);
            tbSessionID.MaxLength = 14;
            tbSessionID.Name = "tbSessionID";
            tbSessionID.Size = new System.Drawing.Size(100, 20);
            tbSessionID.TabIndex = 4;
            tbSessionID.TextChanged += new EventHandler(OnSessionIDTextChanged);
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(12, 59);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(56, 13);
            label2.TabIndex = 5;
            label2.Text = "Password:";
            // 
            // tbPassword
            // 
            tbPassword.Location = new System.Drawing.Point(140, 56);
            tbPassword.Name = "tbPassword";
            tbPassword.Size = new System.Drawing.Size(100, 20);
            tbPassword.TabIndex = 6;
            tbPassword.UseSystemPasswordChar = true;
            tbPassword.TextChanged += new EventHandler(OnPasswordTextChanged);
            // 
            // PromptSessionID
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(275, 130);
            Controls.Add(tbPassword);
            Controls.Add(label2);
            Controls.Add(tbSessionID);
            Controls.Add(label1);
            Controls.Add(btnOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PromptSessionID";
            Text = "Enter Session ID";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
