/*
 * Builds the detail view of one computer by combining its stored record with hardware and software
 * inventory. A missing computer or one owned by another tenant yields null, and missing hardware
 * data falls back to empty values.
 */
using VelriNor.Server.Domain;
using MediatR;

namespace VelriNor.Server.Application.Computers;

public record SoftwareEntryDto(string Name, string? Version, string? Publisher, DateOnly? InstalledAt);

public record ComputerDetailDto(
    ComputerSummaryDto Summary,
    string? CpuModel,
    int CpuCores,
    long RamTotalMb,
    IReadOnlyList<DiskInfo> Disks,
    string? Gpu,
    IReadOnlyList<SoftwareEntryDto> Software);

public record GetComputerDetailQuery(Guid ComputerId, Guid TenantId)
    : IRequest<ComputerDetailDto?>;

public class GetComputerDetailQueryHandler
    : IRequestHandler<GetComputerDetailQuery, ComputerDetailDto?>
{
    private readonly IComputerRepository  _computers;
    private readonly IInventoryRepository _inventory;

    public GetComputerDetailQueryHandler(
        IComputerRepository  computers,
        IInventoryRepository inventory)
    {
        _computers = computers;
        _inventory = inventory;
    }

    public async Task<ComputerDetailDto?> Handle(GetComputerDetailQuery request, CancellationToken ct)
    {
        var computer = await _computers.FindByIdAsync(request.ComputerId, ct);
        // A computer owned by another tenant returns the same null as a missing one, so callers
        // cannot tell the two cases apart.
        if (computer is null || computer.TenantId != request.TenantId)
            return null;

        // Hardware may be null when no inventory has been reported, and the fields below fall back
        // to null, zero or an empty disk list.
        var hardware = await _inventory.GetHardwareAsync(request.ComputerId, ct);
        // The result is used below without a null check, so the repository must return a
        // collection, even an empty one.
        var software = await _inventory.GetSoftwareAsync(request.ComputerId, ct);

        return new ComputerDetailDto(
            Summary:    ComputerSummaryDto.FromEntity(computer),
            CpuModel:   hardware?.CpuModel,
            CpuCores:   hardware?.CpuCores ?? 0,
            RamTotalMb: hardware?.RamTotalMb ?? 0L,
            Disks:      hardware?.Disks ?? new List<DiskInfo>(),
            Gpu:        hardware?.Gpu,
            Software:   software.Select(s => new SoftwareEntryDto(s.Name, s.Version, s.Publisher, s.InstalledAt)).ToList());
    }
}
