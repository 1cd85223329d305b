/*
 * Stand-in messages between the stand-in sharer and the stand-in proxy (the older version's
 * Server and its proxy calls are not in the repository). The sharer registers its desktop
 * invitation under the server key and gets the session ID; it then waits for what viewers send
 * (tunnel bytes, its end, clipboard text) and sends its tunnel bytes back.
 */
using ServiceStack;
using RemoteSupport.Common.DTO;

namespace RemoteSupport.ProxyServer
{
    public class RegisterSession : IReturn<RegisterSessionResponse>
    {
        public string ServerKey { get; set; }
        public string Ticket { get; set; }
    }

    public class RegisterSessionResponse
    {
        public string SessionID { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>
    /// Waits for the next thing a viewer sent: Data (tunnel bytes), Closed (the tunnel ended) or
    /// Clipboard (text); all empty when nothing came in time.
    /// </summary>
    public class SharerReceive : IReturn<SharerReceiveResponse>
    {
        public string ServerKey { get; set; }
        public string SessionID { get; set; }
    }

    public class SharerReceiveResponse
    {
        public byte[] Data { get; set; }
        public bool Closed { get; set; }
        public string Clipboard { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    public class SharerSend : IReturn<TunnelResponse>
    {
        public string ServerKey { get; set; }
        public string SessionID { get; set; }
        public byte[] Data { get; set; }
    }
}
