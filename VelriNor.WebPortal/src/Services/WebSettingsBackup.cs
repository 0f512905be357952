using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Services
{
    /// <summary>What a backup file holds for the web portal to apply: the plan a backup diffs
    /// into, plus one line per real difference. The plain-language counterpart to
    /// <c>SettingsImportPlan.Describe()</c> — the portal has no terminal to render box-drawing
    /// into.
    /// </summary>
    public sealed record WebImportPreview(SettingsImportPlan Plan, IReadOnlyList<string> Lines);

    /// <summary>The portal's settings backup format — deliberately a subset of the desktop
    /// Console's file (URL and pinned certificates are its concerns, not the browser's). Holds
    /// the theme and the alert-policy patterns. Both formats share the file suffix, so the two
    /// clients can read each other's files without mistaking ownership.
    /// </summary>
    public static class WebSettingsBackup
    {
        /// <summary>The suggested file name for a backup taken at <paramref name="now"/> — the
        /// portal prefix tells one client's file from the other's at a glance.
        /// </summary>
        public static string FileName(DateTimeOffset now) =>
            "portal-" + now.ToLocalTime().ToString("yyyyMMdd-HHmmss") + ".velrinor.json";

        public static string Export(string version, string theme,
                                    IEnumerable<AlertRuleData> rules,
                                    DateTimeOffset now)
        {
            SettingsBackupFile full = SettingsBackup.Create(
                version, string.Empty, Array.Empty<string>(),
                dark: theme != "light", rules, now);
            SettingsBackupFile trimmed = full with
            {
                Settings = new BackupSettings { Theme = full.Settings.Theme },
            };
            return SettingsBackup.Serialize(trimmed);
        }

        /// <summary>Parses and validates a backup's text. <paramref name="ignoredDesktopSettings"/>
        /// reports that desktop-only keys were present and left out of what gets applied.</summary>
        public static SettingsBackupFile? Parse(string json, out string error,
                                                out bool ignoredDesktopSettings)
        {
            SettingsBackupFile? parsed = SettingsBackup.Parse(json, out error);
            BackupSettings? settings = parsed?.Settings;
            ignoredDesktopSettings = settings?.ServerAddress != null
                                     || settings?.TrustedServerPins is { Count: > 0 };

            return parsed is null
                ? null
                : parsed with
                {
                    Settings = settings is null ? null : new BackupSettings { Theme = settings.Theme }
                };
        }

        public static WebImportPreview Preview(SettingsBackupFile file, string currentTheme,
                                               IReadOnlyList<AlertRuleData> currentRules,
                                               bool ignoredDesktopSettings)
        {
            SettingsImportPlan plan = SettingsBackup.Plan(file, string.Empty, Array.Empty<string>(),
                                                          dark: currentTheme != "light", currentRules);
            var lines = SettingsBackup.Describe(plan).ToList();
            if (ignoredDesktopSettings)
            {
                lines.Add("Server address and trusted certificates in this file apply to the desktop Console only — ignored here");
            }
            return new WebImportPreview(plan, lines);
        }

        /// <summary>Applies a plan's alert-policy changes. Updates carry the backup's enabled
        /// flag; additions are created enabled, and a backup policy that arrives disabled is
        /// switched off through a second call. Returns the number of policies written;
        /// <paramref name="errors"/> holds the policies the Server refused.
        /// </summary>
        public static async Task<int> ApplyRulesAsync(SettingsImportPlan plan, IAlertClient alerts,
                                                      List<string> errors,
                                                      CancellationToken ct)
        {
            var imported = 0;

            foreach (RuleUpdate update in plan.RulesToUpdate)
            {
                if (await TryAsync(update.Policy, () => alerts.UpdateAlertRuleAsync(
                    update.RuleId, update.Policy.Threshold, update.Policy.Enabled, ct), errors))
                {
                    imported++;
                }
            }

            var createdDisabled = new List<BackupAlertPolicy>();
            foreach (BackupAlertPolicy policy in plan.RulesToAdd)
            {
                if (await TryAsync(policy, () => alerts.CreateAlertRuleAsync(
                    policy.Metric, policy.Threshold, policy.Comparator, ct), errors))
                {
                    imported++;
                    if (!policy.Enabled)
                    {
                        createdDisabled.Add(policy);
                    }
                }
            }

            if (createdDisabled.Count > 0)
            {
                IReadOnlyList<AlertRuleData>? rules = null;
                try
                {
                    rules = await alerts.ListAlertRulesAsync(ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    errors.Add($"Could not disable {createdDisabled.Count} imported policies: {Describe(ex)}");
                }

                foreach (BackupAlertPolicy policy in rules is null ? Empty() : createdDisabled)
                {
                    AlertRuleData? fresh = rules!.FirstOrDefault(r =>
                        r.Metric == policy.Metric
                        && r.Comparator.Trim() == policy.Comparator
                        && r.IsEnabled);
                    if (fresh != null)
                    {
                        await TryAsync(policy, () => alerts.UpdateAlertRuleAsync(
                            fresh.RuleId, policy.Threshold, isEnabled: false, ct), errors);
                    }
                }
            }

            return imported;
        }

        /// <summary>The same trio of sentences the desktop Console uses, so the same denial reads
        /// the same in both clients.</summary>
        public static string Describe(Exception ex)
        {
            if (ex is Grpc.Core.RpcException rpc)
            {
                return rpc.StatusCode == Grpc.Core.StatusCode.PermissionDenied
                    ? "permission denied — your role isn't allowed to manage alert policies."
                    : string.IsNullOrWhiteSpace(rpc.Status.Detail)
                        ? rpc.StatusCode.ToString()
                        : rpc.Status.Detail;
            }

            return ex.Message;
        }

        private static async Task<bool> TryAsync(BackupAlertPolicy policy,
                                                 Func<Task> call, List<string> errors)
        {
            try
            {
                await call();
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                errors.Add($"Policy {SettingsBackup.Label(policy)}: {Describe(ex)}");
                return false;
            }
        }

        private static IEnumerable<BackupAlertPolicy> Empty() => Enumerable.Empty<BackupAlertPolicy>();
    }
}
