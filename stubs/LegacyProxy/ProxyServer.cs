/*
 * Stand-in for the older version's proxy service (an ASP.NET ServiceStack service, not in the
 * repository): a small console program that speaks the same JSV over HTTP on 127.0.0.1, route
 * /jsv/reply/{message}, with the messages of RemoteSupport.Common.DTO. Under Mono HttpListener
 * serves plain HTTP.
 *
 * It reads RemoteSupport.ProxyServer.config as Configure writes it (in Proxy/, beside its bin
 * folder, or --config PATH): ClientPassword (SHA512 of the technicians' password), ServerKey (the
 * sharers' key) and the certificate whose private key unwraps the viewer's AES key (a PFX file by
 * ServiceCertificatePath with its password, protected for this computer (DPAPI, machine scope),
 * or by ServiceCertificateName from the user's or the machine's personal store). Sharers register a
 * session under the server key and get its ID; a viewer connects to a session by ID with the
 * password, gets the invitation ticket, and its tunnel bytes and clipboard text are relayed to the
 * sharer, the sharer's bytes back to it.
 * A viewer is known by its session cookie (ss-id).
 *
 *     mono RemoteSupport.ProxyServer.exe [--urls http://127.0.0.1:5185/] [--config PATH]
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using RemoteSupport.Common;
using RemoteSupport.Common.DTO;
using ServiceStack;
using ServiceStack.Text;

namespace RemoteSupport.ProxyServer
{
    internal class ProxyException : Exception
    {
        public readonly HttpStatusCode Status;

        public ProxyException(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }
    }

    internal class Session
    {
        public string ID;
        public string Ticket;
        public readonly BlockingCollection<SharerReceiveResponse> ToSharer = new BlockingCollection<SharerReceiveResponse>();
        public readonly BlockingCollection<TunnelResponse> ToViewer = new BlockingCollection<TunnelResponse>();
    }

    internal class Viewer
    {
        public AesEncryptor Aes;
        public Session Session;
    }

    internal static class Program
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(25);
        private static readonly Dictionary<string, Type> Messages = new Dictionary<string, Type>();
        private static readonly ConcurrentDictionary<string, Session> Sessions = new ConcurrentDictionary<string, Session>();
        private static readonly ConcurrentDictionary<string, Viewer> Viewers = new ConcurrentDictionary<string, Viewer>();
        private static UserSettings _config;
        private static RSA _privateKey;

        private static int Main(string[] args)
        {
            string urls = "http://127.0.0.1:5185/";
            string configPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."), "RemoteSupport.ProxyServer.config");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--urls") urls = args[i + 1].TrimEnd('/') + "/";
                else if (args[i] == "--config") configPath = args[i + 1];
            }
            if (!File.Exists(configPath))
            {
                Console.Error.WriteLine("No " + configPath + ": run Configure's Save first.");
                return 1;
            }
            _config = new UserSettings(configPath);
            _privateKey = LoadPrivateKey();
            foreach (Type type in new[] { typeof(Connect), typeof(RetrieveTicket), typeof(Disconnect), typeof(TunnelSend), typeof(TunnelReceive),
                                          typeof(ClipboardText), typeof(RegisterSession), typeof(SharerReceive), typeof(SharerSend) })
                Messages[type.Name] = type;

            var listener = new HttpListener();
            listener.Prefixes.Add(urls);
            listener.Start();
            Console.WriteLine("Proxy listening on " + urls);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        private static RSA LoadPrivateKey()
        {
            X509Certificate2 certificate = null;
            string path = _config.Get("ServiceCertificatePath");
            if (path.Length > 0)
            {
                string password = "";
                string protectedPassword = _config.Get("ServiceCertificatePassword");
                if (protectedPassword.Length > 0)
                    password = Encoding.Default.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(protectedPassword), null, DataProtectionScope.LocalMachine));
                certificate = new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);
            }
            else
            {
                foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
                {
                    var store = new X509Store(StoreName.My, location);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, _config.Get("ServiceCertificateName"), false);
                    store.Close();
                    if (found.Count > 0 && found[0].HasPrivateKey)
                    {
                        certificate = found[0];
                        break;
                    }
                }
                if (certificate == null)
                    throw new InvalidOperationException("No certificate with a private key for " + _config.Get("ServiceCertificateName"));
            }
            return (RSA)certificate.PrivateKey;
        }

        private static void Handle(HttpListenerContext context)
        {
            object response;
            const string route = "/jsv/reply/";
            string path = context.Request.Url.AbsolutePath;
            try
            {
                Type type;
                int at = path.IndexOf(route, StringComparison.Ordinal);
                if (at < 0 || !Messages.TryGetValue(path.Substring(at + route.Length), out type))
                    throw new ProxyException(HttpStatusCode.NotFound, "No such service: " + path);
                object request = TypeSerializer.DeserializeFromStream(type, context.Request.InputStream) ?? Activator.CreateInstance(type);
                response = Dispatch(request, context);
            }
            catch (Exception ex)
            {
                var proxyException = ex as ProxyException;
                context.Response.StatusCode = (int)(proxyException != null ? proxyException.Status : HttpStatusCode.InternalServerError);
                context.Response.StatusDescription = ex.Message;
                response = new ErrorResponse { ResponseStatus = new ResponseStatus(context.Response.StatusCode.ToString(), ex.Message) };
            }
            byte[] body = Encoding.UTF8.GetBytes(TypeSerializer.SerializeToString(response, response.GetType()));
            context.Response.ContentType = "text/jsv";
            try
            {
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the caller went away
            }
        }

        private static object Dispatch(object request, HttpListenerContext context)
        {
            if (request is RegisterSession)
            {
                CheckServerKey(((RegisterSession)request).ServerKey);
                var random = new byte[6];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(random);
                string hex = BitConverter.ToString(random).Replace("-", "");
                var session = new Session { ID = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4), Ticket = ((RegisterSession)request).Ticket };
                Sessions[session.ID] = session;
                Console.WriteLine("Session " + session.ID + " registered");
                return new RegisterSessionResponse { SessionID = session.ID };
            }
            if (request is SharerReceive)
            {
                var receive = (SharerReceive)request;
                SharerReceiveResponse next;
                return SharerSession(receive.ServerKey, receive.SessionID).ToSharer.TryTake(out next, Wait) ? next : new SharerReceiveResponse();
            }
            if (request is SharerSend)
            {
                var send = (SharerSend)request;
                SharerSession(send.ServerKey, send.SessionID).ToViewer.Add(new TunnelResponse { Data = send.Data, Closed = send.Data == null });
                return new TunnelResponse();
            }
            if (request is Connect)
                return OnConnect((Connect)request, context);

            Viewer viewer;
            Cookie cookie = context.Request.Cookies["ss-id"];
            if (cookie == null || !Viewers.TryGetValue(cookie.Value, out viewer))
                throw new ProxyException(HttpStatusCode.Unauthorized, "Not connected");
            if (request is RetrieveTicket)
                return new RetrieveTicketResponse { RetrieveTicketResult = viewer.Aes.Encrypt(new RetrieveTicketResult { Ticket = viewer.Session.Ticket }) };
            if (request is TunnelSend)
            {
                var send = (TunnelSend)request;
                viewer.Session.ToSharer.Add(send.Close ? new SharerReceiveResponse { Closed = true } : new SharerReceiveResponse { Data = send.Data });
                return new TunnelResponse();
            }
            if (request is TunnelReceive)
            {
                TunnelResponse next;
                return viewer.Session.ToViewer.TryTake(out next, Wait) ? next : new TunnelResponse();
            }
            if (request is ClipboardText)
            {
                viewer.Session.ToSharer.Add(new SharerReceiveResponse { Clipboard = viewer.Aes.Decrypt(((ClipboardText)request).Text) });
                return new TunnelResponse();
            }
            // Disconnect
            Viewers.TryRemove(cookie.Value, out viewer);
            Console.WriteLine("Viewer left session " + viewer.Session.ID);
            return new DisconnectResponse();
        }

        private static ConnectResponse OnConnect(Connect connect, HttpListenerContext context)
        {
            byte[] keyAndIV = _privateKey is RSACryptoServiceProvider
                ? ((RSACryptoServiceProvider)_privateKey).Decrypt(connect.ConnectArguments1, true)
                : _privateKey.Decrypt(connect.ConnectArguments1, RSAEncryptionPadding.OaepSHA1);
            var key = new byte[keyAndIV.Length - 16];
            var iv = new byte[16];
            Buffer.BlockCopy(keyAndIV, 0, key, 0, key.Length);
            Buffer.BlockCopy(keyAndIV, key.Length, iv, 0, 16);
            var aes = new AesEncryptor(key, iv);
            var arguments = aes.Decrypt<ConnectArguments2>(connect.ConnectArguments2);

            string hash;
            using (var hasher = new SHA512Managed())
                hash = Convert.ToBase64String(hasher.ComputeHash(Encoding.Default.GetBytes(arguments.Password ?? "")));
            if (hash != _config.Get("ClientPassword"))
                throw new ProxyException(HttpStatusCode.Unauthorized, "Wrong password");
            Session session;
            if (arguments.ConnectToSession == null || !Sessions.TryGetValue(arguments.ConnectToSession, out session))
                throw new ProxyException(HttpStatusCode.NotFound, "No session " + arguments.ConnectToSession);

            string id = Guid.NewGuid().ToString("N");
            Viewers[id] = new Viewer { Aes = aes, Session = session };
            context.Response.SetCookie(new Cookie("ss-id", id, "/"));
            Console.WriteLine("Viewer joined session " + session.ID);
            return new ConnectResponse { ConnectResult = aes.Encrypt(new ConnectResult { SessionID = session.ID }) };
        }

        private static void CheckServerKey(string key)
        {
            if (key != _config.Get("ServerKey"))
                throw new ProxyException(HttpStatusCode.Unauthorized, "Wrong server key");
        }

        private static Session SharerSession(string key, string id)
        {
            CheckServerKey(key);
            Session session;
            if (id == null || !Sessions.TryGetValue(id, out session))
                throw new ProxyException(HttpStatusCode.NotFound, "No session " + id);
            return session;
        }
    }
}
