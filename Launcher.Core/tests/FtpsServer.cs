using System.Diagnostics;
using Launcher.Core.Transport;

namespace Launcher.Core.Tests;

/// <summary>
/// A real FTPS server (ftps_server.py on Debian's pyftpdlib) serving a temp folder on 127.0.0.1
/// with a read-only user, and a transport to it by the certificate's name, localhost.
/// The trusted certificate is made by .ci/test.
/// </summary>
public sealed class FtpsServer : IDisposable
{
    private const string Certificates = "/usr/local/share/launcher-test-ftps";
    private readonly Process server;

    public FtpsServer()
    {
        Directory.CreateDirectory(Folder);
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "ftps_server.py"), Folder, "reader", "secret",
                     Path.Combine(Certificates, "localhost.crt"), Path.Combine(Certificates, "localhost.key") })
            start.ArgumentList.Add(argument);
        server = Process.Start(start)!;
        var port = int.Parse(server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("FTPS-Testserver startet nicht."));
        Transport = new ExplicitFtpsTransport("localhost", port, "/", "reader", "secret", 4);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "launcher-ftps-" + Guid.NewGuid().ToString("N"));
    public ExplicitFtpsTransport Transport { get; }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
