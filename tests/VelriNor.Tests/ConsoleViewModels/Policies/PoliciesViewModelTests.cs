using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Server.Application.Alerts;
using VelriNor.Server.Domain;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Policies;

/// <summary>The Policies page and its editor against the server's services behind the licence gate (<see cref="ConsoleServerHost"/>).</summary>
[Collection(ConsoleServerCollection.Name)]
public class PoliciesViewModelTests(ConsoleServerHost server)
{
    /// <summary>
    /// Each test signs in afresh and opens the page, which must load without error.
    /// </summary>
    private async Task<(PoliciesViewModel Page, AlertClient Client)> OpenAsync()
    {
        var console = await server.Connect().SignedInAsync();
        var client = new AlertClient(console.Channel);
        var page = new PoliciesViewModel(client);
        await page.OnNavigatedToAsync(null);
        Assert.Null(page.ErrorText);
        return (page, client);
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> done)
    {
        // Up to 100 tries 100 ms apart, about 10 s, then one last check that fails the test.
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }

    [Fact]
    public async Task A_policy_made_in_the_editor_is_listed_as_a_sentence_with_the_last_days_figures()
    {
        var (page, _) = await OpenAsync();
        var editor = new PolicyEditorViewModel(null);
        // The template sets the metric. The comparator and threshold are then overridden, giving
        // "Memory usage at or above 66%".
        editor.ApplyTemplateCommand.Execute(editor.Templates.Single(t => t.Name == "High memory"));
        editor.SelectedComparator = editor.Comparators.Single(c => c.Symbol == ">=");
        editor.Threshold = 66;
        await page.CreatePolicyAsync(editor.ToDraft());
        // The last metric with the editor's defaults must give the offline rule looked up below
        // (agent_offline == 0).
        await page.CreatePolicyAsync(new PolicyEditorViewModel(null) { SelectedMetric = editor.Metrics[^1] }.ToDraft());

        var memory = Assert.Single(page.Rules, r => r.Summary == "Memory usage at or above 66%");
        Assert.Equal(("Alert when", "Memory usage", "is", "at or above 66%"), Parts(memory.Sentence));
        Assert.Equal(("Icon.Memory", false, "Warning", true), (memory.DataKey, memory.IsCritical, memory.SeverityLabel, memory.IsEnabled));
        var offline = Assert.Single(page.Rules, r => r.ToDraft() == new PolicyDraft("agent_offline", "==", 0));
        Assert.Equal(("Alert when", "a computer", "goes", "offline"), Parts(offline.Sentence));
        Assert.Equal((true, "Critical"), (offline.IsCritical, offline.SeverityLabel));
        Assert.Equal(page.Rules.Count(r => r.IsEnabled), page.ActiveCount);
        Assert.True(page.HasRules && !page.IsEmpty);

        // Alerts as the rule engine raises them: six for this rule today and one from two days ago.
        var (computerId, _) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, "pc-policies");
        // i == 6 dates the seventh alert two days back, outside the last day's figures.
        for (var i = 0; i < 7; i++)
            await server.Database.With<IAlertRepository, bool>(async alerts =>
            {
                await alerts.AddAlertAsync(new Alert
                {
                    RuleId = Guid.Parse(memory.RuleId), ComputerId = computerId, Severity = "warning", Message = "pc-policies: ram_pct",
                    TriggeredAt = DateTimeOffset.UtcNow.AddDays(i == 6 ? -2 : 0),
                });
                return true;
            });
        await page.LoadCommand.ExecuteAsync(null);

        // At least 6: alerts for other rules on the shared server may also fall in the last day.
        Assert.True(int.Parse(page.RecentAlertCount) >= 6);
        // Six alerts in the last day should make this rule the most triggered.
        Assert.Equal("Memory usage at or above 66%", page.MostTriggeredRuleSummary);
    }

    [Fact]
    public async Task A_policy_is_switched_off_edited_and_deleted_and_a_refused_change_snaps_back()
    {
        var (page, client) = await OpenAsync();
        await page.CreatePolicyAsync(new PolicyDraft("disk_free_pct", "<", 12));
        var row = Assert.Single(page.Rules, r => r.Summary == "Free disk space below 12%");
        var active = page.ActiveCount;
        async Task<AlertRuleData?> Stored() => (await client.ListAlertRulesAsync()).SingleOrDefault(r => r.RuleId == row.RuleId);

        // The switch updates ActiveCount at once and saves in the background, so the stored value
        // is polled.
        row.IsEnabled = false;
        Assert.Equal(active - 1, page.ActiveCount);
        await WaitUntilAsync(async () => (await Stored())?.IsEnabled == false);

        await row.ApplyEditAsync(new PolicyDraft("disk_free_pct", "<=", 8)); // a new comparator: the full-condition update
        // A missing rule yields default, which fails the comparison.
        Assert.Equal(("<=", 8f, false), (await Stored()) is { } edited ? (edited.Comparator, edited.Threshold, edited.IsEnabled) : default);
        await row.ApplyEditAsync(new PolicyDraft("disk_free_pct", "<=", 9)); // the threshold alone
        Assert.Equal(9f, (await Stored())?.Threshold);
        Assert.Equal("Free disk space at or below 9%", row.Summary);

        await page.DeleteRuleCommand.ExecuteAsync(row);
        Assert.DoesNotContain(row, page.Rules);
        Assert.Null(await Stored());
        // A successful delete leaves no status text, so the text after the refused switch can only
        // come from the refusal.
        Assert.Null(page.StatusText);

        row.IsEnabled = true; // the rule is gone: the server refuses, and the switch goes back
        await WaitUntilAsync(() => Task.FromResult(!row.IsEnabled && page.StatusText is not null));
        Assert.Equal("Alert rule not found.", page.StatusText);
    }

    [Theory]
    [InlineData("cpu_pct", ">", 100.0, "CPU usage can never be above 100%, so this policy would never alert.")]
    [InlineData("disk_free_pct", "<", 0.0, "Free disk space can never be below 0%, so this policy would never alert.")]
    [InlineData("ram_pct", ">=", 0.0, "This policy would alert on every computer all the time.")]
    [InlineData("ram_pct", "<=", 100.0, "This policy would alert on every computer all the time.")]
    [InlineData("cpu_pct", ">", 150.0, "Threshold must be between 0 and 100%.")]
    [InlineData("cpu_pct", ">", null, "Enter a threshold.")]
    [InlineData("cpu_pct", null, 80.0, "Choose a condition.")]
    [InlineData(null, ">", 80.0, "Choose what to watch.")]
    [InlineData("cpu_pct", ">", 80.0, null)]
    [InlineData("agent_offline", null, null, null)]
    public void The_editor_names_what_keeps_a_policy_from_saving(string? metric, string? comparator, double? threshold, string? error)
    {
        // The initializer clears the defaults so that a null in the data leaves the field unset.
        // The threshold is set first, before the metric.
        var editor = new PolicyEditorViewModel(null)
        {
            SelectedMetric = null,
            SelectedComparator = null,
            Threshold = (decimal?)threshold,
        };
        // An unknown or null code leaves no metric selected.
        editor.SelectedMetric = editor.Metrics.SingleOrDefault(m => m.Code == metric);
        editor.SelectedComparator = editor.Comparators.SingleOrDefault(c => c.Symbol == comparator);

        // CanSave must be true exactly when there is no validation error.
        Assert.Equal((error, error is null), (editor.ValidationError, editor.CanSave));
    }

    [Fact]
    public void The_editor_starts_from_a_template_or_the_rule_and_marks_the_template_it_matches()
    {
        var fresh = new PolicyEditorViewModel(null);
        // A new editor starts as cpu > 90, which matches the High CPU template; any change to it
        // unmarks the template.
        Assert.Equal(("New policy", "Create policy", new PolicyDraft("cpu_pct", ">", 90)), (fresh.Title, fresh.SaveLabel, fresh.ToDraft()));
        Assert.Equal("High CPU", Assert.Single(fresh.Templates, t => t.IsSelected).Name);
        fresh.Threshold = 91;
        Assert.DoesNotContain(fresh.Templates, t => t.IsSelected);

        var offline = new PolicyEditorViewModel(new PolicyDraft("agent_offline", "==", 0));
        // The offline metric takes no threshold.
        Assert.Equal(("Edit policy", "Save changes", false), (offline.Title, offline.SaveLabel, offline.HasThreshold));
        Assert.Equal("Computer offline", Assert.Single(offline.Templates, t => t.IsSelected).Name);
        offline.ApplyTemplateCommand.Execute(offline.Templates.Single(t => t.Name == "Low disk space"));
        Assert.Equal((true, new PolicyDraft("disk_free_pct", "<", 10)), (offline.HasThreshold, offline.ToDraft()));
    }

    private static (string, string, string, string) Parts(PolicyRuleSentence s) => (s.Prefix, s.Metric, s.Comparator, s.Threshold);
}
