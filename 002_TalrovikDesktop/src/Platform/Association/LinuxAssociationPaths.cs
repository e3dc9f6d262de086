/*
 * Works out the per-user locations used for Linux associations. The applications directory and the
 * previous-handler file go under the XDG data home, and mimeapps.list goes under the XDG config
 * home. Each falls back to a home-relative default when its variable is unset. Per-scheme
 * previous-handler files are derived from the torrent file's directory.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 這些路徑依 https://specifications.freedesktop.org/basedir-spec/ 解析；純路徑資料，由呼叫端決定使用哪些位置。
/// </summary>
public sealed record LinuxAssociationPaths(
	string ApplicationsDirectory,
	string MimeAppsListPath,
	string PreviousHandlerFilePath)
{
	/// <summary>依 XDG 環境變數（未設定時用預設位置）建立路徑。</summary>
	public static LinuxAssociationPaths CreateDefault()
	{
		string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// An unset or empty XDG_DATA_HOME falls back to <home>/.local/share.
		string dataHome = EnvironmentDirectory("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
		string configHome = EnvironmentDirectory("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
		return new LinuxAssociationPaths(
			Path.Combine(dataHome, "applications"),
			Path.Combine(configHome, "mimeapps.list"),
			Path.Combine(dataHome, "talrovik", "torrent-prev-handler"));
	}

	/// <summary>指定 scheme 的先前 handler 記錄檔，與 <see cref="PreviousHandlerFilePath"/> 同目錄，檔名為 <c>{scheme}-prev-handler</c>。</summary>
	public string PreviousHandlerFileFor(string scheme)
	{
		ArgumentException.ThrowIfNullOrEmpty(scheme);
		string? directory = Path.GetDirectoryName(PreviousHandlerFilePath);
		// For scheme magnet next to .../talrovik/torrent-prev-handler, this gives
		// .../talrovik/magnet-prev-handler.
		string fileName = scheme + "-prev-handler";
		// A record path with no directory part, such as "x", returns the bare
		// "magnet-prev-handler".
		if (string.IsNullOrEmpty(directory))
		{
			return fileName;
		}
		return Path.Combine(directory, fileName);
	}

	private static string EnvironmentDirectory(string variable, string fallback)
	{
		string? value = Environment.GetEnvironmentVariable(variable);
		if (!string.IsNullOrEmpty(value))
		{
			return value;
		}
		return fallback;
	}
}
