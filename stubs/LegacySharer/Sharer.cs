/*
 * Stand-in for the older version's Server, the customer's side (Windows Desktop Sharing, not in
 * the repository). It reads RemoteSupport.Server.config beside it (ProxyURI, ProxyAccessKey),
 * registers a session with the proxy with its invitation ticket, prints the session ID, and
 * answers the tunnelled connection with a tiny line protocol in place of RDP: to the viewer's
 * "HELLO <name> <password>" it answers "DESKTOP <width> <height>" and a welcome, to each
 * "INPUT <text>" it answers "ECHO <text>"; "INPUT bye" ends the connection from its side, as a
 * customer who stops sharing. It prints what comes in, the clipboard text too.
 * It runs until it is stopped.
 */
using System;
using System.IO;
using System.Text;
using RemoteSupport.Common;
using RemoteSupport.ProxyServer;
using ServiceStack;

namespace RemoteSupport.Server
{
    internal static class Program
    {
        private const string Ticket = "<E><A KH=\"stand-in\" ID=\"stand-in\"/><C><T ID=\"1\" SID=\"0\"><L P=\"3389\" N=\"127.0.0.1\"/></T></C></E>";

        private static int Main(string[] args)
        {
            var settings = new UserSettings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteSupport.Server.config"));
            string key = settings.Get("ProxyAccessKey");
            var proxy = new JsvServiceClient(settings.Get("ProxyURI")) { Timeout = TimeSpan.FromSeconds(60) };
            string id = proxy.Post(new RegisterSession { ServerKey = key, Ticket = Ticket }).SessionID;
            Console.WriteLine("Session ID: " + id);

            var pending = new StringBuilder();
            while (true)
            {
                SharerReceiveResponse received = proxy.Post(new SharerReceive { ServerKey = key, SessionID = id });
                if (received.Clipboard != null)
                    Console.WriteLine("Clipboard: " + received.Clipboard);
                if (received.Closed)
                {
                    Console.WriteLine("Viewer closed the connection");
                    pending.Length = 0;
                }
                if (received.Data == null)
                    continue;
                pending.Append(Encoding.UTF8.GetString(received.Data));
                int end;
                while ((end = pending.ToString().IndexOf('\n')) >= 0)
                {
                    string line = pending.ToString(0, end);
                    pending.Remove(0, end + 1);
                    Console.WriteLine("Received: " + line);
                    string reply = null;
                    if (line.StartsWith("HELLO ", StringComparison.Ordinal))
                        reply = "DESKTOP 1280 800\nWELCOME " + line.Split(' ')[1] + " to " + Environment.MachineName + "\n";
                    else if (line.StartsWith("INPUT ", StringComparison.Ordinal))
                        reply = "ECHO " + line.Substring(6) + "\n";
                    if (reply != null)
                        proxy.Post(new SharerSend { ServerKey = key, SessionID = id, Data = Encoding.UTF8.GetBytes(reply) });
                    if (line == "INPUT bye")
                        proxy.Post(new SharerSend { ServerKey = key, SessionID = id });
                }
            }
        }
    }
}
