/*
 * Connects to a remote support session in stages. The load handler creates the service client and
 * asks for a session ID and password, retrying on error. It sends the AES key and IV wrapped with
 * RSA, together with the AES-encrypted connect arguments, then decrypts the reply and fetches the
 * desktop invitation the same way. StartRdpSession points that invitation at a loopback listener.
 * The accepted viewer connection is handed to a PortProxy that shares the same service client, and
 * clipboard forwarding starts at that moment. A lost connection, a failed connection or closing
 * the form all run CloseConnections, and Ctrl+Alt+Enter toggles full screen through a global
 * keyboard hook.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.IO;

using ServiceStack;
using RemoteSupport.RDPProxy;
using RemoteSupport.Common;
using RemoteSupport.Common.DTO;
using RemoteSupport.Clipboard;
using AxRDPCOMAPILib;
using RemoteSupport.Client.Properties;

namespace RemoteSupport.Client
{
    public class Client : Form
    {
        // ServiceStack client connection
        private JsvServiceClient _proxy;

        // Remote Desktop connection
        private string _invitationString;

        // RDP server properties
        private string _serverSessionID;
        /// <summary>
        /// Width divided by height of the shared desktop. It stays 0 until the first settings event
        /// arrives, and OnClientResize does not resize while it is 0.
        /// </summary>
        private float  _serverAspectRatio = 0;

        // Clipboard controls
        private ClipboardMonitor _clipboardMonitor;
        /// <summary>
        /// Created only when the viewer's local connection is accepted. A non-null value is the
        /// guard CloseConnections uses before it tears down clipboard forwarding.
        /// </summary>
        private ClipboardTransfer _clipboardTransfer;

        // fullscreen toggle/window restore
        private bool _showFullscreen;
        /// <summary>
        /// Saved on entering full screen and applied on leaving it, so it holds a valid value only
        /// after the first toggle.
        /// </summary>
        private Rectangle _windowRestoreBounds;

        // port proxy objects
        private PortProxy _portProxy;

        // keyboard hook
        private readonly KeyboardHook _keyboardhook = new KeyboardHook();

        // client settings
        private readonly UserSettings _settings;

        // encryptor
        private readonly AesEncryptor _aesEncryptor = new AesEncryptor();

        // designer components
        private System.ComponentModel.IContainer components;
        private AxRDPViewer rdpViewer;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem menuItemFullScreen;

        public Client()
        {
            InitializeComponent();

            // add clipboard monitor
            _clipboardMonitor = new ClipboardMonitor();
            // Kept as a child of the form until CloseConnections removes and disposes it.
            Controls.Add(_clipboardMonitor);

            // read settings
            string binFolder = AppDomain.CurrentDomain.BaseDirectory;
            // Supplies "ProxyURI" and "ProxyPublicKey" to the load handler.
            _settings = new UserSettings(Path.Combine(binFolder, "RemoteSupport.Client.config"));
        }

        /// <summary>
        /// Every early return sets cancelled, so the finally block ends the application. The RDP
        /// session starts only when the connect step and the ticket step both succeed.
        /// </summary>
        void OnClientFormLoad(object sender, EventArgs e)
        {

            bool cancelled = false;
            bool retry = false;

            // Keeps the empty viewer window hidden while the prompt and the service calls run. It
            // is shown again only after StartRdpSession.
            Visible = false;

            try
            {
                // create service client
                try
                {
                    // Raises the per-host HTTP connection limit to 16 for the whole process.
                    ServicePointManager.DefaultConnectionLimit = 16;
                    // The 180-second timeout applies to every Post through this instance, and
                    // PortProxy and ClipboardTransfer are later given this same instance.
                    _proxy = new JsvServiceClient(_settings.Get("ProxyURI"))
                    {
                        Timeout = new TimeSpan(0, 0, 180)
                    };
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(Resources.ServerConnectionFailed, ex.Message), Resources.DialogCaption, MessageBoxButtons.OK);
                    cancelled = true;
                    return;
                }

                // ask user of session ID and password
                PromptSessionID promptSessionID = new PromptSessionID();
                // Loops only while retry is true, which happens when the service call throws and
                // the user picks Retry. A successful call leaves retry false and leaves the loop.
                // Cancelling either dialog returns.
                do
                {
                    retry = false;
                    // The same dialog instance is shown again on retry, and a form closed after
                    // ShowDialog is not disposed, so the earlier input is still in the text boxes.
                    if (promptSessionID.ShowDialog() == DialogResult.OK)
                    {
                        // call proxy service
                        try
                        {
                            // first initialize RSA encryptor form the public key
                            RSAEncryptor.InitializeFromXmlString(_settings.Get("ProxyPublicKey"));

                            // compose connect arguments
                            ConnectArguments2 connectArguments2 = new ConnectArguments2() {
                                ConnectToSession = promptSessionID.SessionID,
                                Password = promptSessionID.Password,
                            };

                            // compose connect message (aes key and iv encrypted with rsa)
                            Connect connect = new Connect() {
                                ConnectArguments1 = RSAEncryptor.Encrypt(_aesEncryptor.Key, _aesEncryptor.IV),
                                ConnectArguments2 = _aesEncryptor.Encrypt(connectArguments2),
                            };

                            // The reply is encrypted with the AES key and IV just sent, so the
                            // same _aesEncryptor decrypts it.
                            ConnectResult connectResult = _aesEncryptor.Decrypt<ConnectResult>(_proxy.Post(connect).ConnectResult);
                            _serverSessionID = connectResult.SessionID;
                        }
                        catch (Exception ex)
                        {
                            // Cancel ends loading through the finally block. Retry shows the
                            // prompt again.
                            if (MessageBox.Show(string.Format(Resources.ErrorOpeningSession, promptSessionID.SessionID, ex.Message), Resources.DialogCaption, MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                            {
                                cancelled = true;
                                return;
                            }
                            else
                            {
                                retry = true;
                                // In a do-while loop, continue jumps to the condition, which now
                                // sees retry as true.
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // user cancel
                        cancelled = true;
                        return;
                    }

                } while (retry);

                // get the remote desktop ticket
                try
                {
                    // The request carries no fields, and its reply is decrypted with the same AES
                    // key as the connect result.
                    RetrieveTicketResult retrieveTicketResult = _aesEncryptor.Decrypt<RetrieveTicketResult>(
                            _proxy.Post(new RetrieveTicket()).RetrieveTicketResult);

                    // assign to string member
                    _invitationString = retrieveTicketResult.Ticket;
                    // A null or empty ticket becomes an exception, so it goes through the same
                    // error box and cancel path as a failed call.
                    if (string.IsNullOrEmpty(_invitationString))
                        throw new Exception(Resources.EmptyTicket);
                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(Resources.ErrorRetrievingTicket, ex.Message), Resources.DialogCaption, MessageBoxButtons.OK);
                    cancelled = true;
                    return;
                }
            }
            finally 
            {
                // Runs on every exit from the try block. Only the paths that set cancelled mark
                // the dialog as cancelled and exit the application.
                if (cancelled)
                {
                    // dialog result is cancel - close connections
                    DialogResult = DialogResult.Cancel;
                    Application.Exit();
                }
            }

            // start the rdp session
            StartRdpSession();
            Visible = true;

            // listen to key press for full screen toggle
            _keyboardhook.HookedKeys.Add(Keys.Return);
            // Only Enter is watched, and the handler also requires Ctrl and Alt.
            _keyboardhook.KeyDown += new KeyEventHandler(OnKeyboardHookKeyDown);
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose a free loopback port. The invitation
        /// XML is rewritten so the viewer connects to that port. Because the accept is
        /// asynchronous, Connect can run right away, and the viewer's own connection completes the
        /// accept.
        /// </summary>
        private void StartRdpSession()
        {
            // 1. start a tcp listener at a random port
            TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();

            // 2. get the port
            int localPort = ((IPEndPoint) tcpListener.LocalEndpoint).Port;

            // load invitation string for tcp port alteration
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, external resources referenced in the ticket XML are not fetched.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(_invitationString);

            // replace tcp protocol to a dynamically allocated port
            XmlNode lNode = xmlDocument.SelectSingleNode("E/C/T/L");
            if (lNode != null && lNode.Attributes != null)
            {
                // update port attribute
                lNode.Attributes["P"].Value = localPort.ToString(CultureInfo.InvariantCulture);
                // update ip attribure
                lNode.Attributes["N"].Value = IPAddress.Loopback.ToString();
            }

            // back to string
            string invitationString = xmlDocument.OuterXml;

            // 3. start listening the local connection
            tcpListener.BeginAcceptTcpClient(OnAcceptTcpClient, tcpListener);

            string username = Environment.UserName;
            string machineName = Environment.MachineName;

            // 5. Start RDP session
            rdpViewer.OnConnectionFailed += OnConnectionFailed;
            // Handlers are attached before Connect so that an early failure reaches them.
            rdpViewer.OnConnectionTerminated += OnConnectionTerminated;
            rdpViewer.OnSharedDesktopSettingsChanged += OnSharedDesktopSettingsChanged;
            // Scales the remote desktop to fit the window. ToggleFullscreen switches this off in
            // full screen.
            rdpViewer.SmartSizing = true;

            rdpViewer.OnChannelDataReceived += new _IRDPSessionEvents_OnChannelDataReceivedEventHandler(rdpViewer_OnChannelDataReceived);

            // The viewer's name is built as "user@HOST" from the local account and machine name.
            rdpViewer.Connect(invitationString,
                              String.Format("{0}@{1}", username, machineName),
                              "password");
        }

        void rdpViewer_OnChannelDataReceived(object sender, _IRDPSessionEvents_OnChannelDataReceivedEvent e)
        {
        }

        private void OnSharedDesktopSettingsChanged(object sender, _IRDPSessionEvents_OnSharedDesktopSettingsChangedEvent e)
        {
            // The float casts avoid integer division. For example, 1920 by 1080 gives about 1.78,
            // where integer division would give 1.
            _serverAspectRatio = (float)e.width/(float)e.height;
        }

        /// <summary>
        /// Termination and failure end the session the same way. Close then raises FormClosing,
        /// which calls CloseConnections again, and the nulled fields make that second pass skip the
        /// clipboard, port proxy and service parts.
        /// </summary>
        private void OnConnectionTerminated(object sender, _IRDPSessionEvents_OnConnectionTerminatedEvent e)
        {
            // close all connections
            CloseConnections();

            // close
            Close();
        }

        private void OnConnectionFailed(object sender, EventArgs e)
        {
            // close all connections
            CloseConnections();

            // close
            Close();
        }

        /// <summary>
        /// Runs on a thread-pool thread when the viewer connects. BeginAcceptTcpClient is not
        /// called again, so only this first connection is served. Clipboard changes made before
        /// this point are not forwarded.
        /// </summary>
        private void OnAcceptTcpClient(IAsyncResult ar)
        {
            // get the listener that handles the client request.
            TcpListener listener = (TcpListener)ar.AsyncState;

            // end the accept operation
            TcpClient client = listener.EndAcceptTcpClient(ar);
            // only this one connection is served, so the port is no longer listened on
            listener.Stop();

            // create and start proxy implementation
            _portProxy = new PortProxy(_proxy);
            _portProxy.Start(client);

            // start clipboard event transfer
            _clipboardTransfer = new ClipboardTransfer(_proxy, _aesEncryptor);
            _clipboardMonitor.ClipboardChanged += _clipboardTransfer.OnClipboardChanged;
        }

        /// <summary>
        /// Tears down in order: clipboard forwarding, the viewer, a 100 ms pause, the port proxy,
        /// and finally a Disconnect message to the service. Each field is nulled afterwards, so
        /// repeated calls skip the parts already closed.
        /// </summary>
        private void CloseConnections()
        {
            // close remote clipboard connection
            if (_clipboardTransfer != null)
            {
                // The monitor is removed only inside this guard. If no connection was ever
                // accepted, it stays on the form.
                Controls.Remove(_clipboardMonitor);
                _clipboardMonitor.Dispose();
                _clipboardMonitor = null;
                _clipboardTransfer.Close();
                _clipboardTransfer = null;
            }

            // close remote desktop connection
            rdpViewer.Disconnect();
            System.Threading.Thread.Sleep(100);

            // stop listening to server port
            if (_portProxy != null)
            {
                _portProxy.Close();
                _portProxy = null;
            }

            // release proxy connection
            if (_proxy != null)
            {
                try
                {
                    // A failed Disconnect post is ignored so shutdown continues. The finally block
                    // nulls _proxy in either case.
                    _proxy.Post(new Disconnect());
                }
                catch
                {
                }
                finally
                {
                    _proxy = null;
                }
            }
        }

        void OnKeyboardHookKeyDown(object sender, KeyEventArgs e)
        {
            // The Alt and Control flags come from the modifier state tracked by KeyboardHook.
            // Enter on its own leaves Handled false, so it reaches other applications.
            if (e.KeyCode == Keys.Return && e.Alt == true && e.Control == true)
            {
                ToggleFullscreen();
                // Makes the hook return 1, so this keystroke is swallowed.
                e.Handled = true;
            }
        }

        /// <summary>
        /// The sender is the form, and its height is derived from its width. For example, a width
        /// of 800 with a ratio of 1.78 gives a height of 449. No resize happens while maximized,
        /// which includes full screen, or before the ratio is known. Setting Size raises Resize
        /// again, but the width is unchanged, so the result is the same.
        /// </summary>
        void OnClientResize(object sender, EventArgs e)
        {
            // adjust size to maintain aspect ratio of the server
            Control senderControl = (Control)sender;
            if (WindowState != FormWindowState.Maximized && _serverAspectRatio > 0)
                senderControl.Size = new Size(senderControl.Width, (int)(senderControl.Width / _serverAspectRatio));
        }

        /// <summary>
        /// Bounds are saved before the border is removed, so leaving full screen returns to the
        /// framed window. Full screen covers the primary screen only.
        /// </summary>
        private void ToggleFullscreen()
        {
            _showFullscreen = !_showFullscreen;

            if (_showFullscreen)
            {
                // save last restore position
                _windowRestoreBounds = Bounds;

                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                TopMost = true;
                Bounds = Screen.PrimaryScreen.Bounds;
                rdpViewer.SmartSizing = false;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                TopMost = false;
                Bounds = _windowRestoreBounds;
                rdpViewer.SmartSizing = true;
            }
        }

        private void OnClientFormClosing(object sender, FormClosingEventArgs e)
        {
            // Also runs after the connection handlers have already called CloseConnections. The
            // null checks keep that second call short.
            CloseConnections();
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
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Client));
            rdpViewer = new AxRDPViewer();
            contextMenu = new ContextMenuStrip(components);
            menuItemFullScreen = new ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(rdpViewer)).BeginInit();
            contextMenu.SuspendLayout();
            SuspendLayout();
            // 
            // rdpViewer
            // 
            rdpViewer.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            rdpViewer.Enabled = true;
            rdpViewer.Location = new Point(0, 0);
            rdpViewer.Margin = new Padding(0);
            rdpViewer.Name = "rdpViewer";
            rdpViewer.OcxState = ((AxHost.State)(resources.GetObject("rdpViewer.OcxState")));
            rdpViewer.Size = new Size(724, 547);
            rdpViewer.TabIndex = 0;
            // 
            // contextMenu
            // 
            contextMenu.Items.AddRange(new ToolStripItem[] {
            menuItemFullScreen});
            contextMenu.Name = "contextMenu";
            contextMenu.Size = new Size(131, 26);
            // 
            // menuItemFullScreen
            // 
            menuItemFullScreen.Name = "menuItemFullScreen";
            menuItemFullScreen.Size = new Size(130, 22);
            menuItemFullScreen.Text = "Full screen";
            // 
            // Client
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(724, 547);
            Controls.Add(rdpViewer);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Name = "Client";
            Text = "Remote Support Client";
            FormClosing += new FormClosingEventHandler(OnClientFormClosing);
            Load += new EventHandler(OnClientFormLoad);
            Resize += new EventHandler(OnClientResize);
            ((System.ComponentModel.ISupportInitialize)(rdpViewer)).EndInit();
            contextMenu.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
