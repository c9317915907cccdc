/*
 * Starts elvaro-relay.exe from the relay folder on a loopback port and exposes its Url; the
 * subclass adds --corrupt-snapshot. Construction blocks until the relay's first output line, and
 * disposal kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ZallaLor.Tests;

/// <summary>The relay stand-in, started on a free loopback port for one test class.</summary>
public class RelayFixture : IDisposable
{
    private readonly Process process;

    public RelayFixture() : this(false) { }

    protected RelayFixture(bool corruptSnapshot)
    {
        // Binding port 0 lets the OS pick a free port, and the listener is stopped so the relay
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "relay", "elvaro-relay.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(port.ToString());
        if (corruptSnapshot) psi.ArgumentList.Add("--corrupt-snapshot");
        process = Process.Start(psi)!;
        // The relay prints its line once it listens.
        process.StandardOutput.ReadLine();
    }

    public string Url { get; }

    public void Dispose()
    {
        // Kill throws InvalidOperationException once the process has exited; the exception is
        // ignored so that Dispose still runs.
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

public sealed class CorruptSnapshotRelayFixture() : RelayFixture(true);
