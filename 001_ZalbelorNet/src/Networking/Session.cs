namespace Zalbelor.Net.Networking;

/// <summary>115 login session: its cookies and the user id.</summary>
public sealed record Session(IReadOnlyDictionary<string, string> Cookies, long UserId)
{
	private static readonly string[] PrimaryKeys = ["UID", "CID", "SEID", "KID"];

	public string CookieHeader => BuildCookieHeader(false);

	/// <summary>
	/// The Cookie header without the one-time download cookies.
	/// </summary>
	public string CdnCookieHeader => BuildCookieHeader(true);

	/// <summary>
	/// Builds a Cookie header afresh — primary keys in fixed order, the rest
	/// key-sorted, then 115_lang — so construction-time insertion order can't pick the
	/// header shape.
	/// </summary>
	private string BuildCookieHeader(bool excludeOneTimeDownloadCookies)
	{
		var ordered = new List<KeyValuePair<string, string>>();
		foreach (var key in PrimaryKeys)
		{
			if (Cookies.TryGetValue(key, out var value))
			{
				ordered.Add(new KeyValuePair<string, string>(key, value));
			}
		}

		// Ordinal sort keeps the order culture-independent: "B" precedes "a".
		foreach (var key in Cookies.Keys
			.Where(key => Array.IndexOf(PrimaryKeys, key) < 0 &&
				key != "115_lang" &&
				(!excludeOneTimeDownloadCookies || !IsOneTimeDownloadCookieName(key)))
			.OrderBy(key => key, StringComparer.Ordinal))
		{
			ordered.Add(new KeyValuePair<string, string>(key, Cookies[key]));
		}

		// 115_lang always comes last. When it is absent it defaults to "zh".
		var lang = Cookies.TryGetValue("115_lang", out var l) ? l : "zh";
		ordered.Add(new KeyValuePair<string, string>("115_lang", lang));
		return string.Join("; ", ordered.Select(pair => pair.Key + "=" + pair.Value));
	}

	/// <summary>
	/// Exactly 32 hex digits, either case. Such names are dropped only from the CDN header.
	/// </summary>
	public static bool IsOneTimeDownloadCookieName(string name) => name.Length == 32 && name.All(Uri.IsHexDigit);
}
