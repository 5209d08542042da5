using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.Mfa;

/// <summary>
/// A real IMAP server for the mail MFA tests: Debian's dovecot (package dovecot-imapd) started from
/// Mfa/dovecot.conf in a temp folder, listening on 127.0.0.1 at a free port. Run as root, its processes
/// and mailboxes belong to nobody; otherwise to the user running the tests.
/// </summary>
public sealed class DovecotServer : IDisposable
{
    public const string Password = "mailbox-secret";

    private readonly string _root = Directory.CreateTempSubdirectory("zalmelia-imap-").FullName;
    private readonly string _config;
    private readonly Process _dovecot;
    private int _users;

    public DovecotServer()
    {
        Port = FreePort();
        // The mail processes (nobody, when run as root) reach the folder and create their maildirs.
        File.SetUnixFileMode(_root, (UnixFileMode)0b111_101_101);
        File.SetUnixFileMode(Directory.CreateDirectory(Path.Combine(_root, "mail")).FullName, (UnixFileMode)0b111_111_111);
        File.WriteAllLines(Path.Combine(_root, "passwd"), Enumerable.Range(1, 20).Select(n => $"user{n}@example.test:{{PLAIN}}{Password}"));
        var root = Id("-u") == "0";
        _config = Path.Combine(_root, "dovecot.conf");
        File.WriteAllText(_config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Mfa", "dovecot.conf"))
            .Replace("{ROOT}", _root)
            .Replace("{PORT}", Port.ToString())
            .Replace("{USER}", root ? "nobody" : Id("-un"))
            .Replace("{GROUP}", root ? "nogroup" : Id("-gn"))
            .Replace("{UID}", root ? "65534" : Id("-u"))
            .Replace("{GID}", root ? "65534" : Id("-g")));
        _dovecot = Process.Start("/usr/sbin/dovecot", ["-F", "-c", _config]);
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_dovecot.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    /// <summary>A user of the passwd-file whose mailbox no test used yet.</summary>
    public string NextUser() => $"user{Interlocked.Increment(ref _users)}@example.test";

    public StoredEmailCredentials Credentials(string user, string password = Password) => new(user, password, "127.0.0.1", Port);

    /// <summary>Delivers one RFC 822 message to the user's INBOX through dovecot's LDA.</summary>
    public void Deliver(string user, string message)
    {
        using var lda = Process.Start(new ProcessStartInfo("/usr/lib/dovecot/dovecot-lda", ["-c", _config, "-d", user]) { RedirectStandardInput = true })!;
        lda.StandardInput.Write(message.ReplaceLineEndings("\r\n"));
        lda.StandardInput.Close();
        lda.WaitForExit();
        Assert.Equal(0, lda.ExitCode);
    }

    public void Dispose()
    {
        _dovecot.Kill(entireProcessTree: true);
        _dovecot.WaitForExit();
        _dovecot.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string Id(string option)
    {
        using var id = Process.Start(new ProcessStartInfo("id", [option]) { RedirectStandardOutput = true })!;
        var output = id.StandardOutput.ReadToEnd().Trim();
        id.WaitForExit();
        return output;
    }
}
