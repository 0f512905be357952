using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Infrastructure.Licensing;
using VelriNor.Shared.Licensing;

namespace VelriNor.Tests.Infrastructure;

/// <summary>The vendor client against the licence-service stand-in in stubs/ (which refuses everything) and against no service.</summary>
public class LicenseVendorClientTests
{
    /// <summary>
    /// Fresh ids and a new nonce for every check.
    /// </summary>
    private static LicenseCheckRequest Check() => new()
    {
        Product = "velrinor",
        LicenseId = Guid.NewGuid(),
        InstallationId = Guid.NewGuid(),
        ServerVersion = "1.0.0",
        SeatsUsed = 3,
        MachineName = "test",
        MachineFingerprint = "fingerprint",
        Nonce = LicenseServiceProtocol.NewNonce(),
        RequestedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// The ten-second timeout bounds the test when nothing answers.
    /// </summary>
    private static LicenseVendorClient Client(string url)
        => new(new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, new LicensingOptions { OnlineCheckUrl = url }, NullLogger<LicenseVendorClient>.Instance);

    [Fact]
    public async Task The_stand_in_refuses_with_its_reason()
    {
        var script = Path.Combine(RepositoryRoot(), "stubs", "LicenseServiceStandIn", "license_service_stand_in.py");
        using var standIn = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, "0" }, RedirectStandardOutput = true })!;
        try
        {
            // The script's first output line ends in its port. The last space-separated word is
            // taken as the port.
            var port = (await standIn.StandardOutput.ReadLineAsync())!.Split(' ')[^1];
            var client = Client($"http://127.0.0.1:{port}");

            var reply = await client.CheckAsync(Check());

            Assert.True(client.IsConfigured);
            Assert.Equal(VendorOutcome.Rejected, reply.Outcome);
            Assert.Contains("stand-in", reply.Error);
        }
        finally
        {
            // Killed in finally so the process never outlives the test.
            standIn.Kill();
        }
    }

    /// <summary>
    /// A loopback address with no service gives a configured client. An empty URL gives an
    /// unconfigured one. Both answer Unavailable.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:9", true)]
    [InlineData("", false)]
    public async Task Without_a_service_the_answer_is_unavailable(string url, bool configured)
    {
        var client = Client(url);

        var reply = await client.CheckAsync(Check());

        Assert.Equal(configured, client.IsConfigured);
        Assert.Equal(VendorOutcome.Unavailable, reply.Outcome);
    }

    private static string RepositoryRoot()
    {
        // Walks up from the build output until it finds the solution file, and throws if none is
        // found.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "VelriNor.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}
