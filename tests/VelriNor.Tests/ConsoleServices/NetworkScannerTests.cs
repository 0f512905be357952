using System.Net;
using System.Net.Sockets;
using VelriNor.Console.Services;

namespace VelriNor.Tests.ConsoleServices;

// Scans 127.0.0.1 only: no other address is ever a target here.
public class NetworkScannerTests
{
    /// <summary>
    /// Reports may arrive from concurrent probes, hence the lock.
    /// </summary>
    private sealed class Progress : IProgress<(int, int)>
    {
        public List<(int Scanned, int Total)> Reports { get; } = [];
        public void Report((int, int) value) { lock (Reports) Reports.Add(value); }
    }

    private static async Task<(List<ScanHostResult> Hosts, Progress Progress)> ScanAsync(NetworkScanner scanner, string range)
    {
        var progress = new Progress();
        var hosts = new List<ScanHostResult>();
        await foreach (var host in scanner.ScanAsync(range, progress, CancellationToken.None))
            hosts.Add(host);
        return (hosts, progress);
    }

    /// <summary>
    /// Binds port 0 so the OS picks a free port, then releases it so nothing is listening there
    /// during the scan.
    /// </summary>
    private static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("127.0.0.1/32")]
    [InlineData("127.0.0.1-127.0.0.1")]
    [InlineData(" 127.0.0.1-1 ")]
    public async Task Loopback_is_found_live_with_its_open_port_only(string range)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The scanner probes only these two ports, so OpenPorts must hold the listener's port and
        // nothing else.
        var scanner = new NetworkScanner([open, ClosedPort()]);

        var (hosts, progress) = await ScanAsync(scanner, range);

        var host = Assert.Single(hosts);
        Assert.Equal("127.0.0.1", host.IpAddress);
        Assert.Equal([open], host.OpenPorts);
        Assert.True(host.RoundtripMs >= 0);
        Assert.Null(host.MacAddress);
        // A single-address range ends with (scanned, total) = (1, 1).
        Assert.Equal((1, 1), progress.Reports[^1]);
    }

    [Theory]
    [InlineData("127.0.0.1/33")]
    [InlineData("127.0.0.0/8")]          // more than a scan takes
    [InlineData("127.0.0.9-127.0.0.1")]  // ends before it starts
    [InlineData("127.0.0.1-300")]
    [InlineData("127.0.1")]
    [InlineData("localhost")]
    public async Task Input_that_is_not_a_range_is_refused_before_any_probe(string range)
    {
        var progress = new Progress();

        await Assert.ThrowsAsync<FormatException>(async () =>
        {
            await foreach (var _ in new NetworkScanner().ScanAsync(range, progress, CancellationToken.None)) { }
        });
        Assert.Empty(progress.Reports);
    }
}
