/*
 * Resolves named brushes from resources for the owner control's current theme variant, trying the
 * shared X115 prefix before an optional local prefix. Names found under neither prefix fall back
 * to gray. Once the control is in the visual tree, such names are also recorded in a process-wide
 * set that Missing snapshots and ResetMissing clears.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 主题色板。先查找 <c>X115.&lt;name&gt;</c>，缺失时再落到构造时给出的本地前缀
/// <c>&lt;localPrefix&gt;.&lt;name&gt;</c>；两边都拿不到说明名字打错了，控件已挂到
/// 视觉树上时记入 <see cref="Missing"/>，并给灰色而不是静默黑色。
/// </summary>
public sealed class ThemeBrush
{
    private static readonly HashSet<string> MissingKeys = new(StringComparer.Ordinal);

    private readonly Control _owner;
    private readonly string[] _prefixes;

    public ThemeBrush(Control owner, string? localPrefix = null)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // Order matters: with localPrefix "Home", the name "Accent" tries "X115.Accent" first,
        // then "Home.Accent".
        _prefixes = localPrefix is null ? ["X115"] : ["X115", localPrefix];
    }

    public static IReadOnlyCollection<string> Missing
    {
        get { lock (MissingKeys) { return MissingKeys.ToArray(); } }
    }

    public static void ResetMissing()
    {
        lock (MissingKeys)
        {
            MissingKeys.Clear();
        }
    }

    public static ThemeVariant Normalize(ThemeVariant variant) =>
        variant is null || variant == ThemeVariant.Default ? ThemeVariant.Light : variant;

    public IBrush this[string name] => Get(name);

    public IBrush B(string name) => Get(name);

    public IBrush Get(string name)
    {
        // Default and null become Light, so the resource lookup always asks for a concrete
        // variant.
        var actualVariant = Normalize(_owner.ActualThemeVariant);

        foreach (var prefix in _prefixes)
        {
            var key = prefix + "." + name;
            if (_owner.TryFindResource(key, actualVariant, out var found) && found is IBrush brush)
            {
                return brush;
            }
        }

        // Failed lookups from detached controls are not recorded, and the set stores the bare name
        // rather than either prefixed key.
        if (_owner.IsAttachedToVisualTree())
        {
            lock (MissingKeys) { MissingKeys.Add(name); }
        }

        return Brushes.Gray;
    }

    /// <summary>
    /// A brush that is found but is not a solid color brush also yields gray here.
    /// </summary>
    public Color GetColor(string name) => Get(name) is ISolidColorBrush solid ? solid.Color : Colors.Gray;
}
