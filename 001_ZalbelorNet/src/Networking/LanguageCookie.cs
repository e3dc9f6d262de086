namespace Zalbelor.Net.Networking;

/// <summary>
/// The service's "language" session cookie. The server renders language-dependent content (such as the root
/// folder's name) according to this cookie's value.
/// </summary>
public sealed class LanguageCookie
{
    /// <summary>Simplified Chinese.</summary>
    public static readonly LanguageCookie Zh = new("zh", "根目录");

    /// <summary>Traditional Chinese (BIG5).</summary>
    public static readonly LanguageCookie Big5 = new("big5", "根目錄");

    /// <summary>English.</summary>
    public static readonly LanguageCookie En = new("en", "Root");

    /// <summary>
    /// The private constructor limits instances to the three statics, so each language exists
    /// exactly once and a reference comparison tells them apart.
    /// </summary>
    private LanguageCookie(string rawValue, string rootDirectoryName)
    {
        RawValue = rawValue;
        RootDirectoryName = rootDirectoryName;
    }

    /// <summary>The cookie value as it goes in the Cookie header.</summary>
    public string RawValue { get; }

    /// <summary>The name the server gives the root folder in this language.</summary>
    public string RootDirectoryName { get; }
}
