/*
 * Relays the RDP viewer's loopback connection over the proxy service: bytes read from the
 * connection are posted as TunnelSend, and a TunnelReceive waits in turn for the sharer's bytes,
 * which are written back. The relay ends when either side closes, or on Close.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using RemoteSupport.Common.DTO;
using ServiceStack;

namespace RemoteSupport.RDPProxy
{
    public class PortProxy
    {
        private readonly JsvServiceClient _proxy;
        private TcpClient _client;
        private volatile bool _closed;
        private int _closing;

        public PortProxy(JsvServiceClient proxy)
        {
            _proxy = proxy;
        }

        public void Start(TcpClient client)
        {
            _client = client;
            new Thread(Upstream) { IsBackground = true, Name = "PortProxy up" }.Start();
            new Thread(Downstream) { IsBackground = true, Name = "PortProxy down" }.Start();
        }

        private void Upstream()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                NetworkStream stream = _client.GetStream();
                int read;
                while (!_closed && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var data = new byte[read];
                    Buffer.BlockCopy(buffer, 0, data, 0, read);
                    _proxy.Post(new TunnelSend { Data = data });
                }
            }
            catch (Exception) { }
            Close();
        }

        private void Downstream()
        {
            try
            {
                NetworkStream stream = _client.GetStream();
                while (!_closed)
                {
                    TunnelResponse response = _proxy.Post(new TunnelReceive());
                    if (response.Data != null && response.Data.Length > 0)
                        stream.Write(response.Data, 0, response.Data.Length);
                    if (response.Closed)
                        break;
                }
            }
            catch (Exception) { }
            Close();
        }

        public void Close()
        {
            // both relay threads and the viewer's teardown may get here: the first one closes
            if (Interlocked.Exchange(ref _closing, 1) == 1)
                return;
            _closed = true;
            try
            {
                _proxy.Post(new TunnelSend { Close = true });
            }
            catch (Exception)
            {
            }
            _client.Close();
        }
    }
}
