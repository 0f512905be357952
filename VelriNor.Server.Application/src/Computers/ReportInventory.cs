/*
 * Accepts an agent's inventory report after the same token check the heartbeat uses, returning
 * false without writing anything for an unknown computer or a wrong token. Otherwise it builds one
 * hardware record and one software item per reported entry, passes them to the inventory
 * repository's upsert and replace calls, then calls SaveChangesAsync once and returns true.
 */
using VelriNor.Server.Domain;
using VelriNor.Shared.Security;
using MediatR;

namespace VelriNor.Server.Application.Computers;

public record SoftwareEntryInput(string Name, string? Version, string? Publisher, DateOnly? InstalledAt);

public record ReportInventoryCommand(
    Guid ComputerId,
    string AgentToken,
    string CpuModel,
    int CpuCores,
    long RamTotalMb,
    IReadOnlyList<DiskInfo> Disks,
    string? Gpu,
    IReadOnlyList<SoftwareEntryInput> Software) : IRequest<bool>;

public class ReportInventoryCommandHandler : IRequestHandler<ReportInventoryCommand, bool>
{
    private readonly IComputerRepository _computers;
    private readonly IInventoryRepository _inventory;

    public ReportInventoryCommandHandler(IComputerRepository computers, IInventoryRepository inventory)
    {
        _computers = computers;
        _inventory = inventory;
    }

    public async Task<bool> Handle(ReportInventoryCommand request, CancellationToken ct)
    {
        var c = await _computers.FindByIdAsync(request.ComputerId, ct);
        if (c is null) return false;

        // Same check as the heartbeat: the hashed token must match the stored hash exactly.
        if (!TokenHasher.Hash(request.AgentToken).Equals(c.AgentTokenHash, StringComparison.Ordinal))
            return false;

        // ToList copies Disks, so the entity gets its own list rather than the request's read-only
        // one.
        await _inventory.UpsertHardwareAsync(new HardwareInventory
        {
            ComputerId  = request.ComputerId,
            CpuModel    = request.CpuModel,
            CpuCores    = request.CpuCores,
            RamTotalMb  = request.RamTotalMb,
            Disks       = request.Disks.ToList(),
            Gpu         = request.Gpu,
        }, ct);

        // Each entry is tagged with the reporting computer's id, since the input carries none of
        // its own.
        var items = request.Software.Select(s => new SoftwareInventoryItem
        {
            ComputerId  = request.ComputerId,
            Name        = s.Name,
            Version     = s.Version,
            Publisher   = s.Publisher,
            InstalledAt = s.InstalledAt,
        }).ToList();

        await _inventory.ReplaceSoftwareAsync(request.ComputerId, items, ct);
        await _inventory.SaveChangesAsync(ct);

        return true;
    }
}
