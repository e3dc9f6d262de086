using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// 分享弹窗：为选中的文件创建链接（先确认分享协议；数量上限时给出提示），或管理一条已有链接；
/// 修改有效期与访问码（无 / 随机 / 自定义），复制链接与访问码。经 <see cref="ShareService"/>。
/// </summary>
public sealed partial class ShareDialogViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly ShareService _service;
    private readonly IReadOnlyList<FileItem> _items;
    private readonly IShareDialogPreferences? _prefs;
    private readonly Action<Action> _dispatch;
    private readonly Func<DateTime> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<bool> _isAnnualVip;
    private readonly Action<string> _copyText;

    /// <summary>为文件创建新链接。</summary>
    public ShareDialogViewModel(AppServices services, ShareService service, IReadOnlyList<FileItem> items,
        IShareDialogPreferences? prefs = null, Action<Action>? dispatch = null, Func<DateTime>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<bool>? isAnnualVip = null,
        Func<IReadOnlyDictionary<string, string>>? reloadCookies = null, Action<string>? copyText = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(items);
        _services = services;
        _service = service;
        _items = items;
        _prefs = prefs;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _now = now ?? (() => DateTime.Now);
        _delay = delay ?? Task.Delay;
        _isAnnualVip = isAnnualVip ?? (() => services.IsAnnualVip);
        _copyText = copyText ?? services.CopyText;
        _title = items.Count == 1 ? items[0].Name : L.F("{0}等{1}个文件", items.FirstOrDefault()?.Name ?? "", items.Count);
        _totalSize = items.Sum(i => i.Size);
        _codeType = prefs?.LastCodeType ?? ShareCodeType.Random;
    }

    /// <summary>管理一条已有链接。</summary>
    public ShareDialogViewModel(AppServices services, ShareService service, ShareSnapshot existing,
        IShareDialogPreferences? prefs = null, Action<Action>? dispatch = null, Func<DateTime>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Action<string>? copyToClipboard = null,
        Func<bool>? isAnnualVip = null, Func<IReadOnlyDictionary<string, string>>? reloadCookies = null)
        : this(services, service, [], prefs, dispatch, now, delay, isAnnualVip, reloadCookies, copyToClipboard)
    {
        ArgumentNullException.ThrowIfNull(existing);
        Existing = existing;
        _title = existing.Title;
        _totalSize = existing.FileSize;
        Apply(existing.ShareCode, existing.ShareUrl, existing.ReceiveCode, existing.ExpireTime, DurationDaysOf(existing));
    }

    public ShareSnapshot? Existing { get; }

    /// <summary>最近一次 fire-and-forget 的操作，供测试 await。</summary>
    internal Task? LastTask { get; private set; }

    [ObservableProperty] private string _title;
    [ObservableProperty] private long _totalSize;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private ShareProtocol? _protocol;
    [ObservableProperty] private string? _countLimitMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private string? _shareCode;
    [ObservableProperty] private string _shareUrl = "";
    [ObservableProperty] private string _receiveCode = "";
    [ObservableProperty] private ShareCodeType _codeType;
    [ObservableProperty] private DateTime? _expireTime;
    [ObservableProperty] private int _durationDays = 15;
    [ObservableProperty] private IReadOnlyList<ShareDurationOption> _durationOptions = [];

    public bool IsCreated => ShareCode is not null;

    /// <summary>复制时是否把访问码拼进链接（按链接记忆）。</summary>
    public bool LinkAutofill
    {
        get => ShareCode is { } code && _prefs?.GetLinkAutofill(code) is { } on ? on : true;
        set
        {
            if (ShareCode is { } code) _prefs?.SetLinkAutofill(code, value);
            OnPropertyChanged();
        }
    }

    /// <summary>要复制的文字：链接（可带访问码）与访问码。</summary>
    public string LinkText => ReceiveCode.Length == 0
        ? ShareUrl
        : LinkAutofill ? $"{ShareUrl}?password={ReceiveCode}" : L.F("{0} 访问码：{1}", ShareUrl, ReceiveCode);

    private static int DurationDaysOf(ShareSnapshot s) =>
        s.ExpireTime is not { } expire ? -1 : Math.Max(1, (int)Math.Round((expire - (s.CreateTime ?? expire)).TotalDays));

    private void Apply(string code, string url, string receiveCode, DateTime? expire, int days)
    {
        ShareCode = code;
        ShareUrl = url;
        ReceiveCode = receiveCode;
        ExpireTime = expire;
        DurationDays = days;
        CodeType = receiveCode.Length == 0 ? ShareCodeType.None : CodeType == ShareCodeType.None ? ShareCodeType.Random : CodeType;
        OnPropertyChanged(nameof(IsCreated));
        OnPropertyChanged(nameof(LinkText));
        OnPropertyChanged(nameof(LinkAutofill));
    }

    /// <summary>打开弹窗：新建时先查分享协议，已同意则直接创建。</summary>
    public void Start()
    {
        if (Existing is null && !IsCreated) LastTask = StartAsync();
    }

    internal async Task StartAsync()
    {
        try
        {
            _dispatch(() => IsBusy = true);
            var protocol = await _service.ShareProtocolStatusAsync().ConfigureAwait(true);
            if (protocol is not null)
            {
                _dispatch(() => Protocol = protocol);
                return;
            }
            await CreateAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsBusy = false); }
    }

    /// <summary>同意分享协议后创建链接。</summary>
    public void AgreeProtocol() => LastTask = AgreeProtocolAsync();

    internal async Task AgreeProtocolAsync()
    {
        try
        {
            _dispatch(() => IsBusy = true);
            await _service.AgreeShareProtocolAsync().ConfigureAwait(true);
            _dispatch(() => Protocol = null);
            await CreateAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsBusy = false); }
    }

    private async Task CreateAsync()
    {
        try
        {
            var result = await _service.CreateAsync([.. _items.Select(i => i.Id)]).ConfigureAwait(true);
            var days = result.ExpireTime is { } expire ? Math.Max(1, (int)Math.Round((expire - _now()).TotalDays)) : -1;
            _dispatch(() =>
            {
                DurationOptions = result.DurationOptions;
                Title = result.Title.Length > 0 ? result.Title : Title;
                Apply(result.ShareCode, result.ShareUrl, result.ReceiveCode, result.ExpireTime, days);
            });
            // The last code choice carries over to a new link.
            if (_prefs?.LastCodeType is ShareCodeType.None) await SetCodeTypeAsync(ShareCodeType.None).ConfigureAwait(true);
            else if (_prefs?.LastCodeType is ShareCodeType.Custom && _prefs.LastCustomCode.Length == 4)
                await SetCodeTypeAsync(ShareCodeType.Custom, _prefs.LastCustomCode).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            switch (ShareService.ClassifyCreateError(ex))
            {
                case ShareCreateErrorDisposition.CountLimit when !_isAnnualVip():
                    _services.ShowMembershipGuide(MembershipGuideConfig.ShareCountExceeded);
                    break;
                case ShareCreateErrorDisposition.CountLimit limit:
                    _dispatch(() => CountLimitMessage = limit.Message);
                    break;
                case ShareCreateErrorDisposition.NotLoggedIn:
                    _services.Logout();
                    break;
                case ShareCreateErrorDisposition.Failed failed:
                    _dispatch(() => ErrorMessage = failed.Message);
                    break;
            }
        }
    }

    /// <summary>改有效期（天；-1 为长期）。</summary>
    public async Task SetDurationAsync(int days)
    {
        if (ShareCode is not { } code || days == DurationDays) return;
        try
        {
            await _service.UpdateAsync([code], duration: days).ConfigureAwait(true);
            _dispatch(() =>
            {
                DurationDays = days;
                ExpireTime = days < 0 ? null : _now().AddDays(days);
            });
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// <summary>改访问码：无、系统随机或 4 位自定义（自定义为年费 VIP 权益）。</summary>
    public async Task SetCodeTypeAsync(ShareCodeType type, string? custom = null)
    {
        if (ShareCode is not { } code) return;
        if (type == ShareCodeType.Custom && !_isAnnualVip())
        {
            _services.ShowMembershipGuide(MembershipGuideConfig.CustomShareCode);
            return;
        }
        // 自定义访问码经 4 格输入：只收字母与数字，未填满 4 格不发送
        var slots = new CustomCodeSlots();
        slots.Reset(custom);
        if (type == ShareCodeType.Custom && !slots.IsComplete) { ShowToast(L.T("请输入4位字母或数字")); return; }
        try
        {
            string newCode;
            if (type == ShareCodeType.Random) newCode = await _service.ChangeAccessCodeAsync(code).ConfigureAwait(true);
            else
            {
                newCode = type == ShareCodeType.None ? "" : slots.Value;
                await _service.UpdateAsync([code], receiveCode: newCode).ConfigureAwait(true);
            }
            if (_prefs is not null)
            {
                _prefs.LastCodeType = type;
                if (type == ShareCodeType.Custom) _prefs.LastCustomCode = newCode;
            }
            _dispatch(() =>
            {
                CodeType = type;
                ReceiveCode = newCode;
                OnPropertyChanged(nameof(LinkText));
            });
        }
        catch (Exception ex) { Handle(ex); }
    }

    public void CopyLink()
    {
        if (ShareUrl.Length == 0) return;
        _copyText(LinkText);
        ShowToast(L.T("链接已复制"));
    }

    public void CopyCode()
    {
        if (ReceiveCode.Length == 0) return;
        _copyText(ReceiveCode);
        ShowToast(L.T("访问码已复制"));
    }

    private void ShowToast(string text)
    {
        _dispatch(() => Toast = text);
        _ = ClearToastAsync(text);
    }

    private async Task ClearToastAsync(string text)
    {
        await _delay(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(true);
        _dispatch(() => { if (Toast == text) Toast = null; });
    }

    private void Handle(Exception ex)
    {
        if (ex is ApiException { IsCancelled: true }) return;
        if (ex is ApiException { Kind: ApiErrorKind.NotLoggedIn }) { _services.Logout(); return; }
        _dispatch(() => ErrorMessage = ex is ApiException api ? api.LocalizedMessage : ex.Message);
    }
}
