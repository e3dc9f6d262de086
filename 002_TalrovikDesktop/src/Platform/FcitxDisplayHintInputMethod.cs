namespace Talrovik.Desktop.Platform;

using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.FreeDesktop.DBusIme.Fcitx;
using Avalonia.FreeDesktop.DBusIme.Fcitx.DBus;
using Avalonia.Input.TextInput;
using Avalonia.Threading;
using Tmds.DBus.Protocol;

/// <summary>
/// Fcitx5 input method that creates its input context with an "x11:" display hint, so fcitx5
/// attaches it to an x11 focus group and commits text to it.
///
/// If fcitx5 already has an x11 focus group, advertising the x11 display is enough. If it has
/// none, the controller is asked to open an x11 connection for $DISPLAY. When that still leaves
/// no x11 focus group, the context asks fcitx5 for the client-side input panel capability and
/// draws the candidate popup itself from the UpdateClientSideUI signal.
///
/// fcitx4 ("org.fcitx.Fcitx") keeps the base behaviour.
/// </summary>
internal sealed class FcitxDisplayHintInputMethod : FcitxX11TextInputMethod
{
    internal const string X11DisplayHint = "x11:";
    internal const string ProgramName = "lanmetro";

    // fcitx InputContextCapability::ClientSideInputPanel: the client draws the candidate popup.
    // The base class's own SetCapability calls clear it, so it is re-applied after them.
    internal const ulong ClientSideInputPanelCapability = 1UL << 39;

    /// <summary>Cap on the `[ime]` diagnostic lines written to stderr.</summary>
    private const int MaxDiagnosticLines = 60;
    /// <summary>
    /// Shared by all instances and changed with Interlocked, so the diagnostic cap and the one-time
    /// dump hold across every context.
    /// </summary>
    private static int _diagnosticLines;
    private static int _nextInstanceId;
    private static int _debugInfoDumped;

    private readonly int _instanceId = Interlocked.Increment(ref _nextInstanceId);
    private readonly FcitxCandidatePanelHost _panelHost = new();
    private bool _clientSidePanel;
    private InputContext1? _contextProxy;

    public FcitxDisplayHintInputMethod(DBusConnection connection) : base(connection)
    {
    }

    private void Diag(string message) => DiagLine($"ic#{_instanceId} {message}");

    private static void DiagLine(string message)
    {
        // The counter keeps rising past the cap, so after 60 lines all later diagnostics in the
        // process are dropped.
        if (Interlocked.Increment(ref _diagnosticLines) <= MaxDiagnosticLines)
        {
            Console.Error.WriteLine("[ime] " + message);
        }
    }

    protected override async Task<bool> Connect(string name)
    {
        if (name == "org.fcitx.Fcitx")
        {
            return await base.Connect(name);
        }

        // Must run before CreateInputContextAsync, because fcitx5 matches a focus group when the
        // context is created. The client-side panel is used only when no x11 group exists even
        // after trying to open one.
        _clientSidePanel = !await EnsureX11FocusGroupAsync();
        var inputProxy = new InputMethod1(Connection, name, "/inputmethod");
        (ObjectPath path, byte[] _) = await inputProxy.CreateInputContextAsync(
            new[]
            {
                ("program", ProgramName),
                ("display", X11DisplayHint)
            });

        var contextProxy = new InputContext1(Connection, name, path);
        // The raw proxy is kept for SetCapabilityAsync with the 64-bit flags; re-applying the
        // capability does nothing while it is null.
        _contextProxy = contextProxy;
        _context = new FcitxICWrapper(contextProxy);

        Diag($"fcitx5 context created at {path} (display={X11DisplayHint})");

        AddDisposable(await _context.WatchCommitStringAsync(OnCommitString));
        AddDisposable(await _context.WatchForwardKeyAsync(OnForward));
        AddDisposable(await _context.WatchUpdateFormattedPreeditAsync(OnPreedit));

        if (_clientSidePanel)
        {
            // Experimental client-side UI: fcitx5 no longer draws the candidate popup and
            // sends its state over D-Bus instead, formatted segments and all.
            var pluginProxy = new Desktop.Platform.DBus.InputContext1(Connection, name, path);
            AddDisposable(await pluginProxy.WatchUpdateClientSideUIAsync(OnClientSideUI));
            // The watch is registered before the capability is set, so the first
            // UpdateClientSideUI signal already has a subscriber.
            await ApplyClientSidePanelCapabilityAsync();
            Diag("no focus group -> client-side candidate panel enabled");
        }
        return true;
    }

    /// <summary>
    /// True when fcitx would give our x11-claiming context an x11 focus group. Tries to create
    /// one when there is none. False means fcitx5 has no x11 input server at all.
    /// If fcitx's controller is unreachable, assume there is one.
    /// </summary>
    private async Task<bool> EnsureX11FocusGroupAsync()
    {
        var groups = await FcitxController.DebugInfoAsync(Connection);
        if (groups is null)
        {
            Diag("fcitx DebugInfo unavailable");
            // An unreachable controller counts as having an x11 group, so the client-side panel is
            // not requested.
            return true;
        }
        DumpDebugInfoOnce(groups);
        if (FcitxController.HasX11FocusGroup(groups))
        {
            return true;
        }

        var display = Environment.GetEnvironmentVariable("DISPLAY");
        if (string.IsNullOrEmpty(display))
        {
            Diag("no x11 focus group and DISPLAY is empty");
            return false;
        }

        var (opened, error) = await FcitxController.OpenX11ConnectionAsync(Connection, display);
        // Groups are re-read instead of trusting opened; only an x11 group listed afterwards
        // counts, and a failed re-read counts as none.
        var after = await FcitxController.DebugInfoAsync(Connection);
        Diag($"no x11 focus group -> OpenX11Connection({display}) opened={opened}" +
            (error is null ? string.Empty : $" error={error}") +
            $" now {FcitxController.SummarizeGroups(after ?? string.Empty)}");
        return after is not null && FcitxController.HasX11FocusGroup(after);
    }

    /// <summary>
    /// Re-apply the client-side panel capability on top of the capability flags the base class
    /// last reported.
    /// </summary>
    private async Task ApplyClientSidePanelCapabilityAsync()
    {
        if (!_clientSidePanel || _contextProxy is null)
        {
            return;
        }
        // A missing flag value counts as 0; the cast through uint keeps the upper 32 bits zero
        // before bit 39 is added.
        var capability = (ulong)(uint)_lastReportedFlags.GetValueOrDefault();
        await _contextProxy.SetCapabilityAsync(capability | ClientSideInputPanelCapability);
    }

    private void OnClientSideUI(
        ((string Text, int Attr)[] PreeditSegments, int PreeditCursor,
         (string Text, int Attr)[] AuxUpSegments, (string Text, int Attr)[] AuxDownSegments,
         (string Label, string Text)[] Candidates, int Highlight, int LayoutHint,
         bool HasPrev, bool HasNext) signal)
    {
        var state = FcitxClientSidePanelState.From(signal);
        // The popup is only touched on the UI thread: inline when already there, otherwise posted.
        if (Dispatcher.UIThread.CheckAccess())
        {
            _panelHost.Update(Client, state);
        }
        else
        {
            Dispatcher.UIThread.Post(() => _panelHost.Update(Client, state));
        }
    }

    /// <summary>First focus-group dump only; later switches just summarize their group list.</summary>
    private static void DumpDebugInfoOnce(string info)
    {
        // Exchange lets exactly one caller across all instances dump the full text, even when
        // contexts connect concurrently.
        if (Interlocked.Exchange(ref _debugInfoDumped, 1) != 0)
        {
            return;
        }
        DiagLine("fcitx " + FcitxController.SummarizeGroups(info));
        foreach (var line in info.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                DiagLine("fcitx| " + trimmed);
            }
        }
    }

    protected override async Task SetCursorRectCore(PixelRect cursorRect)
    {
        Diag($"cursorRect x={cursorRect.X} y={cursorRect.Y} w={cursorRect.Width} h={cursorRect.Height}");
        if (_clientSidePanel)
        {
            RunOnUiThread(() => _panelHost.Reposition(Client));
        }
        await base.SetCursorRectCore(cursorRect);
    }

    protected override async Task SetActiveCore(bool active)
    {
        Diag(active ? "FocusIn" : "FocusOut");
        // Never leave a candidate popup behind when text-input focus is gone.
        if (!active)
        {
            HidePanel();
        }
        await base.SetActiveCore(active);
    }

    protected override async Task SetCapabilitiesCore(bool supportsPreedit, bool supportsSurroundingText)
    {
        await base.SetCapabilitiesCore(supportsPreedit, supportsSurroundingText);
        // Must follow the base call, which clears the client-side panel bit when it sets
        // capabilities.
        await ApplyClientSidePanelCapabilityAsync();
    }

    public override void SetOptions(TextInputOptions options)
    {
        base.SetOptions(options);
        // SetOptions is synchronous, so the re-apply is queued instead of awaited.
        Enqueue(ApplyClientSidePanelCapabilityAsync);
    }

    protected override Task ResetContextCore()
    {
        HidePanel();
        return base.ResetContextCore();
    }

    protected override Task DisconnectAsync()
    {
        HidePanel();
        return base.DisconnectAsync();
    }

    protected override void OnDisconnected()
    {
        HidePanel();
        // Cleared so a reconnect evaluates focus groups afresh and no capability is sent to the
        // dropped context.
        _contextProxy = null;
        _clientSidePanel = false;
        base.OnDisconnected();
    }

    private void HidePanel() => RunOnUiThread(_panelHost.Hide);

    private static void RunOnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }
}
