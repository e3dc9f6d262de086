using System.Globalization;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Networking;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop;

/// <summary>
/// Switches the UI culture, the network language cookie and the shared catalog together, and
/// persists the choice under "appLanguage".
/// </summary>
public sealed class LocalizationManager
{
    /// <summary>
    /// Codes are matched ordinally, so "en-US" or "ZH-HANS" are not supported.
    /// </summary>
    public static readonly IReadOnlyList<string> Supported = ["zh-Hans", "zh-Hant", "en"];

    private readonly SettingsStore _settings;
    private readonly Action<LanguageCookie> _applyLanguageCookie;
    private readonly IMessenger _messenger;

    public static bool IsSupported(string code) => Supported.Contains(code, StringComparer.Ordinal);

    // zh-Hant → Traditional, en → English, everything else → Simplified.
    public static LanguageCookie CookieFor(string code) => code switch
    {
        "zh-Hant" => LanguageCookie.Big5,
        "en" => LanguageCookie.En,
        _ => LanguageCookie.Zh
    };

    public LocalizationManager(SettingsStore settings,
                               Action<LanguageCookie> applyLanguageCookie,
                               IMessenger messenger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(applyLanguageCookie);
        ArgumentNullException.ThrowIfNull(messenger);
        _settings = settings;
        _applyLanguageCookie = applyLanguageCookie;
        _messenger = messenger;
    }

    // Reads the persisted choice, defaulting to zh-Hans. An unknown or missing
    // value falls back to the default rather than to a stray code.
    public string Current
    {
        get
        {
            var stored = _settings.GetString("appLanguage", "zh-Hans");
            return IsSupported(stored) ? stored : "zh-Hans";
        }
    }

    // Applies a new language at runtime: culture, the language cookie, and
    // catalog refresh. An unsupported code leaves everything untouched and does not
    // persist. Re-selecting the current language does nothing.
    public void SetLanguage(string code)
    {
        if (!IsSupported(code))
        {
            return;
        }

        // Current already falls back to zh-Hans for an invalid stored value. Choosing zh-Hans then
        // does nothing, even if the culture is different.
        if (code == Current)
        {
            return;
        }

        // The setting is saved first, so a throw in a later step still leaves the new choice to be
        // applied at the next startup.
        _settings.SetString("appLanguage", code);
        ApplyCulture(code);
        _applyLanguageCookie(CookieFor(code));
        _messenger.Send(new AppLanguageChangedMessage(code));
    }

    // Applied once at startup: the persisted language drives the initial culture, the
    // language cookie, and the shared catalog's first refresh.
    public void ApplyPersistedAtStartup()
    {
        // No AppLanguageChangedMessage is sent here, because listeners are expected to read the
        // culture when they are created.
        var code = Current;
        ApplyCulture(code);
        _applyLanguageCookie(CookieFor(code));
    }

    private static void ApplyCulture(string code)
    {
        CultureInfo.CurrentUICulture = new CultureInfo(code);
        // The catalog refresh must come after the culture is set, so it resolves strings for the
        // new language.
        L10n.Instance.Refresh();
    }
}
