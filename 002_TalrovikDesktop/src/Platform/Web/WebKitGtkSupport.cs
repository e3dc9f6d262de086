using System.Globalization;
using System.Text;
using Zalbelor.Net.Auth;

namespace Talrovik.Desktop.Platform.Web;

/// <summary>Which navigations the WebKitGTK view keeps from the page: the third-party login callback.</summary>
internal static class WebKitGtkNavigationPolicy
{
    public static bool ShouldIgnoreBeforeUiDispatch(Uri uri) => ThirdPartyOAuth.IsCallback(uri);

    public static bool TryParseCallback(string? uri, out Uri? parsed)
    {
        parsed = Uri.TryCreate(uri, UriKind.Absolute, out var u) && ThirdPartyOAuth.IsCallback(u) ? u : null;
        return parsed is not null;
    }

    /// <summary>Scheme, host and path only: the query may carry an authorisation code.</summary>
    public static string DescribeForTrace(Uri uri) => uri.GetLeftPart(UriPartial.Path);

    public static string DescribeForTrace(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) ? DescribeForTrace(u) : uri is null ? "(null)" : "(relative)";
}

/// <summary>Whether the Avalonia holder the GTK window was reparented into is mapped and viewable.</summary>
internal static class WebKitGtkEmbedMapState
{
    private const int IsViewable = 2;

    public static bool IsHolderViewable(int treeResult, IntPtr root, IntPtr parent, int haveAttributes, int mapState) =>
        treeResult != 0 && parent != IntPtr.Zero && parent != root && haveAttributes != 0 && mapState == IsViewable;
}

/// <summary>Device pixels to GTK logical units at the GDK scale.</summary>
internal static class WebKitGtkEmbedSize
{
    public static int ToGtkLogical(int devicePixels, int scale) =>
        Math.Max(1, (devicePixels + Math.Max(1, scale) - 1) / Math.Max(1, scale));
}

/// <summary>Hands the keyboard focus to the web view once, the first time it is mapped.</summary>
internal static class WebKitGtkInputFocus
{
    public static bool TryInitialize(IntPtr webView, ref int initialized, Action<IntPtr> grabFocus, Action<IntPtr> sendFocusIn)
    {
        if (Interlocked.CompareExchange(ref initialized, 1, 0) != 0) return false;
        try
        {
            grabFocus(webView);
            sendFocusIn(webView);
            return true;
        }
        catch (InvalidOperationException)
        {
            // Not mapped yet: the next resize tries again.
            Volatile.Write(ref initialized, 0);
            return false;
        }
    }
}

/// <summary>The page dialogs (alert, confirm, prompt, leave-page) the view draws itself.</summary>
internal static class WebKitGtkScriptDialog
{
    private const int Alert = 0, Prompt = 2, BeforeUnloadConfirm = 3;

    public static bool IsKnownType(int type) => type is >= Alert and <= BeforeUnloadConfirm;
    public static bool NeedsInput(int type) => type == Prompt;
    public static bool NeedsCancel(int type) => type != Alert;
    public static string BodyText(int type, string? message, string beforeUnload) =>
        type == BeforeUnloadConfirm ? beforeUnload : message ?? "";
}

/// <summary>The user agent WebKit accepts: printable ASCII on one line.</summary>
internal static class WebKitGtkUserAgent
{
    public static string SanitizeForWebKit(string userAgent)
    {
        var sb = new StringBuilder(userAgent.Length);
        foreach (var c in userAgent)
            if (c is >= ' ' and <= '~') sb.Append(c);
        return sb.ToString().Trim();
    }
}

/// <summary>
/// Wheel scrolling the web page did not take (discrete wheel steps reaching the GTK window with no smooth
/// movement in the view): scrolled by script instead.
/// </summary>
internal sealed class WebKitGtkScrollFallback
{
    private const double StepPixels = 48;
    private uint _lastTime;
    private bool _lastMoved;

    public readonly record struct Step(double DeltaX, double DeltaY);

    public void NoteWebViewScroll(bool isSmooth, bool hasDeltas, double deltaX, double deltaY, uint time)
    {
        _lastTime = time;
        _lastMoved = isSmooth && hasDeltas && (deltaX != 0 || deltaY != 0);
    }

    public bool TryTakeStep(int direction, bool hasDeltas, double deltaX, double deltaY, uint time, out Step step)
    {
        step = default;
        if (time == _lastTime && _lastMoved) return false;
        step = direction switch
        {
            0 => new Step(0, -StepPixels),
            1 => new Step(0, StepPixels),
            2 => new Step(-StepPixels, 0),
            3 => new Step(StepPixels, 0),
            _ when hasDeltas => new Step(deltaX * StepPixels, deltaY * StepPixels),
            _ => default,
        };
        return step.DeltaX != 0 || step.DeltaY != 0;
    }

    /// <summary>Scrolls the nearest scrollable element under the point, else the page.</summary>
    public static string BuildScript(double x, double y, double deltaX, double deltaY) => string.Format(CultureInfo.InvariantCulture,
        "(()=>{{let e=document.elementFromPoint({0},{1});while(e&&!(e.scrollHeight>e.clientHeight&&/(auto|scroll)/.test(getComputedStyle(e).overflowY)))e=e.parentElement;(e||document.scrollingElement||document.body).scrollBy({2},{3});}})()",
        x, y, deltaX, deltaY);
}

/// <summary>Trace lines for input and geometry (TALROVIK_WEBKIT_TRACE).</summary>
internal static class WebKitGtkInputTrace
{
    public static string DescribeScroll(WebKitGtkInputTarget target, int direction, bool hasDeltas, double deltaX,
        double deltaY, bool hasCoords, double x, double y, string? device, bool isStop, uint time) =>
        FormattableString.Invariant(
            $"scroll {target} dir={direction} deltas={(hasDeltas ? $"{deltaX},{deltaY}" : "-")} at={(hasCoords ? $"{x},{y}" : "-")} device={device ?? "-"} stop={isStop} t={time}");

    public static string DescribeButton(WebKitGtkInputTarget target, uint button, bool hasCoords, double x, double y, string? device) =>
        FormattableString.Invariant($"button {target} #{button} at={(hasCoords ? $"{x},{y}" : "-")} device={device ?? "-"}");

    public static string DescribeGeometry(int holderWidth, int holderHeight, int holderMapState, int topWidth,
        int topHeight, int viewWidth, int viewHeight, int scale) =>
        $"geometry holder={holderWidth}x{holderHeight} map={holderMapState} gtk={topWidth}x{topHeight} view={viewWidth}x{viewHeight} scale={scale}";
}
