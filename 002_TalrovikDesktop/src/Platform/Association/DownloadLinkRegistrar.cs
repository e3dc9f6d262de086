namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 登記本程式為下載連結 URL scheme（magnet／ed2k／thunder）的 handler。
/// </summary>
public interface IUrlSchemeAssociationRegistrar
{
	/// <summary>這個 registrar 服務的 url scheme（magnet／ed2k／thunder）。</summary>
	string Scheme { get; }

	/// <summary>由 OS 報告目前的關聯狀態。</summary>
	FileAssociationStatus GetStatus();

	/// <summary>設定成 OS 為這個 scheme 的 default handler。</summary>
	void Register(string executablePath);

	/// <summary>放棄此 scheme 的關聯，還原成先前的 handler。</summary>
	void Relinquish();

	/// <summary>依設定值登記或放棄關聯。</summary>
	void Sync(bool enabled, string executablePath)
	{
		// executablePath is used only when enabled.
		if (!enabled) Relinquish(); else Register(executablePath);
	}
}

/// <summary>
/// 辨識 <c>magnet:?</c>／<c>ed2k://</c>／<c>thunder://</c> 下載連結。
/// </summary>
public static class DownloadLinkScheme
{
	public const string Magnet = "magnet";
	public const string Ed2k = "ed2k";
	public const string Thunder = "thunder";
	public const string ThunderPrefix = "thunder://";

	/// <summary>可辨識的連結前綴。</summary>
	private static readonly string[] Prefixes = ["magnet:?", "ed2k://", "thunder://"];

	/// <summary>所有下載連結 scheme。</summary>
	public static IReadOnlyList<string> All { get; } = ["magnet", "ed2k", "thunder"];

	/// <summary>文字去除前後空白後以已知前綴開頭時成功，並於 <paramref name="link"/> 回傳去除空白後的連結。</summary>
	public static bool TryNormalize(string? text, out string link)
	{
		link = string.Empty;
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}
		string value = text.Trim();
		foreach (string prefix in Prefixes)
		{
			if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{
				link = value;
				return true;
			}
		}
		return false;
	}
}
