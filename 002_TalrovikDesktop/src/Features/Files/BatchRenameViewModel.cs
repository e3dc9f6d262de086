namespace Talrovik.Desktop.Features.Files;

using System.Runtime.CompilerServices;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Upload;
using Talrovik.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// ViewModel for the batch-rename panel. Owns the mutable review state that Avalonia
/// bindings observe directly: name preview, rules, history, common rules,
/// and CSV import. Network/OS services remain injected and are never touched
/// from property setters.
/// </summary>
public sealed partial class BatchRenameViewModel : ObservableObject, IDisposable
{
    private readonly FileService _fileService;
    private readonly UploadService _uploadService;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    private string? _reqId;
    private bool _previewPending;
    private CancellationTokenSource? _previewCts;
    private int _previewGeneration;
    private int _sessionGeneration;
    private bool _isFinished;

    public BatchRenameViewModel(
        FileService fileService,
        UploadService uploadService,
        IReadOnlyList<FileItem> items,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(fileService);
        ArgumentNullException.ThrowIfNull(uploadService);
        ArgumentNullException.ThrowIfNull(items);
        _fileService = fileService;
        _uploadService = uploadService;
        // Without a dispatcher the setters run inline on the calling thread.
        _dispatch = dispatch ?? (action => action());
        // An injectable delay lets the 500 ms debounce be driven without real time passing.
        _delay = delay ?? Task.Delay;
        // Each row starts with its original name, so nothing counts as changed until a preview or
        // edit arrives.
        Rows = items.Select(item => new Row(item, item.Name)).ToList();
    }

    /// <summary>Total number of changed rows (name actually differs).</summary>
    public int ChangedCount => Rows.Count(r => r.Changed);

    /// <summary>
    /// ChangedCount scans every row, so this is recomputed on each read.
    /// </summary>
    public bool CanSubmit => ChangedCount > 0 && !IsSubmitting;
    public bool HasMoreHistory => HistoryItems.Count < HistoryTotal;
    public int SelectedHistoryCount => RenameHistorySelection.RestoreNames(SelectedHistoryIds, HistoryItems).Count;

    /// <summary>Opens the rename session, loads the common rules and schedules the first preview.</summary>
    public async Task StartAsync()
    {
        await OpenSessionAsync(quiet: false).ConfigureAwait(true);
        await LoadCommonRulesAsync().ConfigureAwait(true);
        RulesChanged();
    }

    /// <summary>
    /// Creates the rename session without waiting for its first preview or starting the
    /// rule-change pipeline. The page calls <see cref="StartAsync"/>; a session that
    /// completes after a newer one was requested, or after the page was left, is cleaned up.
    /// </summary>
    internal async Task OpenSessionAsync(bool quiet = false)
    {
        // Each call takes a new generation; only the call whose generation is still current when
        // its request returns may install its reqId.
        _sessionGeneration++;
        var generation = _sessionGeneration;
        var oldReqId = _reqId;
        // The previous request id is cleared before the await so no preview in flight can reuse a
        // session whose names are being released.
        if (oldReqId is not null)
        {
            _reqId = null;
            _fileService.BatchRenameCleanNamesAsync(oldReqId, CancellationToken.None);
        }
        try
        {
            // Ignored rows are sent with their current NewName and flag, so manual edits and skips
            // become part of the new session's fixed names.
            var entries = Rows
                .Select(r => new BatchRenameEntry(r.Item, r.NewName, r.Ignored))
                .ToList();
            var reqId = await _fileService.BatchRenameSetNamesAsync(entries).ConfigureAwait(true);
            // Another OpenSessionAsync started while this one awaited, or the page was left; this
            // reqId is no longer wanted, so it is released here instead of being stored.
            if (generation != _sessionGeneration || _isFinished)
            {
                _fileService.BatchRenameCleanNamesAsync(reqId, CancellationToken.None);
                return;
            }
            _reqId = reqId;
        }
        catch (Exception ex)
        {
            if (!quiet) SetErrorAlert(LocalizedMessage(ex, L.T("打开批量重命名失败")));
        }
    }

    /// <summary>Called when the user leaves the page.</summary>
    public void Finish()
    {
        _previewCts?.Cancel();
        // The flag is set before the generation bump so an open still in flight sees it and
        // releases its own reqId.
        _isFinished = true;
        // Bumping the generation invalidates every OpenSessionAsync still awaiting its request.
        _sessionGeneration++;
        var reqId = _reqId;
        if (reqId is not null)
        {
            _fileService.BatchRenameCleanNamesAsync(reqId, CancellationToken.None);
        }
        _reqId = null;
    }

    /// <summary>
    /// Called after every rule/config edit. Restarts the <c>500 ms</c> preview timer.
    /// The preview request's failures are swallowed so a transient error never breaks
    /// the UI.
    /// </summary>
    public void RulesChanged()
    {
        // Cancelling the previous token stops its pending delay, so rapid edits collapse into one
        // preview request 500 ms after the last edit.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var ct = _previewCts.Token;
        // The generation is taken before the task starts so the debounce pass and the result check
        // in RefreshPreviewAsync compare against the same number.
        var gen = ++_previewGeneration;
        _previewPending = true;

        PreviewTask = RunPreviewDebounceAsync(gen, ct);
    }

    /// <summary>
    /// Handle on the debounced preview pass scheduled by the most recent
    /// <see cref="RulesChanged"/> call.
    /// </summary>
    internal Task? PreviewTask { get; private set; }

    /// <summary>Captured request id of the current session.</summary>
    internal string? ReqId => _reqId;

    private async Task RunPreviewDebounceAsync(int generation, CancellationToken ct)
    {
        try
        {
            await _delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Covers a delay that finished without observing the token, so a cancelled pass never
        // reaches the network.
        if (ct.IsCancellationRequested) return;

        await RefreshPreviewAsync(generation).ConfigureAwait(true);
        // Only the newest generation may clear the pending flag; an older pass finishing late
        // would otherwise report the preview as done while a newer one is still waiting in its
        // delay.
        if (generation == _previewGeneration)
        {
            _previewPending = false;
        }
    }

    private async Task RefreshPreviewAsync(int generation)
    {
        // The session can be missing after a failed open; it is retried quietly here so a
        // background preview shows no error alert, but never after Finish.
        if (_reqId is null)
        {
            if (_isFinished) return;
            await OpenSessionAsync(quiet: true).ConfigureAwait(true);
        }

        var reqId = _reqId;
        // Opening can fail and leave no reqId; the preview is then skipped and the pending flag
        // still clears in the caller.
        if (reqId is null) return;
        SetIsPreviewing(true);
        try
        {
            var result = await _fileService.BatchRenameResetNamesAsync(reqId, Rules).ConfigureAwait(true);
            // A newer RulesChanged call has superseded this request, so its result is dropped to
            // keep a stale preview from overwriting rows computed from newer rules.
            if (generation != _previewGeneration) return;

            // Later entries with the same FileId overwrite earlier ones.
            var previewMap = new Dictionary<string, string>();
            foreach (var name in result.Names) previewMap[name.FileId] = name.NewName;

            var updated = new List<Row>(Rows.Count);
            foreach (var row in Rows)
            {
                // Ignored rows keep their hand-set or original name, and rows the server returned
                // no name for stay as they were.
                updated.Add(row.Ignored || !previewMap.TryGetValue(row.Item.Id, out var preview)
                    ? row
                    : row with { NewName = preview });
            }
            SetRows(updated);
            if (result.Errno == 10010)
            {
                SetToast(L.T("没查找到字符，请重试"));
            }
        }
        catch (Exception)
        {
            // Preview is best-effort; a transient failure must not reset the UI.
        }
        finally
        {
            SetIsPreviewing(false);
        }
    }

    /// <summary>
    /// Toggles the manual-skip flag for a row: ignoring writes the row's own original
    /// name back to the editable name input; cancelling the skip clears the
    /// manual-edit lock. The session is then reopened and the preview refreshed.
    /// </summary>
    public async Task ToggleIgnoreAsync(string rowId)
    {
        ArgumentNullException.ThrowIfNull(rowId);
        var index = FindRowIndex(rowId);
        if (index < 0) return;
        var row = Rows[index];
        // Ignoring resets NewName to the original so the row counts as unchanged; unignoring drops
        // the manual-edit lock and lets the next preview give the row a rule-based name again.
        var updated = row.Ignored
            ? row with { Ignored = false, ManuallyEdited = false }
            : row with { Ignored = true, NewName = row.Item.Name };
        SetRows(ReplaceRow(index, updated));
        // The ignored set is part of the session, so it is reopened before the preview restarts.
        await OpenSessionAsync(quiet: false).ConfigureAwait(true);
        RulesChanged();
    }

    /// <summary>
    /// Applies the user's manual edit of a row name: the new base name is trimmed, the
    /// original file's extension (for files) is appended unchanged, the row is marked as
    /// ignored and manually edited, and the session is reopened with the new names.
    /// </summary>
    public Task ApplyManualEditAsync(string rowId, string newBaseName)
    {
        ArgumentNullException.ThrowIfNull(rowId);
        ArgumentNullException.ThrowIfNull(newBaseName);
        var index = FindRowIndex(rowId);
        if (index < 0) return Task.CompletedTask;

        // An input made only of spaces and tabs trims to empty and is rejected below; zero-width
        // characters survive the trim and are accepted.
        var trimmed = TrimUnicodeWhitespaces(newBaseName);
        if (trimmed.Length == 0)
        {
            SetToast(L.T("名称不能为空"));
            return Task.CompletedTask;
        }
        var original = Rows[index];
        var item = original.Item;
        var extension = "";
        if (!item.IsFolder)
        {
            // A dot at index 0 does not count as an extension, so ".env" keeps no extension and
            // the whole input replaces the name. For "a.tar.gz" only ".gz" is kept.
            var dotIndex = item.Name.LastIndexOf('.');
            if (dotIndex > 0) extension = item.Name[dotIndex..];
        }
        // Marking the row ignored keeps later rule previews from overwriting the hand-entered
        // name.
        var updated = original with { NewName = trimmed + extension, Ignored = true, ManuallyEdited = true };
        SetRows(ReplaceRow(index, updated));
        return OpenSessionAsync(quiet: false);
    }

    private int FindRowIndex(string rowId)
    {
        var rows = Rows;
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Id == rowId) return i;
        }
        return -1;
    }

    private List<Row> ReplaceRow(int index, Row row)
    {
        var copy = new List<Row>(Rows);
        copy[index] = row;
        return copy;
    }

    public void OpenCsvDialog(int ruleIndex)
    {
        SetCsvDialogRuleIndex(ruleIndex);
        SetShowsCsvDialog(true);
    }

    /// <summary>
    /// Uploads the selected CSV file and stores the resulting pick code against the
    /// supplied Custom-type rule's <c>file_pick_code</c> config key.
    /// </summary>
    public async Task ImportCsvAsync(int ruleIndex, string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        SetIsCsvUploading(true);
        try
        {
            var fileName = Path.GetFileName(filePath);
            var pickCode = (await _uploadService.UploadAsync(filePath, fileName, "-11").ConfigureAwait(true)) switch
            {
                UploadOutcome.Instant i => i.PickCode ?? "",
                UploadOutcome.Uploaded u => u.PickCode ?? "",
                _ => ""
            };
            // An outcome with no pick code is treated as a failed upload.
            if (string.IsNullOrEmpty(pickCode))
            {
                SetErrorAlert(L.T("CSV 上传失败，请重试"));
                return;
            }
            // Checked after the upload because the rules may have been edited while it ran; the
            // pick code is then discarded without an error.
            if (ruleIndex < 0 || ruleIndex >= Rules.Count || Rules[ruleIndex].Type != RenameRuleType.Csv) return;
            var updatedConfig = new Dictionary<string, RuleConfigValue>(Rules[ruleIndex].Config)
            {
                ["file_pick_code"] = new RuleConfigValue.StringVariant(pickCode),
            };
            var updatedRule = Rules[ruleIndex] with { Config = updatedConfig };
            var updatedNames = new Dictionary<int, string>(CsvImportedNames) { [ruleIndex] = fileName };
            SetRules(ReplaceRule(ruleIndex, updatedRule));
            SetCsvImportedNames(updatedNames);
            RulesChanged();
        }
        catch (Exception ex)
        {
            SetErrorAlert(LocalizedMessage(ex, L.T("CSV 上传失败，请重试")));
        }
        finally
        {
            SetIsCsvUploading(false);
        }
    }

    /// <summary>
    /// Clears the imported CSV pick code and file name for the supplied rule and
    /// restarts the preview timer.
    /// </summary>
    public void ClearCsv(int ruleIndex)
    {
        if (ruleIndex < 0 || ruleIndex >= Rules.Count) return;
        var updatedConfig = new Dictionary<string, RuleConfigValue>(Rules[ruleIndex].Config);
        updatedConfig.Remove("file_pick_code");
        var updatedRule = Rules[ruleIndex] with { Config = updatedConfig };
        var updatedNames = new Dictionary<int, string>(CsvImportedNames);
        updatedNames.Remove(ruleIndex);
        SetRules(ReplaceRule(ruleIndex, updatedRule));
        SetCsvImportedNames(updatedNames);
        RulesChanged();
    }

    private List<RenameRule> ReplaceRule(int index, RenameRule rule)
    {
        var copy = new List<RenameRule>(Rules);
        copy[index] = rule;
        return copy;
    }

    /// <summary>
    /// Opens the drawer and lazily loads the first page when the history has not been
    /// loaded yet.
    /// </summary>
    public Task OpenHistoryAsync()
    {
        SetShowsHistory(true);
        // An empty list counts as not loaded, so history with no entries is requested again on
        // every open.
        return HistoryItems.Count == 0 ? LoadHistoryAsync(reset: true) : Task.CompletedTask;
    }

    /// <summary>
    /// Loads one page of rename history for the current rows and appends it to the
    /// already loaded entries.
    /// </summary>
    public async Task LoadHistoryAsync(bool reset)
    {
        if (reset)
        {
            SetHistoryItems(Array.Empty<RenameHistoryEntry>());
            SetHistoryTotal(0);
            SetSelectedHistoryIds(new HashSet<Guid>());
        }
        SetIsLoadingHistory(true);
        try
        {
            var visible = Rows.Select(r => r.Item.Id).ToList();
            var page = await _fileService.BatchRenameHistoryAsync(
                visible,
                HistoryItems.Count,
                100).ConfigureAwait(true);
            SetHistoryTotal(page.Total);
            var merged = HistoryItems.Concat(page.Items).ToList();
            SetHistoryItems(merged);
            // Selections whose entry is no longer loaded are dropped so the restore count matches
            // what the list shows.
            var knownIds = new HashSet<Guid>(merged.Select(i => i.Id));
            SetSelectedHistoryIds(new HashSet<Guid>(SelectedHistoryIds.Where(knownIds.Contains)));
        }
        catch (Exception)
        {
            SetToast(L.T("加载重命名历史失败"));
        }
        finally
        {
            SetIsLoadingHistory(false);
        }
    }

    public void ToggleHistorySelection(RenameHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Selection is frozen while a restore runs so the batch being saved is the one shown.
        if (IsRestoringHistory) return;
        SetSelectedHistoryIds(RenameHistorySelection.Toggling(entry, SelectedHistoryIds, HistoryItems));
    }

    /// <summary>
    /// Restores the selected history batch in one save operation, reporting the
    /// restored count.
    /// </summary>
    public async Task<int?> RestoreSelectedHistoryAsync()
    {
        var names = RenameHistorySelection.RestoreNames(SelectedHistoryIds, HistoryItems);
        if (names.Count == 0) return null;
        SetIsRestoringHistory(true);
        try
        {
            await _fileService.BatchRenameSaveAsync(names).ConfigureAwait(true);
            return names.Count;
        }
        catch (Exception ex)
        {
            SetErrorAlert(LocalizedMessage(ex, L.T("恢复历史名称失败")));
            return null;
        }
        finally
        {
            SetIsRestoringHistory(false);
        }
    }

    /* ---------- common rules ---------- */

    /// <summary>Loads common rules list; on failure the list is cleared.</summary>
    public async Task LoadCommonRulesAsync()
    {
        try
        {
            var rules = await _fileService.BatchRenameCommonRulesAsync().ConfigureAwait(true);
            SetCommonRules(rules);
        }
        catch (Exception)
        {
            SetCommonRules(Array.Empty<BatchRenameCommonRule>());
        }
    }

    /// <summary>Applies a saved common-rule combo, replacing all current rules.</summary>
    public async Task ApplyCommonRuleAsync(int id)
    {
        try
        {
            var rules = await _fileService.BatchRenameCommonRuleDetailAsync(id).ConfigureAwait(true);
            // An empty detail means no rules usable here; the current rules are left unchanged
            // instead of being cleared.
            if (rules.Count == 0)
            {
                SetToast(L.T("该组合不含本版本支持的规则"));
                return;
            }
            SetRules(rules);
            RulesChanged();
        }
        catch (Exception)
        {
            SetErrorAlert(L.T("应用常用组合失败"));
        }
    }

    /// <summary>Saves the current full ordered rule set as a name-only common-rule combo.</summary>
    public async Task<bool> SaveRulesAsCommonAsync(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        try
        {
            await _fileService.BatchRenameAddCommonRuleAsync(name, Rules).ConfigureAwait(true);
            await LoadCommonRulesAsync().ConfigureAwait(true);
            SetToast(L.T("已保存到常用组合"));
            return true;
        }
        catch (Exception ex)
        {
            SetErrorAlert(LocalizedMessage(ex, L.T("保存常用组合失败")));
            return false;
        }
    }

    public async Task RenameCommonRuleAsync(int id, string newName)
    {
        ArgumentNullException.ThrowIfNull(newName);
        try
        {
            await _fileService.BatchRenameEditCommonRuleNameAsync(id, newName).ConfigureAwait(true);
            await LoadCommonRulesAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            SetErrorAlert(L.T("修改组合名称失败"));
        }
    }

    public async Task DeleteCommonRuleAsync(int id)
    {
        try
        {
            await _fileService.BatchRenameDeleteCommonRuleAsync(id).ConfigureAwait(true);
            await LoadCommonRulesAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            SetErrorAlert(L.T("删除组合失败"));
        }
    }

    /// <summary>Saves the current rename batch. Returns the number of renamed rows, or null when blocked.</summary>
    public async Task<int?> SubmitAsync()
    {
        // Only rows whose name differs and is not empty are sent; each file id appears once.
        var changes = Rows.Where(r => r.Changed).ToList();
        if (changes.Count == 0) { SetToast(SubmitBlockedReason()); return null; }
        SetIsSubmitting(true);
        try
        {
            var updates = new Dictionary<string, string>();
            foreach (var row in changes) updates[row.Item.Id] = row.NewName;
            await _fileService.BatchRenameSaveAsync(updates).ConfigureAwait(true);
            return changes.Count;
        }
        catch (Exception ex)
        {
            SetErrorAlert(LocalizedMessage(ex, L.T("批量重命名失败")));
            return null;
        }
        finally
        {
            SetIsSubmitting(false);
        }
    }

    private string SubmitBlockedReason()
    {
        // Invalid rules are reported first, then a pending or running preview, because both can
        // explain why no row has changed yet.
        var hasInvalidRule = Rules.Any(r => !r.IsEffective);
        if (hasInvalidRule) return L.T("请先填写重命名规则的必填项");
        return _previewPending || IsPreviewing ? L.T("正在生成预览，请稍候") : L.T("没有需要重命名的文件");
    }

    /// <summary>
    /// Server errors carrying a localized message show it; any other exception shows the caller's
    /// fallback text.
    /// </summary>
    private static string LocalizedMessage(Exception ex, string fallback) =>
        (ex as ApiException)?.LocalizedMessage ?? fallback;

    /// <summary>
    /// Trims only Unicode whitespace *separators* (category Zs) and TAB, leaving
    /// zero-width and other invisible characters untouched.
    /// C#'s <see cref="string.Trim()"/> trims more than Zs+TAB (it removes other
    /// whitespace Unicode categories), so this stays hand-rolled rather than using
    /// the BCL default trim.
    /// </summary>
    private static string TrimUnicodeWhitespaces(string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && IsWhitespaceOrTab(value[start])) start++;
        while (end > start && IsWhitespaceOrTab(value[end - 1])) end--;
        return value[start..end];
    }

    /// <summary>
    /// Zs covers the ordinary and no-break spaces; newlines and other control characters are not
    /// trimmed.
    /// </summary>
    private static bool IsWhitespaceOrTab(char c) =>
        c == '\t' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator;

    /* ---------- mutable-property dispatch helpers ---------- */

    private void SetRows(IReadOnlyList<Row> value) => _dispatch(() => Rows = value);
    private void SetRules(IReadOnlyList<RenameRule> value) => _dispatch(() => Rules = value);
    private void SetCommonRules(IReadOnlyList<BatchRenameCommonRule> value) => _dispatch(() => CommonRules = value);
    private void SetIsSubmitting(bool value) => _dispatch(() => IsSubmitting = value);
    private void SetIsPreviewing(bool value) => _dispatch(() => IsPreviewing = value);
    private void SetToast(string? value) => _dispatch(() => Toast = value);
    private void SetErrorAlert(string? value) => _dispatch(() => ErrorAlert = value);
    private void SetShowsCsvDialog(bool value) => _dispatch(() => ShowsCsvDialog = value);
    private void SetCsvDialogRuleIndex(int? value) => _dispatch(() => CsvDialogRuleIndex = value);
    private void SetIsCsvUploading(bool value) => _dispatch(() => IsCsvUploading = value);
    private void SetCsvImportedNames(IReadOnlyDictionary<int, string> value) => _dispatch(() => CsvImportedNames = value);
    private void SetShowsHistory(bool value) => _dispatch(() => ShowsHistory = value);
    private void SetHistoryItems(IReadOnlyList<RenameHistoryEntry> value) => _dispatch(() => HistoryItems = value);
    private void SetHistoryTotal(int value) => _dispatch(() => HistoryTotal = value);
    private void SetIsLoadingHistory(bool value) => _dispatch(() => IsLoadingHistory = value);
    private void SetSelectedHistoryIds(IReadOnlySet<Guid> value) => _dispatch(() => SelectedHistoryIds = value);
    private void SetIsRestoringHistory(bool value) => _dispatch(() => IsRestoringHistory = value);

    public void Dispose()
    {
        // Cancelling first stops a pending debounce; it does not release the session, which Finish
        // does.
        _previewCts?.Cancel();
        _previewCts?.Dispose();
    }

    /// <summary>
    /// One file row being renamed. <see cref="NewName"/> stays the file's own original
    /// name when unchanged so <see cref="Changed"/> is accurate and submit can filter it
    /// out — only actual changes are sent. The extra state flags carry the manual-skip lock.
    /// </summary>
    public sealed record Row(
        FileItem Item,
        string NewName,
        bool Ignored = false,
        bool ManuallyEdited = false)
    {
        /// <summary>Whether this row's name actually changed.</summary>
        public bool Changed => NewName != Item.Name && !string.IsNullOrEmpty(NewName);
        public string Id => Item.Id;
    }

    /// <summary>Observable property backing store.</summary>
    [ObservableProperty]
    private IReadOnlyList<Row> _rows = [];

    /// <summary>Observable property backing store.</summary>
    [ObservableProperty]
    private IReadOnlyList<RenameRule> _rules = [new RenameRule(RenameRuleType.FindAndReplace)];

    /// <summary>Observable property backing store.</summary>
    [ObservableProperty]
    private IReadOnlyList<BatchRenameCommonRule> _commonRules = [];

    [ObservableProperty]
    private bool _isSubmitting;

    [ObservableProperty]
    private bool _isPreviewing;

    [ObservableProperty]
    private string? _toast;

    [ObservableProperty]
    private string? _errorAlert;

    [ObservableProperty]
    private bool _showsSaveCommonRule;

    [ObservableProperty]
    private bool _managingCommonRules;

    /* ---------- history state ---------- */

    [ObservableProperty]
    private bool _showsHistory;

    [ObservableProperty]
    private IReadOnlyList<RenameHistoryEntry> _historyItems = [];

    [ObservableProperty]
    private int _historyTotal;

    [ObservableProperty]
    private bool _isLoadingHistory;

    [ObservableProperty]
    private IReadOnlySet<Guid> _selectedHistoryIds = new HashSet<Guid>();

    [ObservableProperty]
    private bool _isRestoringHistory;

    /* ---------- CSV state ---------- */

    [ObservableProperty]
    private bool _showsCsvDialog;

    [ObservableProperty]
    private int? _csvDialogRuleIndex;

    [ObservableProperty]
    private bool _isCsvUploading;

    [ObservableProperty]
    private IReadOnlyDictionary<int, string> _csvImportedNames = new Dictionary<int, string>();
}
