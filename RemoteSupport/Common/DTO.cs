/*
 * The messages the viewer posts to the proxy service (JSV, route /jsv/reply/{name}). The proxy
 * keeps the viewer's state under its session cookie. Connect carries the AES key and IV wrapped
 * with the proxy's RSA key and the AES-encrypted ConnectArguments2; every encrypted reply uses that
 * AES key. The tunnel and clipboard messages carry the RDP bytes and the clipboard text.
 */
using ServiceStack;

namespace RemoteSupport.Common.DTO
{
    public class Connect : IReturn<ConnectResponse>
    {
        public byte[] ConnectArguments1 { get; set; }
        public byte[] ConnectArguments2 { get; set; }
    }

    public class ConnectArguments2
    {
        public string ConnectToSession { get; set; }
        public string Password { get; set; }
    }

    public class ConnectResponse
    {
        public byte[] ConnectResult { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    public class ConnectResult
    {
        public string SessionID { get; set; }
    }

    public class RetrieveTicket : IReturn<RetrieveTicketResponse>
    {
    }

    public class RetrieveTicketResponse
    {
        public byte[] RetrieveTicketResult { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    public class RetrieveTicketResult
    {
        public string Ticket { get; set; }
    }

    public class Disconnect : IReturn<DisconnectResponse>
    {
    }

    public class DisconnectResponse
    {
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>
    /// Bytes from the viewer's RDP connection to the sharer; Close ends the tunnel.
    /// </summary>
    public class TunnelSend : IReturn<TunnelResponse>
    {
        public byte[] Data { get; set; }
        public bool Close { get; set; }
    }

    /// <summary>
    /// Waits for bytes from the sharer's side of the tunnel.
    /// </summary>
    public class TunnelReceive : IReturn<TunnelResponse>
    {
    }

    public class TunnelResponse
    {
        public byte[] Data { get; set; }
        public bool Closed { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>
    /// The viewer's clipboard text, AES-encrypted, for the sharer.
    /// </summary>
    public class ClipboardText : IReturn<TunnelResponse>
    {
        public byte[] Text { get; set; }
    }
}
