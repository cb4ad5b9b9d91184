using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Zenvitor.Tests;

/// <summary>Finds the repository and starts the stand-in servers of stubs/ for a test.</summary>
internal static class StandIns
{
    public static string Root { get; } = FindRoot();

    /// <summary>
    /// Mono's ProtectedData makes the user's key on first use without a lock: tests that first protect at once
    /// each make a key of their own and cannot read back what they wrote. The key is made before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void MakeProtectionKey() => ProtectedData.Protect([0], null, DataProtectionScope.CurrentUser);

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Zenvitor.sln")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new InvalidOperationException("Zenvitor.sln not found.");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Runs stubs/NAME/bin/PROJECT.dll (built with the solution) with the given arguments, the first
    /// being its port, and waits for the line each stand-in prints once it listens. Probing the port
    /// instead races HttpListener.Start, which can crash on a connection that arrives while it starts.
    /// </summary>
    public static Server Start(string name, string project, int port, params string[] arguments)
    {
        var dll = Path.Combine(Root, "stubs", name, "bin", project + ".dll");
        var quoted = new[] { dll, port.ToString() }.Concat(arguments).Select(value => "\"" + value + "\"");
        var start = new ProcessStartInfo("dotnet", string.Join(" ", quoted)) { UseShellExecute = false, RedirectStandardOutput = true };
        var process = Process.Start(start)!;
        var ready = new TaskCompletionSource<bool>();
        process.OutputDataReceived += (_, line) => { if (line.Data is not null) ready.TrySetResult(true); };
        process.BeginOutputReadLine();
        if (ready.Task.Wait(TimeSpan.FromSeconds(10))) return new Server(process, port);
        if (!process.HasExited) process.Kill();
        throw new InvalidOperationException($"The stand-in {name} did not start on port {port}.");
    }

    public sealed class Server(Process process, int port) : IDisposable
    {
        public int Port { get; } = port;
        public string Url => $"http://127.0.0.1:{Port}/";

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }
}
