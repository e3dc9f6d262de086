using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Avalonia.Platform;
using Zalbelor.Net.Ebook.Reader;

namespace Talrovik.Desktop.Localization;

/// <summary>
/// The string catalog. Keys are the Simplified-Chinese source texts (plus a few symbolic keys);
/// the tables are Assets/Strings/{code}.json (zh-Hans, en; zh-Hant is converted from zh-Hans). A key
/// missing from the current table falls back to the zh-Hans table, then to the key itself.
/// </summary>
public sealed class L10n : INotifyPropertyChanged
{
    private static readonly IAssetLoader Assets = new StandardAssetLoader(typeof(L10n).Assembly);
    public static L10n Instance { get; } = new();

    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _loaded = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, string> _table = new Dictionary<string, string>();
    private IReadOnlyDictionary<string, string> _source = new Dictionary<string, string>();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _traditional = new(StringComparer.Ordinal);

    private L10n() => Load();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The language code the catalog resolves to: zh-Hans, zh-Hant or en.</summary>
    public string Language { get; private set; } = "zh-Hans";

    /// <summary>Bumped at every refresh; code bindings listen to it.</summary>
    public int Version { get; private set; }

    public string this[string key]
    {
        get
        {
            if (string.IsNullOrEmpty(key)) return key ?? string.Empty;
            if (_table.TryGetValue(key, out var v)) return v;
            var text = _source.TryGetValue(key, out var s) ? s : key;
            // Traditional Chinese is the Simplified text through the library's OpenCC conversion.
            return Language == "zh-Hant" ? _traditional.GetOrAdd(text, t => ChineseVariantConverter.Convert(t, ChineseVariant.Traditional)) : text;
        }
    }

    /// <summary>Reloads the table for <see cref="CultureInfo.CurrentUICulture"/> and notifies every binding.</summary>
    public void Refresh()
    {
        Load();
        Version++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LocRefreshRegistry.RefreshAll();
    }

    public static string LanguageOf(CultureInfo culture)
    {
        var name = culture.Name;
        if (name.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        if (name.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-Hant-", StringComparison.OrdinalIgnoreCase)
            || name is "zh-TW" or "zh-HK" or "zh-MO") return "zh-Hant";
        return "zh-Hans";
    }

    private void Load()
    {
        Language = LanguageOf(CultureInfo.CurrentUICulture);
        _source = Table("zh-Hans");
        _table = Table(Language);
    }

    private IReadOnlyDictionary<string, string> Table(string code)
    {
        lock (_loaded)
        {
            if (_loaded.TryGetValue(code, out var t)) return t;
            try
            {
                using var s = Assets.Open(new Uri($"avares://Talrovik/Assets/Strings/{code}.json"));
                t = JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new Dictionary<string, string>();
            }
            catch (Exception ex) when (ex is IOException or JsonException or ArgumentException)
            {
                t = new Dictionary<string, string>();
            }
            _loaded[code] = t;
            return t;
        }
    }
}
