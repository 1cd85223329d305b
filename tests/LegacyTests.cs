extern alias legacy;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.CSharp;
using RemoteSupport.Common;
using RemoteSupport.Common.DTO;
using ServiceStack;
using Xunit;
using PromptSessionID = legacy::RemoteSupport.Client.PromptSessionID;

namespace RemoteSupport.Tests;

/// The older version: Configure's settings and checks, its self-extractor, the viewer's prompt and
/// its Connect through the stand-in proxy.
[Collection("Legacy")]
public class LegacyTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-legacy-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public LegacyTests()
    {
        // Configure's own settings file goes under the tests' folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "home"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    private static void SetSolutionDir(string dir) =>
        typeof(Configure.Configure).GetField("_solutionDir", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, dir);

    /// A self-signed RSA certificate with its private key, as the proxy's PFX (made by openssl:
    /// Mono has no CertificateRequest).
    private string MakePfx(string password)
    {
        var path = Path.Combine(_dir, "proxy.pfx");
        foreach (var args in new[] {
            $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=LegacyTestProxy -keyout \"{_dir}/k.pem\" -out \"{_dir}/c.pem\"",
            $"pkcs12 -export -inkey \"{_dir}/k.pem\" -in \"{_dir}/c.pem\" -out \"{path}\" -passout pass:{password} -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" })
        {
            using var openssl = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true })!;
            openssl.StandardError.ReadToEnd();
            openssl.WaitForExit();
        }
        return path;
    }

    [Fact]
    public void ConfigureWritesTheFilesTheViewerReads()
    {
        foreach (var d in new[] { "Server/bin/Release", "Client/bin/Release", "Proxy" })
            Directory.CreateDirectory(Path.Combine(_dir, d));
        SetSolutionDir(_dir);
        using var rsa = new RSACryptoServiceProvider(2048);
        var publicKey = rsa.ToXmlString(false);
        Configure.Configure.UpdateConfigFiles("key-1", "http://127.0.0.1:5186/", "client-pw", publicKey, "CN=Proxy",
            "Release", true, "/srv/proxy.pfx", "pfx-pw");

        var viewer = new UserSettings(Path.Combine(_dir, "Client/bin/Release/RemoteSupport.Client.config"));
        Assert.Equal("http://127.0.0.1:5186/", viewer.Get("ProxyURI"));
        Assert.Equal(publicKey, viewer.Get("ProxyPublicKey"));
        Assert.Equal("", viewer.Get("ProxyAccessKey"));
        Assert.Equal("key-1", new UserSettings(Path.Combine(_dir, "Server/bin/Release/RemoteSupport.Server.config")).Get("ProxyAccessKey"));
        var proxy = new UserSettings(Path.Combine(_dir, "Proxy/RemoteSupport.ProxyServer.config"));
        using (var sha = SHA512.Create())
            Assert.Equal(Convert.ToBase64String(sha.ComputeHash(Encoding.Default.GetBytes("client-pw"))), proxy.Get("ClientPassword"));
        Assert.Equal("/srv/proxy.pfx", proxy.Get("ServiceCertificatePath"));
        // The certificate's password is protected for this computer, not by a key anyone can read.
        Assert.Equal("pfx-pw", Configure.Configure.UnprotectPassword(proxy.Get("ServiceCertificatePassword")));
    }

    [Fact]
    public void ConnectsKeysSurviveRsaAndAesRoundTrips()
    {
        using var rsa = new RSACryptoServiceProvider(2048);
        RSAEncryptor.InitializeFromXmlString(rsa.ToXmlString(false));
        using var viewer = new AesEncryptor();
        var wrapped = RSAEncryptor.Encrypt(viewer.Key, viewer.IV);
        var keyAndIV = rsa.Decrypt(wrapped, true);
        Assert.Equal(viewer.Key.Concat(viewer.IV), keyAndIV);

        using var proxy = new AesEncryptor(keyAndIV.Take(keyAndIV.Length - 16).ToArray(), keyAndIV.Skip(keyAndIV.Length - 16).ToArray());
        var args = proxy.Decrypt<ConnectArguments2>(viewer.Encrypt(new ConnectArguments2 { ConnectToSession = "1A2B-3C4D-5E6F", Password = "pä55" }));
        Assert.Equal("1A2B-3C4D-5E6F", args.ConnectToSession);
        Assert.Equal("pä55", args.Password);
        Assert.Equal("ABCD-0000-0001", viewer.Decrypt<ConnectResult>(proxy.Encrypt(new ConnectResult { SessionID = "ABCD-0000-0001" })).SessionID);
        // another viewer's key does not open it
        using var other = new AesEncryptor();
        Assert.ThrowsAny<Exception>(() => other.Decrypt<ConnectResult>(viewer.Encrypt(new ConnectResult { SessionID = "x" })));
    }

    [Fact]
    public void PromptSessionIdSpacesTheIdAndChecksIt()
    {
        using var prompt = new PromptSessionID();
        var id = Field<TextBox>(prompt, "tbSessionID");
        var password = Field<TextBox>(prompt, "tbPassword");
        var ok = Field<Button>(prompt, "btnOK");
        Assert.Equal(DialogResult.Cancel, prompt.DialogResult);

        id.Text = "1A2B3C4D5E6F";   // pasted without spaces
        Assert.Equal("1A2B 3C4D 5E6F", id.Text);
        Assert.False(ok.Enabled);   // no password yet
        password.Text = "pw";
        Assert.True(ok.Enabled);
        id.Text = "1A2B 3C4D 5E6";  // one short
        Assert.False(ok.Enabled);
        id.Text = "1A2B 3C4D 5EG6"; // not hex
        Assert.False(ok.Enabled);

        id.Text = "00FF 3C4D 5E6F";
        prompt.GetType().GetMethod("OnBtnOKClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(prompt, new object?[] { ok, EventArgs.Empty });
        Assert.Equal("00FF-3C4D-5E6F", prompt.SessionID);
        Assert.Equal("pw", prompt.Password);
        Assert.Equal(DialogResult.OK, prompt.DialogResult);
    }

    [Fact]
    public void ConfigureChecksPasswordUrlAndCertificate()
    {
        using var form = new Configure.Configure();
        var verify = typeof(Configure.Configure).GetMethod("VerifyInput", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var enter = Field<TextBox>(form, "tbPwdEnter");
        var confirm = Field<TextBox>(form, "tbPwdConfirm");
        var url = Field<TextBox>(form, "tbProxyURL");
        var show = Field<CheckBox>(form, "cbShowPassword");
        Field<Label>(form, "lblServerKey").Text = Guid.NewGuid().ToString();
        typeof(Configure.Configure).GetField("_publicKeyValue", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, "<RSAKeyValue/>");
        typeof(Configure.Configure).GetField("_privateKeyName", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, "CN=Proxy");
        bool Valid(string pw, string again, string address)
        {
            enter.Text = pw; confirm.Text = again; url.Text = address;
            return (bool)verify.Invoke(form, null)!;
        }

        Assert.True(Valid("secret", "secret", "http://127.0.0.1:5186/"));
        Assert.True(Field<Button>(form, "btnBuild").Enabled);
        Assert.False(Valid("short", "short", "http://127.0.0.1:5186/"));
        Assert.False(Valid("secret", "secreT", "http://127.0.0.1:5186/"));
        show.Checked = true;            // one box: the confirmation is not asked for
        Assert.True(Valid("secret", "", "https://proxy.example.com:8443/rs/"));
        show.Checked = false;
        Assert.True(Valid("secret", "secret", "http://localhost/"));
        Assert.False(Valid("secret", "secret", "http://127.0.0.1:5186"));   // no trailing slash
        Assert.False(Valid("secret", "secret", "ftp://proxy.example.com/"));
        Assert.False(Valid("secret", "secret", "http://computer/RemoteSupport/RemoteSupportService.svc"));
        Assert.False(Valid("secret", "secret", ""));
        Assert.False(Field<Button>(form, "btnBuild").Enabled);
        typeof(Configure.Configure).GetField("_publicKeyValue", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, null);
        Assert.False(Valid("secret", "secret", "http://localhost/"));
    }

    [Fact]
    public void SelfExtractorRunsTheFirstFileAndCleansUp()
    {
        // The first file: a small program that copies the second file, extracted beside it, out.
        var program = Path.Combine(_dir, "first.exe");
        var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll" }, program) { GenerateExecutable = true },
            "class P { static void Main() { var d = System.AppDomain.CurrentDomain.BaseDirectory; " +
            "System.IO.File.Copy(System.IO.Path.Combine(d, \"second.txt\"), System.Environment.GetEnvironmentVariable(\"LEGACY_OUT\")); } }");
        Assert.Empty(compiled.Errors);
        var second = Path.Combine(_dir, "second.txt");
        File.WriteAllText(second, "carried through");

        var sfx = Path.Combine(_dir, "sfx.exe");
        var configureDir = AppDomain.CurrentDomain.BaseDirectory;
        var was = Environment.CurrentDirectory;
        Environment.CurrentDirectory = configureDir;   // SelfExtractor.cs and Resources/icon.ico are found here
        try
        {
            var type = typeof(Configure.Configure).Assembly.GetType("RemoteSupport.Configure.CreateSelfExtractor")!;
            using var builder = (IDisposable)Activator.CreateInstance(type, true)!;
            type.GetMethod("AddFile")!.Invoke(builder, new object[] { program });
            type.GetMethod("AddFile")!.Invoke(builder, new object[] { second });
            type.GetMethod("Compile")!.Invoke(builder, new object[] { sfx });
        }
        finally { Environment.CurrentDirectory = was; }
        Assert.True(File.Exists(sfx));

        var temp = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName;
        var start = new ProcessStartInfo("mono", $"\"{sfx}\"") { UseShellExecute = false };
        start.EnvironmentVariables["TMPDIR"] = temp;
        start.EnvironmentVariables["LEGACY_OUT"] = Path.Combine(_dir, "out.txt");
        using (var run = Process.Start(start)!)
            Assert.True(run.WaitForExit(60000));
        Assert.Equal("carried through", File.ReadAllText(Path.Combine(_dir, "out.txt")));
        Assert.Empty(Directory.GetFiles(temp));
    }

    [Fact]
    public void ProxyRefusesTheViewersConnectWithAWrongPassword()
    {
        var pfx = MakePfx("pfx-pw");
        foreach (var d in new[] { "Server/bin/Release", "Client/bin/Release", "Proxy" })
            Directory.CreateDirectory(Path.Combine(_dir, d));
        SetSolutionDir(_dir);
        var cert = new X509Certificate2(pfx, "pfx-pw");
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var uri = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        Configure.Configure.UpdateConfigFiles("server-key", uri, "tech-pw", cert.PublicKey.Key.ToXmlString(false), cert.Subject, "Release", true, pfx, "pfx-pw");

        var exe = Path.Combine(StandInServer.Root, "RemoteSupport/Proxy/bin/RemoteSupport.ProxyServer.exe");
        using var proxyProcess = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --urls {uri} --config \"{Path.Combine(_dir, "Proxy/RemoteSupport.ProxyServer.config")}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            proxyProcess.StandardOutput.ReadLine();   // listening
            var sharer = new JsvServiceClient(uri);
            var session = sharer.Post(new RemoteSupport.ProxyServer.RegisterSession { ServerKey = "server-key", Ticket = "<E/>" }).SessionID;

            // The viewer itself, with the settings Configure wrote for it beside it: a wrong password.
            var viewerConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteSupport.Client.config");
            File.Copy(Path.Combine(_dir, "Client/bin/Release/RemoteSupport.Client.config"), viewerConfig, true);
            // KeyboardHook's stand-in goes where Mono looks for it: beside the (shadow-copied) viewer
            var beside = Path.Combine(Path.GetDirectoryName(typeof(legacy::RemoteSupport.Client.Client).Assembly.Location)!, "remotesupport-winstub.dll");
            if (!File.Exists(beside))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "remotesupport-winstub.dll"), beside);
            string? caption = null, message = null;
            var ticks = 0;
            using (var client = new legacy::RemoteSupport.Client.Client())
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (_, _) =>
                {
                    if (++ticks == 150)
                        Application.Exit();   // 30 s: the viewer went elsewhere
                    var open = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (open is PromptSessionID prompt && Field<TextBox>(prompt, "tbSessionID").Text.Length == 0)
                    {
                        Field<TextBox>(prompt, "tbSessionID").Text = session.Replace('-', ' ');
                        Field<TextBox>(prompt, "tbPassword").Text = "tech-PW";
                        prompt.GetType().GetMethod("OnBtnOKClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(prompt, new object?[] { null, EventArgs.Empty });
                    }
                    else if (open is not null && open.GetType().Name == "MessageBoxForm")
                    {
                        caption = open.Text;
                        message = (string?)open.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(open);
                        open.DialogResult = DialogResult.Cancel;
                    }
                };
                timer.Start();
                Application.Run(client);
            }
            File.Delete(viewerConfig);
            Assert.Equal("Remote Desktop Client", caption);
            Assert.Equal($"Error opening session with ID {session}: Wrong password", message);

            // and the proxy lets the right one in, as Client's load handler connects
            var settings = new UserSettings(Path.Combine(_dir, "Client/bin/Release/RemoteSupport.Client.config"));
            using var aes = new AesEncryptor();
            var viewer = new JsvServiceClient(settings.Get("ProxyURI")) { Timeout = TimeSpan.FromSeconds(30) };
            Assert.Throws<WebServiceException>(() => viewer.Post(new RetrieveTicket()));
            RSAEncryptor.InitializeFromXmlString(settings.Get("ProxyPublicKey"));
            var connected = viewer.Post(new Connect
            {
                ConnectArguments1 = RSAEncryptor.Encrypt(aes.Key, aes.IV),
                ConnectArguments2 = aes.Encrypt(new ConnectArguments2 { ConnectToSession = session, Password = "tech-pw" }),
            });
            Assert.Equal(session, aes.Decrypt<ConnectResult>(connected.ConnectResult).SessionID);
            Assert.Equal("<E/>", aes.Decrypt<RetrieveTicketResult>(viewer.Post(new RetrieveTicket()).RetrieveTicketResult).Ticket);
        }
        finally
        {
            proxyProcess.Kill();
            proxyProcess.WaitForExit(5000);
        }
    }
}

[CollectionDefinition("Legacy", DisableParallelization = true)]
[WindowThread]
public class LegacyCollection { }
