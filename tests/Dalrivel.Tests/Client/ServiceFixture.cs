using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Dalrivel.Tests.Client;

/// <summary>
/// Test classes that talk to the stand-in service share one instance and run one at a time, since
/// DALRIVEL_SERVICE_ORIGIN is set for the whole test process.
/// </summary>
[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;

/// <summary>
/// Runs the built stand-in web service (stubs/Dalrivel.Service) on a free 127.0.0.1 port over a
/// data folder the tests write, and points DesktopEndpoints at it. Needs `source stubs/env.sh` for
/// the certificate.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public string Data { get; } = Directory.CreateTempSubdirectory("dalrivel-service-").FullName;
    public Uri Origin { get; }
    private Process? process;

    public ServiceFixture()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Origin = new($"https://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        Environment.SetEnvironmentVariable("DALRIVEL_SERVICE_ORIGIN", Origin.AbsoluteUri);
        Start();
    }

    /// <summary>Writes a data file, serializing anything but a string as web JSON.</summary>
    public void Write(string relative, object content)
    {
        var path = Path.Combine(Data, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (content is byte[] bytes) File.WriteAllBytes(path, bytes);
        else File.WriteAllText(path, content as string ?? JsonSerializer.Serialize(content, Json));
    }

    public void Start()
    {
        if (process is not null) return;
        if (Environment.GetEnvironmentVariable("Kestrel__Certificates__Default__Path") is null)
            throw new InvalidOperationException("Run `source stubs/env.sh` first");
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "Dalrivel.sln"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "Dalrivel.Service", "bin", output.Parent!.Name, output.Name, "Dalrivel.Service.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--data", Data, "--urls", Origin.AbsoluteUri.TrimEnd('/')])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Ready once the port accepts connections.
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            if (process.HasExited) throw new InvalidOperationException("The stand-in service exited");
            try { using var client = new TcpClient("127.0.0.1", Origin.Port); return; }
            catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(30)) { }
        }
    }

    public void Stop()
    {
        if (process is null) return;
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        process = null;
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Data, true);
    }
}
