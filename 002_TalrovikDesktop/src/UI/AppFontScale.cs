using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Talrovik.Desktop.Platform.Accessibility;

namespace Talrovik.Desktop.UI;

/// <summary>
/// Central app-wide font scale.
///
/// <para>Text elements and icons follow a single scale level read from the <c>appFontScale</c>
/// setting. A control's locally set ("base") size of <see cref="TextElement.FontSizeProperty"/> /
/// <see cref="ClientIcon.SizeProperty"/> is the source of truth: whenever it is set, the scale
/// layer rescales it. Controls whose size has no base value (inherited, bound or styled) are
/// left untouched.</para>
///
/// <para>The rescale is written at <see cref="BindingPriority.Animation"/> priority, above the
/// local value; disposing the returned token restores the control's base size.</para>
///
/// <para>In tests, the system text-scale provider is replaced via the <c>textScale</c>
/// parameter of <see cref="Install(SettingsStore, ITextScaleProvider?)"/>.</para>
/// </summary>
public static class AppFontScale
{
    /// <summary>System text-size factor (1.0 fallback) from the provider set up by
    /// <see cref="Install(SettingsStore, ITextScaleProvider?)"/>.</summary>
    public static double SystemTextScale => _textScale?.Current ?? 1.0;

    /// <summary>
    /// Default scale level until Install reads the persisted setting; ResetForTests puts it back to
    /// 1.
    /// </summary>
    public static int Level { get; private set; } = 1;

    /// <summary>Raised after the effective level changes or the system text size changes.</summary>
    public static event EventHandler? LevelChanged;

    /// <summary>Scale a plain point size without touching any control.</summary>
    public static double Scaled(double pt) => FontScale.Scaled(pt, Level, SystemTextScale);

    /// <summary>
    /// Installs the app-wide scale layer (idempotent): loads the level, subscribes
    /// to base-size changes and keeps <paramref name="settings"/> for persisting the level.
    /// </summary>
    public static void Install(SettingsStore? settings,
        ITextScaleProvider? textScale = null)
    {
        // A second Install is ignored, so its settings and provider arguments have no effect and
        // no handler is subscribed twice.
        if (_installed)
            return;
        _installed = true;
        _settings = settings;
        if (settings is not null)
        {
            Level = FontScale.Clamp(settings.GetInt("appFontScale", 1));
            settings.SetInt("appFontScale", Level); // normalise a persisted out-of-range value
        }
        _fontSubscription = TextElement.FontSizeProperty
            .Changed.AddClassHandler<Control>(static (target, _) => OnBaseChanged(target, isIcon: false));
        _iconSubscription = ClientIcon.SizeProperty
            .Changed.AddClassHandler<Control>(static (target, _) => OnBaseChanged(target, isIcon: true));
        // A control whose base size was set before it was parented is picked up
        // when it is attached to a visual parent.
        _attachSubscription = Visual.VisualParentProperty
            .Changed.AddClassHandler<Control>(static (target, _) => OnAttached(target));
        // Every registered text control depends on this provider, so a Changed event reapplies
        // them all before LevelChanged is raised.
        _textScale = textScale ?? TextScaleProviderFactory.Create();
        _textScale.Changed += OnSystemTextScaleChanged;
        _textScale.Start();
    }

    private static void OnSystemTextScaleChanged(object? sender, EventArgs e)
    {
        ReapplyAll();
        LevelChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Set the scale level (clamped) and rescale every registered control.</summary>
    public static void SetLevel(int level)
    {
        var clamped = FontScale.Clamp(level);
        if (clamped == Level)
            return;
        Level = clamped;
        _settings?.SetInt("appFontScale", clamped);
        ReapplyAll();
        LevelChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Write a control's base size as a local value and rescale it. Icon sizes must pass
    /// <see cref="ClientIcon.SizeProperty"/> as the property; any other property is treated
    /// as text.
    /// </summary>
    public static void SetBase(this AvaloniaObject target, StyledProperty<double> property, double pt)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);
        var box = Boxes.GetOrCreateValue(target);
        var isIcon = property == ClientIcon.SizeProperty;
        // Setting the property raises FontSize or Size Changed, which would re-enter
        // OnBaseChanged; the flag suppresses that and the explicit call below applies the scale
        // once.
        _applying = true; // our own write is not a new base write
        try
        {
            // Drop the rescale of the old size before writing the new base.
            ClearToken(box, isIcon);
            target.SetValue(property, pt);
        }
        finally
        {
            _applying = false;
        }
        // Runs after the flag is cleared, so the new base is registered and rescaled exactly as if
        // it had been set from outside.
        OnBaseChanged(target, isIcon);
    }

    /// <summary>Write an explicit, UNSCALED size that must not change with the user's
    /// scale level; the control is excluded from scaling.</summary>
    public static void SetFixed(AvaloniaObject target, StyledProperty<double> property, double size)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);
        var box = Boxes.GetOrCreateValue(target);
        // Exclusion is never undone, so later SetBase calls and reapplications leave this control
        // alone.
        box.Excluded = true;
        _applying = true;
        try
        {
            // Any earlier rescale is removed so the fixed size written next is what the control
            // shows.
            ClearToken(box, isIcon: property == ClientIcon.SizeProperty);
            target.SetValue(property, size);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>Permanently opt an element out of scaling.</summary>
    public static void Exclude(AvaloniaObject target)
    {
        ArgumentNullException.ThrowIfNull(target);
        Boxes.GetOrCreateValue(target).Excluded = true;
    }

    // --- internals -------------------------------------------------------

    private sealed class Box
    {
        public bool Excluded;
        public bool FontRegistered;
        public bool IconRegistered;
        public IDisposable? FontToken;
        public IDisposable? IconToken;
    }

    // Per-control state; entries live as long as their control. Touched only on the UI thread.
    private static readonly ConditionalWeakTable<AvaloniaObject, Box> Boxes = new();

    // Registration prunes dead entries only after this many registrations.
    private const int PruneInterval = 2048;
    /// <summary>
    /// Guards Entries and _sinceLastPrune only; Box fields are read and written without it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<Entry> Entries = new();
    private static int _sinceLastPrune;

    // Dead entries are dropped at every re-application and periodically at registration.
    private sealed record Entry(WeakReference<AvaloniaObject> Target, bool IsIcon);

    internal static int RegisteredCount
    {
        get
        {
            lock (Gate)
                return Entries.Count;
        }
    }

    internal static void ResetForTests()
    {
        _fontSubscription?.Dispose();
        _iconSubscription?.Dispose();
        _attachSubscription?.Dispose();
        _fontSubscription = _iconSubscription = _attachSubscription = null;
        if (_textScale is not null)
        {
            _textScale.Changed -= OnSystemTextScaleChanged;
            _textScale.Dispose();
            _textScale = null;
        }
        _installed = false;
        _settings = null;
        Level = 1;
        LevelChanged = null;
        lock (Gate)
        {
            Entries.Clear();
            _sinceLastPrune = 0;
        }
    }

    private static void OnBaseChanged(AvaloniaObject target, bool isIcon)
    {
        // Thread-static, so only a write made by the scale layer on this same thread is skipped.
        if (_applying)
            return; // the scale layer's own write
        var box = Boxes.GetOrCreateValue(target);
        if (box.Excluded)
            return;
        var property = isIcon ? ClientIcon.SizeProperty : TextElement.FontSizeProperty;
        // Only the local base value counts; an inherited or styled size reports no value and is
        // not rescaled.
        var raw = target.GetBaseValue(property);
        if (!raw.HasValue)
        {
            // No base value any more: drop our rescale of the old base.
            ClearTokenGuarded(box, isIcon);
            return;
        }
        Register(target, box, isIcon);
        Apply(target, box, isIcon, raw.Value);
    }

    private static void Register(AvaloniaObject target, Box box, bool isIcon)
    {
        // Each control is added to Entries at most once per kind, however often its base size
        // changes.
        if (isIcon ? box.IconRegistered : box.FontRegistered)
            return;
        if (isIcon)
            box.IconRegistered = true;
        else
            box.FontRegistered = true;
        lock (Gate)
        {
            Entries.Add(new Entry(new WeakReference<AvaloniaObject>(target), isIcon));
            // Example: with 2048 as the interval, the 2048th registration since the last prune, or
            // since the last ReapplyAll, sweeps out collected targets.
            if (++_sinceLastPrune >= PruneInterval)
            {
                _sinceLastPrune = 0;
                Entries.RemoveAll(static e => !e.Target.TryGetTarget(out _));
            }
        }
    }

    private static void Apply(AvaloniaObject target, Box box, bool isIcon, double basePt)
    {
        var property = isIcon ? ClientIcon.SizeProperty : TextElement.FontSizeProperty;
        _applying = true;
        try
        {
            // The previous token is disposed before a new one is set, so at most one rescale per
            // kind sits on the control.
            ClearToken(box, isIcon);
            var factor = isIcon
                ? FontScale.Factor(Level)
                : FontScale.EffectiveFactor(Level, SystemTextScale);
            // At factor 1 no token is written, so the base value shows without an extra layer.
            if (factor == 1.0)
                return; // unscaled: the base value applies as is
            // Icons follow the level only; text also follows the system text size.
            var scaled = isIcon
                ? FontScale.ScaledIcon(basePt, Level)
                : FontScale.Scaled(basePt, Level, SystemTextScale);
            // Animation priority sits above the local base value, so the base value stays readable
            // through GetBaseValue and returns once the token is disposed.
            var token = target.SetValue(property, scaled, BindingPriority.Animation);
            if (isIcon)
                box.IconToken = token;
            else
                box.FontToken = token;
        }
        finally
        {
            _applying = false;
        }
    }

    // Disposing a token removes our rescale and restores the base value; the
    // guarded form ignores the resulting change notification.
    private static void ClearTokenGuarded(Box box, bool isIcon)
    {
        _applying = true;
        try
        {
            ClearToken(box, isIcon);
        }
        finally
        {
            _applying = false;
        }
    }

    private static void ClearToken(Box box, bool isIcon)
    {
        if (isIcon)
        {
            box.IconToken?.Dispose();
            box.IconToken = null;
        }
        else
        {
            box.FontToken?.Dispose();
            box.FontToken = null;
        }
    }

    private static void ReapplyAll()
    {
        List<Entry> snapshot;
        lock (Gate)
        {
            // Iterates a copy, so registrations made during Apply never change the list being
            // walked.
            snapshot = Entries.ToList();
        }
        foreach (var entry in snapshot)
        {
            if (!entry.Target.TryGetTarget(out var target))
                continue;
            // A target still alive keeps its Box, so this finds the existing state rather than
            // making new state.
            var box = Boxes.GetOrCreateValue(target);
            if (box.Excluded)
                continue;
            var property = entry.IsIcon ? ClientIcon.SizeProperty : TextElement.FontSizeProperty;
            var raw = target.GetBaseValue(property);
            if (!raw.HasValue)
            {
                ClearTokenGuarded(box, entry.IsIcon);
                continue;
            }
            Apply(target, box, entry.IsIcon, raw.Value);
        }
        lock (Gate)
        {
            _sinceLastPrune = 0;
            // A full reapply also counts as a prune, so the periodic counter starts over.
            Entries.RemoveAll(static e => !e.Target.TryGetTarget(out _));
        }
    }

    private static void OnAttached(Control target)
    {
        if (Boxes.TryGetValue(target, out var box))
        {
            // Only text is picked up on attach; an icon size is handled solely by its Changed
            // handler.
            if (box.Excluded || box.FontRegistered)
                return;
        }
        if (!target.GetBaseValue(TextElement.FontSizeProperty).HasValue)
            return; // still inheriting: nothing to rescale yet
        OnBaseChanged(target, isIcon: false);
    }

    private static bool _installed;
    private static SettingsStore? _settings;
    private static IDisposable? _fontSubscription;
    private static IDisposable? _iconSubscription;
    private static IDisposable? _attachSubscription;
    private static ITextScaleProvider? _textScale;
    [ThreadStatic]
    private static bool _applying;
}

/// <summary>
/// Moves a view into a window's overlay panel (a <see cref="Panel"/> named <see cref="HostName"/>)
/// at a given z-index, and moves it back out on <see cref="Demote"/>.
/// </summary>
internal static class AppOverlay
{
    /// <summary>Name of the overlay panel within an app window.</summary>
    public const string HostName = "AppOverlayHost";

    public const int SheetZIndex = 100;
    public const int DialogZIndex = 200;
    public const int NestedSheetZIndex = 250;
    public const int FullScreenOverlayZIndex = 300;
    public const int ToastZIndex = 400;

    /// <summary>
    /// Moves <paramref name="host"/> from its parent panel into the overlay panel of
    /// <paramref name="view"/>'s window at <paramref name="zIndex"/>, optionally giving it the
    /// background brush found under <paramref name="maskKey"/> for the current theme.
    /// Returns false when the view is not attached to a window.
    /// </summary>
    public static bool Promote(Control view, Control host, int zIndex, string? maskKey = null)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(host);
        var windowHost = FindHost(view);
        if (_records.TryGetValue(host, out var existing))
        {
            // Already in the overlay: zIndex and maskKey of this call are ignored.
            if (existing.Mounted)
                return true;
            if (windowHost is null)
            {
                // Not attached to a window: put the host back into its original panel.
                RestoreToOriginal(host, existing);
                return false;
            }
            Mount(windowHost, host, zIndex);
            // Re-mounting reuses the handler from the first Promote, so the mask keeps the first
            // maskKey.
            view.ActualThemeVariantChanged += existing.ThemeHandler;
            existing.ThemeHandler(view, EventArgs.Empty);
            existing.Mounted = true;
            return true;
        }
        // Only a host that sits directly in a Panel can be moved, because its slot must be
        // restorable.
        if (windowHost is null || host.GetVisualParent() is not Panel originalParent)
            return false;
        // Index saved so RestoreToOriginal can put the host back in the same order among its
        // siblings.
        var originalIndex = originalParent.Children.IndexOf(host);
        originalParent.Children.Remove(host);
        Mount(windowHost, host, zIndex);
        void RefreshMask(object? _ = null, EventArgs? __ = null) => SetMask(view, host, maskKey);
        RefreshMask();
        // Re-reads the mask whenever the view's theme changes; Demote unsubscribes it.
        view.ActualThemeVariantChanged += RefreshMask;
        _records.Add(
            host,
            new Placement
            {
                OriginalParent = originalParent,
                OriginalIndex = originalIndex,
                ThemeSource = view,
                ThemeHandler = RefreshMask,
                Mounted = true,
            });
        return true;
    }

    public static void Demote(Control host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (!_records.TryGetValue(host, out var placement) || !placement.Mounted)
            return;
        placement.ThemeSource.ActualThemeVariantChanged -= placement.ThemeHandler;
        // The record is kept, so the next Promote re-mounts it without looking up the parent
        // again.
        placement.Mounted = false;
        // Demote only detaches the host; it returns to its original panel only through a later
        // Promote with no window.
        if (host.GetVisualParent() is Panel currentParent)
            currentParent.Children.Remove(host);
    }

    public static Panel? FindHost(Visual anchor)
    {
        if (TopLevel.GetTopLevel(anchor) is not { } topLevel)
            return null;
        // Takes the first panel of that name in tree order if a window holds more than one.
        return topLevel.GetVisualDescendants().OfType<Panel>().FirstOrDefault(p => p.Name == HostName);
    }

    private static void Mount(Panel windowHost, Control host, int zIndex)
    {
        if (host.GetVisualParent() is Panel currentParent)
            currentParent.Children.Remove(host);
        host.ZIndex = zIndex;
        windowHost.Children.Add(host);
    }

    private static void RestoreToOriginal(Control host, Placement placement)
    {
        if (host.GetVisualParent() is not null)
            return;
        // Clamped because the original panel may have fewer children now than when the host left.
        var insertAt = Math.Clamp(placement.OriginalIndex, 0, placement.OriginalParent.Children.Count);
        placement.OriginalParent.Children.Insert(insertAt, host);
    }

    private static void SetMask(Control view, Control host, string? maskKey)
    {
        if (maskKey is null)
            return;
        var mask = view.TryFindResource(maskKey, view.ActualThemeVariant, out var brush)
            ? brush as IBrush ?? Brushes.Transparent
            : Brushes.Transparent;
        switch (host)
        {
            case Panel panel:
                panel.Background = mask;
                break;
            case Border border:
                border.Background = mask;
                break;
        }
    }

    private static readonly ConditionalWeakTable<Control, Placement> _records = new();

    private sealed class Placement
    {
        public required Panel OriginalParent { get; init; }
        public required int OriginalIndex { get; init; }
        public required StyledElement ThemeSource { get; init; }
        public required EventHandler ThemeHandler { get; init; }
        public bool Mounted { get; set; }
    }
}
