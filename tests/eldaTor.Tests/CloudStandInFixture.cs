/*
 * Reserves a loopback port by binding and releasing it, runs CloudStandIn.dll under dotnet on that
 * port, and drains the server's output. It then polls the server's generate_204 path every 100 ms,
 * at most 100 times, before setting ELDATOR_CLOUD_URL; the variable is set even if no 204 ever
 * came. Dispose clears the variable and kills the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace eldaTor.Tests;

/// <summary>
/// Starts stubs/CloudStandIn on a free loopback port and points the program at it
/// (ELDATOR_CLOUD_URL). Use as a class fixture: <c>IClassFixture&lt;CloudStandInFixture&gt;</c>.
/// </summary>
public sealed class CloudStandInFixture : IDisposable
{
    private readonly Process _server;
    public string BaseUrl { get; }

    public CloudStandInFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        string dll = FindServerDll();
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // The empty handlers and the Begin...ReadLine calls keep reading the redirected pipes, so
        // the server cannot stall on a full pipe buffer.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (http.GetAsync(BaseUrl + "/clients3/generate_204").Result.StatusCode == HttpStatusCode.NoContent)
                    break;
            }
            catch (Exception) { }
            Thread.Sleep(100);
        }
        Environment.SetEnvironmentVariable("ELDATOR_CLOUD_URL", BaseUrl);
    }

    private static string FindServerDll()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the folder holding eldaTor.slnx; First throws if no
        // built CloudStandIn.dll lies anywhere under its bin folder.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "eldaTor.slnx")))
            dir = dir.Parent;
        var bin = Path.Combine(dir!.FullName, "stubs", "CloudStandIn", "bin");
        return Directory.GetFiles(bin, "CloudStandIn.dll", SearchOption.AllDirectories).First();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ELDATOR_CLOUD_URL", null);
        // Kill(true) ends the server and its child processes.
        try { _server.Kill(true); } catch (InvalidOperationException) { }
        _server.Dispose();
    }
}
