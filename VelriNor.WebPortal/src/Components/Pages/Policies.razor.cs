using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Pages
{
    /// <summary>
    /// The Policies page: the alert rules the Server checks against every computer,
    /// each rule a sentence with an enable/disable toggle and, with <c>alerts.manage</c>,
    /// a create/edit dialog and a delete confirm. Every change is an <see cref="IAlertClient"/>
    /// call; creating a rule reloads the list.
    /// </summary>
    [RequirePermission("computers.view")]
    public partial class Policies : ComponentBase, IDisposable
    {
        // The "24 h" count and the most-triggered breakdown come from this many recent alert rows.
        private const int RecentAlertsTake = 500;

        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// These are the RuleIds with a toggle or delete call in flight.
        /// </summary>
        private readonly HashSet<string> _busy = new(StringComparer.Ordinal);

        private List<AlertRuleData> _rules;
        private string _alerts24h;                      // null = loading
        private string _mostTriggered;                  // null = loading
        private string _error;
        private bool _loading;

        private bool _canManage;
        private string _confirmDelete;                  // the RuleId whose delete is being confirmed

        // The create/edit dialog: null = closed.
        private PolicyEditor _editor;
        private string _editorError;
        private bool _saving;
        private bool _focusEditor;                      // focus the metric select on next render
        private ElementReference _firstField;

        [Inject] private ToastService Toasts { get; set; }
        [Inject] private PortalUser User { get; set; }
        [Inject] private IAlertClient Alerts { get; set; }

        protected override async Task OnInitializedAsync()
        {
            _canManage = User.Has("alerts.manage");

            // Prerendered: skip the server calls; they run on the interactive circuit.
            if (!RendererInfo.IsInteractive) return;

            await LoadAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Focus the dialog's first field once it has rendered; never grab focus otherwise.
            if (_focusEditor && _editor is not null)
            {
                // The flag is cleared before the await, so a render during focusing does not focus
                // again.
                _focusEditor = false;
                await _firstField.FocusAsync();
            }
        }

        // ---------------------------------------------------------------------
        // Load
        // ---------------------------------------------------------------------

        private async Task LoadAsync()
        {
            // This guard keeps two loads from overlapping and racing on _rules.
            if (_loading) return;
            _loading = true;
            try
            {
                // The list is the page; the KPIs are secondary, so a failed history read does
                // not take the rules down with it.
                var rules = await Alerts.ListAlertRulesAsync(_cts.Token);
                _rules = rules.ToList();
                _error = null;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _error = OpsErrors.Describe(ex, "view policies");
                // The finally below covers only the history read, so the flag is reset here on
                // this early return.
                _loading = false;
                return;
            }

            try
            {
                var history = await Alerts.ListAlertsAsync(RecentAlertsTake, _cts.Token);
                var (count, most) = PolicyStats.Compute(history.Alerts, _rules, DateTimeOffset.UtcNow);
                // The history read is capped at RecentAlertsTake rows, so a full page means the
                // real count may be higher. For example, 500 rows show as "500+", while 37 rows
                // show as "37".
                _alerts24h = count >= RecentAlertsTake ? $"{RecentAlertsTake}+" : count.ToString();
                _mostTriggered = most;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A dash marks a failed read, apart from null, which means still loading.
                _alerts24h = "—";
                _mostTriggered = "—";
            }
            catch (OperationCanceledException) { return; }
            finally
            {
                _loading = false;
            }
        }

        // ---------------------------------------------------------------------
        // Toggle / delete
        // ---------------------------------------------------------------------

        private async Task ToggleAsync(string ruleId, bool enabled)
        {
            var index = _rules?.FindIndex(r => r.RuleId == ruleId) ?? -1;
            // Add returns false while another toggle or delete for the same RuleId is in flight,
            // so each rule has at most one call at a time.
            if (index < 0 || !_busy.Add(ruleId)) return;

            var before = _rules[index];
            // The record copy leaves before untouched, so it can be restored if the call fails.
            _rules[index] = before with { IsEnabled = enabled };          // optimistic flip
            try
            {
                // The stored threshold is sent back unchanged; only the on/off state moves.
                await Alerts.UpdateAlertRuleAsync(ruleId, before.Threshold, enabled, _cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // This finds the rule by RuleId rather than by index, since the list may have been
                // reloaded meanwhile. It does nothing if the rule is gone.
                Replace(before);                                          // snap back
                Toasts.Show(OpsErrors.Describe(ex, "change policies"), ToastKind.Danger);
            }
            finally
            {
                _busy.Remove(ruleId);
            }
        }

        private async Task DeleteAsync(string ruleId)
        {
            var rule = _rules?.FirstOrDefault(r => r.RuleId == ruleId);
            if (rule is null || !_busy.Add(ruleId)) return;

            try
            {
                await Alerts.DeleteAlertRuleAsync(ruleId, _cts.Token);
                _rules.Remove(rule);
                _confirmDelete = null;
                Toasts.Show("Policy deleted", ToastKind.Success);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Toasts.Show(OpsErrors.Describe(ex, "delete policies"), ToastKind.Danger);
            }
            finally
            {
                _busy.Remove(ruleId);
            }
        }

        // ---------------------------------------------------------------------
        // Editor (create / edit)
        // ---------------------------------------------------------------------

        /// <summary>Opens the dialog to create a new rule (<paramref name="rule"/> null) or to edit one.</summary>
        private void OpenEditor(AlertRuleData rule)
        {
            // A null RuleId marks a create; SaveEditorAsync branches on it.
            _editor = rule is null
                ? new PolicyEditor(null, null)
                : new PolicyEditor(rule.RuleId, new PolicyCondition(rule.Metric, rule.Comparator, rule.Threshold));
            _editorError = null;
            // Opening the dialog drops any pending delete confirmation.
            _confirmDelete = null;
            _focusEditor = true;
        }

        private void CloseEditor()
        {
            // The dialog cannot close mid-save, so the outcome or error lands on the dialog that
            // started it.
            if (_saving) return;
            _editor = null;
        }

        private void OnDialogKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Escape") CloseEditor();
        }

        private async Task SaveEditorAsync()
        {
            // The dialog is captured once, so the rest of the save works on the one the click came
            // from.
            var editor = _editor;
            if (editor is null || !editor.CanSave || _saving) return;

            var condition = editor.ToCondition();
            _saving = true;
            try
            {
                if (editor.RuleId is null)
                {
                    await Alerts.CreateAlertRuleAsync(condition.Metric, condition.Threshold, condition.Comparator, _cts.Token);
                    // This is cleared before the reload, so the page does not show a save in
                    // progress while the list loads.
                    _saving = false;
                    _editor = null;
                    Toasts.Show("Policy created", ToastKind.Success);
                    // If a load is already running, this returns at once and the new rule appears
                    // with that load's result.
                    await LoadAsync();
                    return;
                }

                // One UpdateAlertRule moves the threshold and the on/off state; a changed
                // metric or comparator needs the second rpc. The enabled state is read at
                // save time so a toggle clicked while the dialog was open is not reverted.
                var existing = _rules?.FirstOrDefault(r => r.RuleId == editor.RuleId);
                // A rule missing from the list is saved as enabled.
                var enabled = existing?.IsEnabled ?? true;
                // A rule missing from the list also takes the condition rpc, since its old metric
                // and comparator are unknown.
                if (existing is not null
                    && existing.Metric == condition.Metric
                    && existing.Comparator == condition.Comparator)
                {
                    await Alerts.UpdateAlertRuleAsync(editor.RuleId, condition.Threshold, enabled, _cts.Token);
                }
                else
                {
                    await Alerts.UpdateAlertRuleConditionAsync(
                        editor.RuleId, condition.Metric, condition.Comparator, condition.Threshold, enabled, _cts.Token);
                }

                Replace(new AlertRuleData(editor.RuleId, condition.Metric, condition.Threshold, condition.Comparator, enabled));
                _editor = null;
                Toasts.Show("Policy saved", ToastKind.Success);
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // The dialog stays open with the error, so the input can be corrected and saved
                // again.
                _editorError = OpsErrors.Describe(ex, "change policies");
                return;
            }
            finally
            {
                _saving = false;
            }
        }

        private void Replace(AlertRuleData rule)
        {
            var index = _rules?.FindIndex(r => r.RuleId == rule.RuleId) ?? -1;
            if (index >= 0) _rules[index] = rule;
        }

        public void Dispose()
        {
            // Pending calls get the token; their OperationCanceledException handlers return
            // without touching page state.
            _cts.Cancel();
        }
    }
}
