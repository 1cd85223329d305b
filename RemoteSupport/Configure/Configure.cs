/*
 * Edits a deployment configuration, stores it in per-user settings, writes it into the Server,
 * Client and Proxy config files, and on "Save and Build" packages the binaries into
 * self-extracting executables. The form loads stored values in OnFormLoad, and every text edit
 * calls VerifyInput, which shows the warning labels and turns the Build button on or off.
 * SaveSettings copies the controls and the certificate fields into _userSettings. The save and
 * build handlers then read those values back to call UpdateConfigFiles, so settings are always
 * saved before any config file is written. Every path is built from Solutiondir, four directory
 * levels above the running executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using RemoteSupport.Common;
using RemoteSupport.Configure.Properties;
using X509Certificates = System.Security.Cryptography.X509Certificates;
using RegularExpressions = System.Text.RegularExpressions;

namespace RemoteSupport.Configure
{
	public partial class Configure: Form
	{
		/// <summary>
		/// Keys into the per-user settings store; the same names are read back in OnFormLoad,
		/// DataChanged and the save and build handlers.
		/// </summary>
		public const string ServerSideKey = "ServerSideKey";
		public const string ClientSidePassword = "ClientSidePassword";
		public const string ProxyURL = "ProxyURL";
		public const string ProxyPrivateKeyName = "ProxyPrivateKeyName";
		public const string ProxyPublicKeyValue = "ProxyPublicKeyValue";
		public const string ProxyPrivateKeyDesc = "ProxyPrivateKeyDesc";
		public const string ProxyCertificatePath = "ProxyCertificatePath";
		public const string ProxyCertificatePassword = "ProxyCertificatePassword";
		public const string CertificateLoadMethod = "CertificateLoadMethod";
		/// <summary>
		/// Values stored under CertificateLoadMethod; any stored value other than "path", including
		/// an empty one, is treated as the subject method.
		/// </summary>
		public const string CertificateLoadMethodSubject = "subject";
		public const string CertificateLoadMethodPath = "path";
		#region Private data

		private const string DefaultConfig = "Release";
		/// <summary>
		/// Holds the last saved state; DataChanged compares the controls against it to decide
		/// whether Cancel must ask before discarding.
		/// </summary>
		private readonly UserSettings _userSettings = new UserSettings();
		/// <summary>
		/// RSA public key as XML without private parameters, taken from the chosen certificate.
		/// </summary>
		private string _publicKeyValue;
		/// <summary>
		/// Certificate Subject string; doubles as the store lookup name when the subject load
		/// method is used.
		/// </summary>
		private string _privateKeyName;
		/// <summary>
		/// Kept in plain text in memory and only protected with ProtectPassword when written to
		/// settings or the proxy config.
		/// </summary>
		private string _certificatePassword;
		/// <summary>
		/// Cache for Solutiondir; static, so it is shared by every form instance.
		/// </summary>
		private static string _solutionDir;

		#endregion Private data
		public Configure()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Collects the top-level .exe, .dll and .config files of project/bin/config;
		/// subdirectories are not searched.
		/// </summary>
		private IEnumerable<string> GetFiles(string project, string config)
		{
			string binariesDir = BinariesDir(project, config);
			var files = new List<string>();
			foreach (string fileType in new[] { "*.exe", "*.dll", "*.config" })
				files.AddRange(Directory.GetFiles(binariesDir, fileType));
			return files;
		}

		/// <summary>
		/// Feeds every file from the project's Release output into a self-extractor and compiles it
		/// to exename; the using block disposes the extractor even if Compile throws.
		/// </summary>
		private void CreateSFX(string dir, string exename)
		{
			IEnumerable<string> files = GetFiles(dir, DefaultConfig);
			using (var sfx = new CreateSelfExtractor())
			{
				foreach (string fileToProcess in files)
					sfx.AddFile(fileToProcess);
				sfx.Compile(exename);
			}
		}

		/// <summary>
		/// Checks if form data has been changed since last save
		/// </summary>
		private bool DataChanged
		{
			get
			{
				// Only the server key, client password and proxy URL are compared, so changing
				// just the certificate or path does not trigger the discard prompt.
				return
					!_userSettings.Get(ServerSideKey).Equals(lblServerKey.Text) ||
					!UnprotectPassword(_userSettings.Get(ClientSidePassword)).Equals(tbPwdEnter.Text) ||
					!_userSettings.Get(ProxyURL).Equals(tbProxyURL.Text);
			}
		}

		/// <summary>
		/// Saves current settings to user configuration file.
		/// </summary>
		private void SaveSettings()
		{
			_userSettings.Set(ServerSideKey, lblServerKey.Text);
			_userSettings.Set(ClientSidePassword, ProtectPassword(tbPwdEnter.Text));
			_userSettings.Set(ProxyURL, tbProxyURL.Text);
			_userSettings.Set(ProxyPrivateKeyName, _privateKeyName);
			_userSettings.Set(ProxyPublicKeyValue, _publicKeyValue);
			_userSettings.Set(ProxyPrivateKeyDesc, lblCertificate.Text);
			_userSettings.Set(ProxyCertificatePath, tbPath.Text);
			// Stores "path" only when radioPath is checked; any other state is saved as "subject".
			_userSettings.Set(CertificateLoadMethod, radioPath.Checked ? CertificateLoadMethodPath : CertificateLoadMethodSubject);
			_userSettings.Set(ProxyCertificatePassword, ProtectPassword(_certificatePassword));
			_userSettings.Save();
		}

		/// <summary>
		/// Veifies user input and shows/hides warnings in the text
		/// </summary>
		/// <returns>true if all user input looks right</returns>
		private bool VerifyInput()
		{
			bool isValid = true;
			// Minimum password length is six characters; a shorter password reports only this
			// message, even if the confirm box also differs.
			if (tbPwdEnter.Text.Length < 6)
			{//Password is too short
				lblPwdMatch.Text = Resources.PasswordShort;
				isValid = false;
			}
			else if (!tbPwdEnter.Text.Equals(tbPwdConfirm.Text) && !cbShowPassword.Checked)
			{//password text boxes does not match
				lblPwdMatch.Text = Resources.PasswordMismatch;
				isValid = false;
			}
			else
				lblPwdMatch.Text = "";

			// An empty server key blocks the build but shows no message, since the key label
			// itself is the only display.
			if (string.IsNullOrEmpty(lblServerKey.Text))
				isValid = false;

			if (string.IsNullOrEmpty(tbProxyURL.Text))
			{
				lblUriMatch.Text = Resources.URIEmpty;
				isValid = false;
			}
			else
			{
				var uriValidator = new RegularExpressions.Regex("^(http|https)\\://(([a-zA-Z0-9\\-\\.]+\\.[a-zA-Z]{2,5})|(([0-9]{1,3}\\.){3}[0-9]{1,3})|(localhost))(:[0-9]{2,5})?(/[a-zA-Z0-9\\-\\._\\?\\,\\'/\\\\\\+&amp;%\\$#\\=~]+)*/$");
				if (!uriValidator.IsMatch(tbProxyURL.Text))
				{
					lblUriMatch.Text = Resources.URIInvalid;
					isValid = false;
				}
				else
					lblUriMatch.Text = "";
			}

			if (string.IsNullOrEmpty(_publicKeyValue) || string.IsNullOrEmpty(_privateKeyName))
			{
				lblCertificateError.Text = Resources.NoCertificate;
				isValid = false;
			}
			else
				lblCertificateError.Text = "";

			// Build is enabled only after a successful check; OnBtnBuildClick does not re-check
			// the input itself.
			btnBuild.Enabled = isValid;
			return isValid;
		}


		/// <summary>
		/// Updates Server and proxy configuration files
		/// </summary>
		/// <param name="serverKey">Unique server identifier</param>
		/// <param name="proxyUrl">RSlite proxy URI</param>
		/// <param name="clientPassword">Client password to generate SHA512 hash for proxy configuration file</param>
		/// <param name="proxyPublicKey">RSlite Proxy public part of RSA key</param>
		/// <param name="privateKeyName">Name of RSlite Proxy private key, stored externally, usually Personal store Subject name</param>
		/// <param name="config">Build configuration for files to process</param>
		/// <param name="locateByPath">Locate RSlite Proxy private certificate by path</param>
		/// <param name="certificatePath">Path to certificate on binary format</param>
		/// <param name="certificatePassword">Plain text password associated with certificate. If didn't exists, pass empty string</param>
		public static void UpdateConfigFiles(
			string serverKey,
			string proxyUrl,
			string clientPassword,
			string proxyPublicKey,
			string privateKeyName,
			string config,
			bool locateByPath,
			string certificatePath,
			string certificatePassword)
		{
			RemoteSupport.Common.UserSettings settings;
			// The server config gets the access key, public key and URI; the client config below
			// gets the public key and URI but not the server key.
			using (settings = new UserSettings(Path.Combine(BinariesDir("Server", config), "RemoteSupport.Server.config")))
			{
				settings.Set("ProxyAccessKey", serverKey);
				settings.Set("ProxyPublicKey", proxyPublicKey);
				settings.Set("ProxyURI", proxyUrl);
			}

			using (settings = new UserSettings(Path.Combine(BinariesDir("Client", config), "RemoteSupport.Client.config")))
			{
				settings.Set("ProxyPublicKey", proxyPublicKey);
				settings.Set("ProxyURI", proxyUrl);
			}

			using (settings = new UserSettings(Path.Combine(WebConfigDir(), "RemoteSupport.ProxyServer.config")))
			{
				// The proxy stores only a Base64 SHA-512 hash of the client password bytes from
				// Encoding.Default, never the password itself.
				var hasher = new SHA512Managed();
				settings.Set("ClientPassword", Convert.ToBase64String(hasher.ComputeHash(Encoding.Default.GetBytes(clientPassword))));

				settings.Set("ServerKey", serverKey);

				// Exactly one certificate source is written: by path, the name is blank; by
				// subject, the path and password are blank.
				if (locateByPath)
				{
					//the password is protected for this computer, as Configure keeps its own
					settings.Set("ServiceCertificateName", "");
					settings.Set("ServiceCertificatePath", certificatePath);
					settings.Set("ServiceCertificatePassword", ProtectPassword(certificatePassword));
				}
				else
				{
					settings.Set("ServiceCertificateName", privateKeyName);
					settings.Set("ServiceCertificatePath", "");
					settings.Set("ServiceCertificatePassword", "");
				}
			}
		}

		/// <summary>
		/// Protects data using ProtectedData.Protect with DataProtectionScope.LocalMachine
		/// </summary>
		/// <param name="password">plain text password</param>
		/// <returns>Base64 string representation of encrypted data</returns>
		private static string ProtectPassword(string password)
		{
			// Null or empty input gives "" rather than an encrypted blob, and UnprotectPassword
			// maps "" back to "".
			if (string.IsNullOrEmpty(password))
				return "";

			// LocalMachine scope lets any account on this machine decrypt the result, but not
			// another machine.
			return Convert.ToBase64String(
				ProtectedData.Protect(
					Encoding.Default.GetBytes(password),
					null,
					DataProtectionScope.LocalMachine)
				);
		}

		/// <summary>
		/// Decrypts data using ProtectedData.Unprotect with DataProtectionScope.LocalMachine
		/// </summary>
		/// <param name="encryptedData">base64 encoded encrypted data, use ProtectPassword to obtain it</param>
		/// <returns>plain text password</returns>
		public static string UnprotectPassword(string encryptedData)
		{
			// Expects Base64 text from ProtectPassword; other text makes FromBase64String or
			// Unprotect throw.
			if (string.IsNullOrEmpty(encryptedData))
				return "";

			return Encoding.Default.GetString(
				ProtectedData.Unprotect(
					Convert.FromBase64String(encryptedData),
					null,
					DataProtectionScope.LocalMachine)
				);
		}

		/// <summary>
		/// Get rid of junk
		/// </summary>
		/// <param name="path"></param>
		private void CleanDirectory(string path)
		{
			//http://stackoverflow.com/questions/1288718/delete-all-files-and-folders-in-any-directory-c
			string[] entries = Directory.GetFileSystemEntries(path);
			// Empties path but keeps path itself; each subdirectory is emptied recursively first,
			// because Directory.Delete without the recursive flag only removes empty directories.
			foreach (string filename in entries)
			{
				if (Directory.Exists(filename))
				{
					CleanDirectory(filename);
					Directory.Delete(filename);
				}
				else if (File.Exists(filename))
				{
					// Attributes are reset first so read-only files can be deleted.
					File.SetAttributes(filename, FileAttributes.Normal);
					File.Delete(filename);
				}
			}
		}

		private void OnPwdEnterTextChanged(object sender, EventArgs e)
		{
			VerifyInput();
		}

		private void OnPwdConfirmTextChanged(object sender, EventArgs e)
		{
			VerifyInput();
		}

		private void OnProxyUrlTextChanged(object sender, EventArgs e)
		{
			VerifyInput();
		}

		private void OnBtnSaveClick(object sender, EventArgs e)
		{
			// Settings are saved even when the input is invalid, but the config files are written
			// only when VerifyInput passes; the form closes in both cases.
			SaveSettings();
			if (VerifyInput())
				UpdateConfigFiles(
					_userSettings.Get(ServerSideKey),
					_userSettings.Get(ProxyURL),
					UnprotectPassword(_userSettings.Get(ClientSidePassword)),
					_userSettings.Get(ProxyPublicKeyValue),
					_userSettings.Get(ProxyPrivateKeyName),
					DefaultConfig,
					_userSettings.Get(CertificateLoadMethod).Equals(CertificateLoadMethodPath),
					_userSettings.Get(ProxyCertificatePath),
					UnprotectPassword(_userSettings.Get(ProxyCertificatePassword))
					);
			Close();
		}

		private void OnBtnBuildClick(object sender, EventArgs e)
		{
			SaveSettings();

			UpdateConfigFiles(
				_userSettings.Get(ServerSideKey),
				_userSettings.Get(ProxyURL),
				UnprotectPassword(_userSettings.Get(ClientSidePassword)),
				_userSettings.Get(ProxyPublicKeyValue),
				_userSettings.Get(ProxyPrivateKeyName),
				DefaultConfig,
				_userSettings.Get(CertificateLoadMethod).Equals(CertificateLoadMethodPath),
				_userSettings.Get(ProxyCertificatePath),
				UnprotectPassword(_userSettings.Get(ProxyCertificatePassword))
				);

			// The server package and the proxy web files go to build/public, and the client
			// package goes to build/private.
			string publicDir = Path.Combine(Solutiondir, "build/public/");
			string privateDir = Path.Combine(Solutiondir, "build/private/");
			Directory.CreateDirectory(publicDir);
			Directory.CreateDirectory(privateDir);
			// Both output directories are emptied before copying, because File.Copy without
			// overwrite throws if the target file exists.
			CleanDirectory(publicDir);
			CleanDirectory(privateDir);
			CreateSFX("Server", Path.Combine(publicDir, "RemoteSupportServer.exe"));
			CreateSFX("Client", Path.Combine(privateDir, "RemoteSupportClient.exe"));

			foreach (string fileMask in new[] { "Global.asax", "*.config", "bin/*.dll" })
			{
				var dir = Path.GetDirectoryName(Path.Combine(Path.Combine(Solutiondir, "Proxy/"), fileMask));
				var newdir = Path.GetDirectoryName(Path.Combine(publicDir, fileMask));
				var mask = Path.GetFileName(Path.Combine(publicDir, fileMask));
				if (dir != null && newdir != null)
				{
					Directory.CreateDirectory(newdir);
					foreach (string path in Directory.GetFiles(dir, mask))
					{
						File.Copy(path, Path.Combine(newdir, Path.GetFileName(path)));
					}
				}
			}
			Close();
		}

		private void OnBtnGenerateSrvKeyClick(object sender, EventArgs e)
		{
			// Confirmation is asked only when a key already exists; answering No keeps the old
			// key.
			if (!string.IsNullOrEmpty(lblServerKey.Text) && MessageBox.Show(
															Resources.ConfirmNewKey,
															Resources.ConfigureCaption,
															MessageBoxButtons.YesNo,
															MessageBoxIcon.Question) == DialogResult.No)
				return;
			lblServerKey.Text = Guid.NewGuid().ToString();
		}

		private void OnBtnCancelClick(object sender, EventArgs e)
		{
			// Closes without a prompt when nothing tracked by DataChanged differs from the saved
			// settings.
			if (DataChanged && MessageBox.Show(
										 Resources.ConfirmDiscardChanges,
										 Resources.ConfigureCaption,
										 MessageBoxButtons.YesNo,
										 MessageBoxIcon.Question) == DialogResult.No)
				return;
			Close();
		}

		private void OnBtnBrowseCertClick(object sender, EventArgs e)
		{
			if (openFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				// The certificate fields are cleared before loading, so a failed or cancelled load
				// leaves no certificate and VerifyInput reports NoCertificate.
				lblCertificate.Text = "";
				_publicKeyValue = null;
				_privateKeyName = null;
				_certificatePassword = "";
				try
				{
					X509Certificates.X509Certificate2 cert = null;
					string ext = Path.GetExtension(openFileDialog.FileName);
					if (ext != null && ext.Equals(".pfx", StringComparison.CurrentCultureIgnoreCase))
					{
						bool passwordIncorrect;
						// Re-prompts until the PFX opens; cancelling the prompt returns with the
						// cleared fields.
						do
						{
							using (var promptPassword = new PromptPassword())
							{
								if (promptPassword.ShowDialog() != DialogResult.OK)
									return;
								_certificatePassword = promptPassword.Password;
							}
							try
							{
								cert = new X509Certificates.X509Certificate2(openFileDialog.FileName, _certificatePassword);
								passwordIncorrect = false;
							}
							catch (CryptographicException ex)
							{
								// A wrong password is recognised only by "password" in the
								// exception message; any other CryptographicException is rethrown
								// to the outer catch and shown in the label.
								if (ex.Message.ToLower().Contains("password"))
								{
									_certificatePassword = "";
									passwordIncorrect = true;
								}
								else throw;
							}

						} while (passwordIncorrect);
					}
					else
					{
						cert = new X509Certificates.X509Certificate2(openFileDialog.FileName);
					}

					// Only keys of type RSACryptoServiceProvider are accepted; any other key type
					// shows an error and leaves the fields empty.
					if (typeof(RSACryptoServiceProvider) != cert.PublicKey.Key.GetType())
						lblCertificateError.Text = Resources.OnlyRSASupported;
					else
					{
						_privateKeyName = cert.Subject;
						// ToXmlString(false) exports only the public modulus and exponent.
						_publicKeyValue = cert.PublicKey.Key.ToXmlString(false);
						lblCertificate.Text = string.Format("{0} (RSA {1} bits)", _privateKeyName, cert.PublicKey.Key.KeySize);
					}

				}
				catch (Exception ex)
				{
					lblCertificateError.Text = ex.Message;
				}
			}
		}

		private void OnShowPasswordCheckedChanged(object sender, EventArgs e)
		{
			// While passwords are shown, the confirm box is disabled and cleared; when they are
			// hidden again, it is set to the entered text so the mismatch check passes. Setting
			// its Text fires OnPwdConfirmTextChanged, which runs VerifyInput.
			tbPwdEnter.UseSystemPasswordChar = !cbShowPassword.Checked;
			tbPwdConfirm.Enabled = !cbShowPassword.Checked;
			if (cbShowPassword.Checked)
				tbPwdConfirm.Text = "";
			else
				tbPwdConfirm.Text = tbPwdEnter.Text;
		}

		private void OnFormLoad(object sender, EventArgs e)
		{
			lblServerKey.Text = _userSettings.Get(ServerSideKey);
			// Setting these texts fires the TextChanged handlers, so VerifyInput runs before the
			// certificate fields below are loaded; the final call at the end re-checks with
			// everything in place.
			tbPwdEnter.Text = tbPwdConfirm.Text = UnprotectPassword(_userSettings.Get(ClientSidePassword));
			tbProxyURL.Text = _userSettings.Get(ProxyURL);
			// A first run with no stored key gets a fresh GUID, and an empty URL falls back to the
			// resource default.
			if (string.IsNullOrEmpty(lblServerKey.Text))
				lblServerKey.Text = Guid.NewGuid().ToString();

			if (string.IsNullOrEmpty(tbProxyURL.Text))
				tbProxyURL.Text = Resources.DefaultURI;
			lblCertificate.Text = _userSettings.Get(ProxyPrivateKeyDesc);
			_publicKeyValue = _userSettings.Get(ProxyPublicKeyValue);
			_privateKeyName = _userSettings.Get(ProxyPrivateKeyName);

			if (_userSettings.Get(CertificateLoadMethod).Equals(CertificateLoadMethodPath))
			{
				// Setting radioPath.Checked also fires OnRadioPathCheckedChanged; tbPath.Enabled
				// is set explicitly as well.
				radioPath.Checked = true;
				radioSubject.Checked = false;
				tbPath.Enabled = true;
			}
			else
			{
				radioPath.Checked = false;
				radioSubject.Checked = true;
				tbPath.Enabled = false;
			}
			tbPath.Text = _userSettings.Get(ProxyCertificatePath);

			_certificatePassword = UnprotectPassword(_userSettings.Get(ProxyCertificatePassword));
			VerifyInput();
		}

		/// <summary>
		/// Solution directory, four levels above the executable
		/// </summary>
		private static string Solutiondir
		{
			get
			{
				// Walks up four parents, from the executable's folder through bin, the project
				// folder and then the solution folder. Reaching the root early returns "" and
				// leaves the cache empty, so the walk is tried again on the next call.
				if (string.IsNullOrEmpty(_solutionDir))
				{
					_solutionDir = Application.ExecutablePath;
					for (int i = 0; i < 4; i++)
					{
						_solutionDir = Path.GetDirectoryName(_solutionDir);
						if (string.IsNullOrEmpty(_solutionDir))
							return "";
					}
				}
				return _solutionDir;
			}
		}

		/// <summary>
		/// Relative path to dlls (binaries) related to project directory and config
		/// </summary>
		/// <param name="project">Directory name (project) to search dll from</param>
		/// <param name="config">Build configuration (Debug or Release)</param>
		/// <returns>Relative path</returns>
		private static string BinariesDir(string project, string config)
		{
			// For example, ("Server", "Release") gives Solutiondir/Server/bin/Release.
			return Path.Combine(Path.Combine(Path.Combine(Solutiondir, project), "bin"), config);
		}

		/// <summary>
		/// Relative path to proxy server web configuration related to project directory
		/// </summary>
		/// <returns>Relative path</returns>
		private static string WebConfigDir()
		{
			// The proxy's web config sits directly in the Proxy project folder, not under bin.
			return Path.Combine(Solutiondir, "Proxy");
		}

		private void OnRadioPathCheckedChanged(object sender, EventArgs e)
		{
			// The path box can be edited only while the path method is selected.
			tbPath.Enabled = radioPath.Checked;
		}
	}
}
