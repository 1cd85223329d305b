/*
 * Clipboard forwarding. ClipboardMonitor is a control of the viewer's form that looks at the
 * clipboard text twice a second and raises ClipboardChanged when it differs from what it saw last.
 * ClipboardTransfer posts each new text, AES-encrypted, to the proxy for the sharer.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using RemoteSupport.Common;
using RemoteSupport.Common.DTO;
using ServiceStack;

namespace RemoteSupport.Clipboard
{
    public class ClipboardChangedEventArgs : EventArgs
    {
        public ClipboardChangedEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class ClipboardMonitor : Control
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 500 };
        private string _lastText;

        public event EventHandler<ClipboardChangedEventArgs> ClipboardChanged;

        public ClipboardMonitor()
        {
            Visible = false;
            _lastText = ReadText();
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        private static string ReadText()
        {
            try
            {
                return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : "";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // another program holds the clipboard open: look again on the next tick
                return null;
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            string text = ReadText();
            if (text == null || text == _lastText)
                return;
            _lastText = text;
            if (ClipboardChanged != null && text.Length > 0)
                ClipboardChanged(this, new ClipboardChangedEventArgs(text));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }
    }

    public class ClipboardTransfer
    {
        private readonly JsvServiceClient _proxy;
        private readonly AesEncryptor _aesEncryptor;
        private volatile bool _closed;

        public ClipboardTransfer(JsvServiceClient proxy, AesEncryptor aesEncryptor)
        {
            _proxy = proxy;
            _aesEncryptor = aesEncryptor;
        }

        public void OnClipboardChanged(object sender, ClipboardChangedEventArgs e)
        {
            if (_closed)
                return;
            byte[] text = _aesEncryptor.Encrypt(e.Text);
            // off the UI thread: the post may wait on the proxy
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (!_closed)
                        _proxy.Post(new ClipboardText { Text = text });
                }
                catch (Exception)
                {
                    // the session is going away; the tunnel reports that
                }
            });
        }

        public void Close()
        {
            _closed = true;
        }
    }
}
