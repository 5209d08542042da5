// Stands in for the GTS server's sign-in chain as CdpLoginDriver meets it in the browser: the diagnostic
// start page (GetResource/gts/) with its country and login-type selects and Server Login button; the
// identity service's sign-in page (login.html: #idToken1 user name, #idToken2 password, #loginButton_0),
// its validation-method page (mfa.html: #loginButton_0 sends a one-time code by email) and its code page
// (mfa-code.html: #idToken1 code, #loginButton_0); then the diagnostic home (Connect to Vehicle), which only
// a signed-in session reaches. A wrong password or code is refused on its own page; each step needs the
// one before. The code goes out through the sendCode delegate (the tests mail it). One session, in memory.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace ZalmeLia.Stubs.SignIn;

public sealed class SignInStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _username;
    private readonly string _password;
    private readonly Action<string> _sendCode;
    private bool _passwordAccepted;
    private string? _code;

    public SignInStub(string username, string password, Action<string> sendCode)
    {
        (_username, _password, _sendCode) = (username, password, sendCode);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseAddress = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseAddress { get; }

    public string StartUrl => BaseAddress + "GetResource/gts/";

    /// <summary>The start-page selections that came with Server Login ("country / login type").</summary>
    public string? Selection { get; private set; }

    public int RefusedPasswords { get; private set; }

    public int RefusedCodes { get; private set; }

    public bool SignedIn { get; private set; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var form = context.Request.HttpMethod == "POST"
                ? HttpUtility.ParseQueryString(await new StreamReader(context.Request.InputStream).ReadToEndAsync())
                : context.Request.QueryString;
            var (redirect, page) = Handle(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, form);
            if (redirect is not null)
            {
                context.Response.Redirect(BaseAddress + redirect);
            }
            else
            {
                var bytes = Encoding.UTF8.GetBytes(page!);
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(bytes);
            }

            context.Response.Close();
        }
    }

    private (string? Redirect, string? Page) Handle(string method, string path, System.Collections.Specialized.NameValueCollection form)
    {
        lock (_listener)
        {
            switch (path, method)
            {
                case ("/GetResource/gts/", _):
                    return (null, Page("GTS", """
                        <form action="/login.html">
                        <select id="country_affiliate_list" name="country"><option>&lt;Select&gt;</option><option>United States</option><option>Canada</option></select>
                        <select id="affiliate_type_list" name="type"><option>&lt;Select&gt;</option><option>Public User</option><option>US Dealer 1</option></select>
                        <button>Server Login</button></form>
                        """));
                case ("/login.html", "GET"):
                    Selection = $"{form["country"]} / {form["type"]}";
                    return (null, LoginPage(""));
                case ("/login.html", "POST"):
                    _passwordAccepted = form["user"] == _username && form["password"] == _password;
                    if (_passwordAccepted)
                    {
                        return ("mfa.html", null);
                    }

                    RefusedPasswords++;
                    return (null, LoginPage("<p>Authentication failed.</p>"));
                case ("/mfa.html", _) when !_passwordAccepted:
                    return ("login.html", null);
                case ("/mfa.html", "GET"):
                    return (null, Page("ForgeRock", """
                        <h1>Choose a validation method</h1>
                        <form method="post"><label><input type="radio" name="method" value="email" checked> Email</label>
                        <button id="loginButton_0">Send one-time password</button></form>
                        """));
                case ("/mfa.html", "POST"):
                    _code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                    _sendCode(_code);
                    return ("mfa-code.html", null);
                case ("/mfa-code.html", _) when _code is null:
                    return ("login.html", null);
                case ("/mfa-code.html", "GET"):
                    return (null, CodePage(""));
                case ("/mfa-code.html", "POST"):
                    SignedIn = form["code"] == _code;
                    if (SignedIn)
                    {
                        return ("GetResource/gts/home", null);
                    }

                    RefusedCodes++;
                    return (null, CodePage("<p>That code is not valid.</p>"));
                case ("/GetResource/gts/home", _) when SignedIn:
                    return (null, Page("GTS", "<h1>Connect to Vehicle</h1><button>Connect to Vehicle</button>"));
                default:
                    return ("GetResource/gts/", null);
            }
        }
    }

    private static string LoginPage(string error) => Page("ForgeRock", $"""
        <h1>Sign In</h1>{error}
        <form method="post"><input id="idToken1" name="user" placeholder="User Name">
        <input id="idToken2" name="password" type="password" placeholder="Password">
        <button id="loginButton_0">Log In</button></form>
        """);

    private static string CodePage(string error) => Page("ForgeRock", $"""
        <h1>Enter the code</h1><p>We sent a code to your email.</p>{error}
        <form method="post"><input id="idToken1" name="code"><button id="loginButton_0">Submit</button></form>
        """);

    private static string Page(string title, string body) => $"<!doctype html><title>{title}</title>{body}";

    public void Dispose() => _listener.Close();
}
