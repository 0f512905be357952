using Grpc.Core;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>
/// One row of the Computers directory — the UI-display shape, not the gRPC wire
/// <see cref="VelriNor.Shared.Contracts.Grpc.ComputerSummary"/> itself. Timestamps
/// convert from the wire's int64 unix-ms to <see cref="DateTimeOffset"/> here.
/// </summary>
public record ComputerRow(
    string ComputerId,
    string Hostname,
    string Status,
    string OsName,
    string OsVersion,
    string AgentVersion,
    DateTimeOffset? LastSeenAt,
    double CpuPct,
    double RamPct,
    string IpAddress);

/// <summary>The Computer-detail data: summary, hardware and installed software.</summary>
public record ComputerDetailData(
    ComputerRow Summary,
    string CpuModel,
    int CpuCores,
    long RamTotalMb,
    IReadOnlyList<DiskData> Disks,
    string Gpu,
    IReadOnlyList<SoftwareEntryData> Software);

public record SoftwareEntryData(
    string Name,
    string Version,
    string Publisher,
    string InstalledDate);

/// <summary>gRPC implementation of <see cref="IComputerDirectoryClient"/>.</summary>
public class ComputerDirectoryClient : IComputerDirectoryClient
{
    private readonly IServerChannelProvider _channelProvider;

    public ComputerDirectoryClient(IServerChannelProvider channelProvider)
        => _channelProvider = channelProvider;

    public async Task<IReadOnlyList<ComputerRow>> ListComputersAsync(CancellationToken ct = default)
    {
        var client = new ComputerDirectoryService.ComputerDirectoryServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.ListComputersAsync(new ListComputersRequest(), cancellationToken: ct);
        return response.Computers.Select(ToRow).ToList();
    }

    public async IAsyncEnumerable<ComputerRow> WatchEventsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var client = new ComputerDirectoryService.ComputerDirectoryServiceClient(_channelProvider.GetCallInvoker());
        using var call = client.WatchComputerEvents(new WatchComputerEventsRequest(), cancellationToken: ct);

        await foreach (var evt in call.ResponseStream.ReadAllAsync(ct))
            yield return ToRow(evt.Computer);
    }

    public async Task<ComputerDetailData> GetComputerDetailAsync(string computerId, CancellationToken ct = default)
    {
        var client = new ComputerDirectoryService.ComputerDirectoryServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.GetComputerDetailAsync(new GetComputerDetailRequest { ComputerId = computerId }, cancellationToken: ct);

        return new ComputerDetailData(
            Summary: ToRow(response.Summary),
            CpuModel: response.Hardware.CpuModel,
            CpuCores: response.Hardware.CpuCores,
            RamTotalMb: response.Hardware.RamTotalMb,
            Disks: response.Hardware.Disks.Select(d => new DiskData(d.Name, d.SizeGb, d.FreeGb)).ToList(),
            Gpu: response.Hardware.Gpu,
            Software: response.Software.Select(s => new SoftwareEntryData(s.Name, s.Version, s.Publisher, s.InstalledDate)).ToList());
    }

    private static ComputerRow ToRow(ComputerSummary s) => new(
        ComputerId: s.ComputerId,
        Hostname: s.Hostname,
        Status: s.Status,
        OsName: s.OsName,
        OsVersion: s.OsVersion,
        AgentVersion: s.AgentVersion,
        LastSeenAt: s.LastSeenUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(s.LastSeenUnixMs) : null,
        CpuPct: s.CpuPct,
        RamPct: s.RamPct,
        IpAddress: s.IpAddress);
}
