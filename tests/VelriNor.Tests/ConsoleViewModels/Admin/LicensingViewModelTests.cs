using System.Text;
using NSubstitute;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Admin;

/// <summary>The Licensing page against the server behind the licence gate (<see cref="ConsoleServerHost"/>), whose
/// licence fails verification as it does on this install; the display rules against statuses made here.</summary>
[Collection(ConsoleServerCollection.Name)]
public class LicensingViewModelTests(ConsoleServerHost server)
{
    /// <summary>
    /// Each test signs in afresh and opens the page as navigation would.
    /// </summary>
    private async Task<(LicensingViewModel Page, LicenseStatusMonitor Monitor)> OpenAsync()
    {
        var console = await server.Connect().SignedInAsync();
        var client = new LicenseClient(console.Channel);
        var monitor = new LicenseStatusMonitor(client);
        var page = new LicensingViewModel(client, monitor);
        await page.OnNavigatedToAsync(null);
        return (page, monitor);
    }

    [Fact]
    public async Task The_page_shows_the_servers_licence_its_installation_id_and_history()
    {
        var (page, monitor) = await OpenAsync();

        Assert.Null(page.ErrorMessage);
        Assert.True(page.HasLicenseInfo);
        // The page and the monitor hold the same status instance.
        Assert.Same(page.Status, monitor.Current);
        Assert.Equal(LicenseDisplay.PillText(page.Status!), page.StatusLabel);
        // This install's licence fails verification; the page says so as the server does.
        Assert.Equal("danger", page.StatusTone);
        Assert.Contains("failed verification", page.StatusMessage);
        Assert.True(page.CanManageLicensing);
        Assert.False(page.ShowPermissionHint);
        Assert.True(Guid.TryParse(page.InstallationId, out _));
        Assert.Null(page.HistoryError);
    }

    [Fact]
    public async Task A_key_the_server_refuses_is_shown_as_failed_and_the_licence_stays()
    {
        var (page, _) = await OpenAsync();
        var before = page.Status;
        // A key with this prefix but an invalid body is refused by the server, not by the page.
        page.LicenseKeyText = "DVMF1.not-a-licence";

        await page.ApplyLicenseCommand.ExecuteAsync(null);

        Assert.True(page.ApplyFailed);
        Assert.StartsWith("Could not apply the license", page.ApplyMessage);
        // A refused key stays in the box, and the current status is not replaced.
        Assert.Equal("DVMF1.not-a-licence", page.LicenseKeyText);
        Assert.Same(before, page.Status);
        Assert.False(page.IsApplying);
    }

    [Fact]
    public async Task A_licence_file_fills_the_key_box_and_one_too_large_is_refused()
    {
        var (page, _) = await OpenAsync();

        // Surrounding spaces and the trailing newline are trimmed off the file's content.
        await page.LoadLicenseFileAsync(new MemoryStream(Encoding.UTF8.GetBytes("  DVMF1.from-a-file\n")));
        Assert.Equal("DVMF1.from-a-file", page.LicenseKeyText);
        Assert.False(page.ApplyFailed);

        // 70,000 bytes is refused as too large, and the key box keeps its previous value.
        await page.LoadLicenseFileAsync(new MemoryStream(new byte[70_000]));
        Assert.True(page.ApplyFailed);
        Assert.Equal("DVMF1.from-a-file", page.LicenseKeyText);
    }

    /// <summary>
    /// daysLeft defaults to 30. Null puts expiry at now and leaves days-left unset.
    /// </summary>
    private static LicenseStatusData Status(string status, int seats, int used, string? installationId, int? daysLeft = 30)
        => new(status, "subscription", "professional", [], seats, used, DateTimeOffset.UtcNow.AddDays(-30),
            DateTimeOffset.UtcNow.AddDays(daysLeft ?? 0), daysLeft, null, "Customer", "it@customer.example", "0a1b2c3d-licence",
            installationId, false, false, null, null, null, null, null);

    /// <summary>
    /// 5/10 is 50% and success. 9/10 is 90% and warning. 12/10 caps at 100%, is danger, and its
    /// warning counts 12 - 10 = 2 extra computers. Expired sets the status tone but leaves seat
    /// tone to usage.
    /// </summary>
    [Theory]
    [InlineData(LicenseStatusKinds.Valid, 10, 5, "success", 50, "success", null)]
    [InlineData(LicenseStatusKinds.Valid, 10, 9, "success", 90, "warning", null)]
    [InlineData(LicenseStatusKinds.OverSeats, 10, 12, "warning", 100, "danger", "2 more computer(s) are enrolled than the license covers.")]
    [InlineData(LicenseStatusKinds.Expired, 10, 5, "danger", 50, "success", null)]
    public async Task The_licence_is_shown_with_its_tones_and_seat_usage(
        string status, int seats, int used, string tone, double percent, string seatsTone, string? warning)
    {
        var client = Substitute.For<ILicenseClient>();
        client.GetStatusAsync().Returns(Status(status, seats, used, "install-1"));
        var page = new LicensingViewModel(client, Substitute.For<ILicenseStatusMonitor>());

        await page.OnNavigatedToAsync(null);

        Assert.Equal(tone, page.StatusTone);
        Assert.Equal(percent, page.SeatUsagePercent);
        Assert.Equal(seatsTone, page.SeatUsageTone);
        Assert.Equal($"{used} / {seats}", page.SeatsText);
        Assert.Equal(warning, page.WarningMessage);
    }

    [Fact]
    public async Task Without_the_installation_id_the_page_hints_at_the_permission_and_reads_no_history()
    {
        var client = Substitute.For<ILicenseClient>();
        // A null installation id means licensing cannot be managed here.
        client.GetStatusAsync().Returns(Status(LicenseStatusKinds.Valid, 10, 1, null));
        var page = new LicensingViewModel(client, Substitute.For<ILicenseStatusMonitor>());

        await page.OnNavigatedToAsync(null);

        Assert.False(page.CanManageLicensing);
        Assert.True(page.ShowPermissionHint);
        // History is never requested in that case.
        await client.DidNotReceive().GetHistoryAsync();
    }
}
