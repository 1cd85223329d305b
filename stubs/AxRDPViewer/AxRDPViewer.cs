/*
 * Stand-in for AxRDPCOMAPILib.AxRDPViewer, the Windows Forms wrapper of the Windows Desktop Sharing
 * viewer ActiveX (rdpencom.dll), which cannot run here (AxHost cannot create a handle under Mono).
 * A plain control with the members the viewer calls. Connect opens a TCP connection to the address
 * the invitation names (E/C/T/L, attributes N and P), says hello with the viewer's name and
 * password, and shows each line that comes back. The stand-in sharer's first line,
 * "DESKTOP <width> <height>", raises OnSharedDesktopSettingsChanged; a line typed into the box at
 * the bottom is sent as "INPUT <text>". A failed connection raises OnConnectionFailed, a connection
 * the other side ends raises OnConnectionTerminated, both on the thread that called Connect.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AxRDPCOMAPILib
{
    public class _IRDPSessionEvents_OnConnectionTerminatedEvent
    {
        public int discReason;
        public int extendedInfo;

        public _IRDPSessionEvents_OnConnectionTerminatedEvent(int discReason, int extendedInfo)
        {
            this.discReason = discReason;
            this.extendedInfo = extendedInfo;
        }
    }

    public delegate void _IRDPSessionEvents_OnConnectionTerminatedEventHandler(object sender, _IRDPSessionEvents_OnConnectionTerminatedEvent e);

    public class _IRDPSessionEvents_OnSharedDesktopSettingsChangedEvent
    {
        public int width;
        public int height;
        public int colordepth;

        public _IRDPSessionEvents_OnSharedDesktopSettingsChangedEvent(int width, int height, int colordepth)
        {
            this.width = width;
            this.height = height;
            this.colordepth = colordepth;
        }
    }

    public delegate void _IRDPSessionEvents_OnSharedDesktopSettingsChangedEventHandler(object sender, _IRDPSessionEvents_OnSharedDesktopSettingsChangedEvent e);

    public class _IRDPSessionEvents_OnChannelDataReceivedEvent
    {
        public object pChannel;
        public int lAttendeeId;
        public string bstrData;

        public _IRDPSessionEvents_OnChannelDataReceivedEvent(object pChannel, int lAttendeeId, string bstrData)
        {
            this.pChannel = pChannel;
            this.lAttendeeId = lAttendeeId;
            this.bstrData = bstrData;
        }
    }

    public delegate void _IRDPSessionEvents_OnChannelDataReceivedEventHandler(object sender, _IRDPSessionEvents_OnChannelDataReceivedEvent e);

    public class AxRDPViewer : Control, ISupportInitialize
    {
        private readonly TextBox _screen = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Bottom };
        private TcpClient _client;
        private StreamWriter _writer;
        private SynchronizationContext _context;
        private volatile bool _disconnected;

        public event EventHandler OnConnectionFailed;
        public event _IRDPSessionEvents_OnConnectionTerminatedEventHandler OnConnectionTerminated;
        public event _IRDPSessionEvents_OnSharedDesktopSettingsChangedEventHandler OnSharedDesktopSettingsChanged;
        public event _IRDPSessionEvents_OnChannelDataReceivedEventHandler OnChannelDataReceived;

        public AxRDPViewer()
        {
            Controls.Add(_screen);
            Controls.Add(_input);
            _input.KeyDown += OnInputKeyDown;
        }

        public AxHost.State OcxState { get; set; }

        public bool SmartSizing { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Connect(string connectionString, string name, string password)
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            var invitation = new XmlDocument();
            invitation.XmlResolver = null;
            invitation.LoadXml(connectionString);
            var l = (XmlElement)invitation.SelectSingleNode("E/C/T/L");
            string host = l.GetAttribute("N");
            int port = int.Parse(l.GetAttribute("P"), CultureInfo.InvariantCulture);
            var thread = new Thread(() => Run(host, port, name, password)) { IsBackground = true, Name = "RDP viewer" };
            thread.Start();
        }

        private void Run(string host, int port, string name, string password)
        {
            try
            {
                _client = new TcpClient(host, port);
                NetworkStream stream = _client.GetStream();
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                _writer.WriteLine("HELLO " + name + " " + password);
            }
            catch (Exception ex)
            {
                Raise(() => Show("connection failed: " + ex.Message));
                Raise(() => { if (OnConnectionFailed != null) OnConnectionFailed(this, EventArgs.Empty); });
                return;
            }
            try
            {
                var reader = new StreamReader(_client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string shown = line;
                    Raise(() => Show(shown));
                    string[] parts = line.Split(' ');
                    if (parts.Length == 3 && parts[0] == "DESKTOP")
                    {
                        var e = new _IRDPSessionEvents_OnSharedDesktopSettingsChangedEvent(
                            int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture), 32);
                        Raise(() => { if (OnSharedDesktopSettingsChanged != null) OnSharedDesktopSettingsChanged(this, e); });
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (!_disconnected)
                Raise(() => { if (OnConnectionTerminated != null) OnConnectionTerminated(this, new _IRDPSessionEvents_OnConnectionTerminatedEvent(0, 0)); });
        }

        private void Raise(Action action)
        {
            _context.Post(delegate { if (!IsDisposed) action(); }, null);
        }

        private void Show(string line)
        {
            _screen.AppendText(line + Environment.NewLine);
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return || _writer == null)
                return;
            try
            {
                _writer.WriteLine("INPUT " + _input.Text);
            }
            catch (IOException)
            {
            }
            _input.Text = "";
            e.SuppressKeyPress = true;
        }

        public void Disconnect()
        {
            _disconnected = true;
            if (_client != null)
                _client.Close();
        }
    }
}
