using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One deployment in the recent list: its progress bar (a 220 px track) and its targets.</summary>
public class DeploymentRowViewModel
{
    /// <summary>The width of the view's progress track.</summary>
    public const double BarWidth = 220;

    public DeploymentRowViewModel(DeploymentSummaryData data)
    {
        DeploymentId = data.DeploymentId;
        Name = data.Name;
        CreatedAt = data.CreatedAt.ToLocalTime().ToString("g");
        var total = data.Queued + data.Running + data.Succeeded + data.Failed;
        double Width(int count) => total == 0 ? 0 : BarWidth * count / total;
        SucceededWidth = Width(data.Succeeded);
        RunningWidth = Width(data.Running);
        PendingWidth = Width(data.Queued);
        FailedWidth = Width(data.Failed);
        Summary = $"{data.Succeeded}/{total} succeeded"
            + (data.Failed > 0 ? $", {data.Failed} failed" : string.Empty)
            + (data.Running > 0 ? $", {data.Running} running" : string.Empty)
            + (data.Queued > 0 ? $", {data.Queued} queued" : string.Empty);
        Detail = data.PackageFileName;
        Targets = data.Targets.Select(t => new DeploymentTargetRowViewModel(t)).ToList();
    }

    public string DeploymentId { get; }
    public string Name { get; }
    public string CreatedAt { get; }
    public double SucceededWidth { get; }
    public double RunningWidth { get; }
    public double PendingWidth { get; }
    public double FailedWidth { get; }
    public string Summary { get; }

    /// <summary>The installer's file name, for an installer deployment.</summary>
    public string? Detail { get; }
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public IReadOnlyList<DeploymentTargetRowViewModel> Targets { get; }
}

/// <summary>One target computer of a deployment and how far it got.</summary>
public class DeploymentTargetRowViewModel(DeploymentTargetData data)
{
    public string ComputerName => data.Hostname;

    /// <summary>3010 and 1641 are Windows Installer's "done, restart required", not a failure.</summary>
    public string StatusText => data.Status switch
    {
        "queued" => "Queued",
        "running" => "Running",
        "downloading" => "Downloading",
        "installing" => "Installing",
        "succeeded" => data.ExitCode is 3010 or 1641 ? "Succeeded — reboot required" : "Succeeded",
        "failed" => "Failed",
        _ => data.Status,
    };

    public bool IsSucceeded => data.Status == "succeeded";
    public bool IsFailed => data.Status == "failed";
    public bool IsPending => !IsSucceeded && !IsFailed;

    public string Output => data.ExitCode is { } code
        ? string.IsNullOrWhiteSpace(data.Message) ? $"Exit code {code}" : $"Exit code {code}: {data.Message}"
        : data.Message;

    public bool HasOutput => !string.IsNullOrWhiteSpace(Output);
}
