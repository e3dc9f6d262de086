/*
 * Builds the text of the application's desktop entry and keeps that entry and mimeapps.list in
 * step on Linux. Content renders a fixed entry. Its Exec line quotes the executable path, and its
 * MimeType line lists the torrent type, the talrovik scheme and every download-link scheme.
 * EnsureWritten and IsUpToDate compare the file with that text by exact ordinal match, so a
 * changed executable path makes the entry stale. RemoveDefaultApplication rewrites mimeapps.list
 * without one MIME type's default lines, and Delete removes the entry file.
 */
using System.Globalization;
using System.Text;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// Linux 的 desktop entry（<c>talrovik.desktop</c>）內容合成與 mimeapps.list 維護。
/// </summary>
public static class LinuxDesktopEntry
{
	/// <summary>desktop entry 的檔名。</summary>
	public const string FileName = "talrovik.desktop";

	/// <summary>.torrent 檔案的 MIME 類型。</summary>
	public const string TorrentMimeType = "application/x-bittorrent";

	/// <summary>指定 scheme 的 handler MIME 類型。</summary>
	public static string SchemeMimeType(string scheme)
	{
		ArgumentException.ThrowIfNullOrEmpty(scheme);
		// For example, scheme magnet gives x-scheme-handler/magnet.
		return "x-scheme-handler/" + scheme;
	}

	/// <summary>talrovik scheme 的 handler MIME 類型。</summary>
	public const string ProtocolMimeType = "x-scheme-handler/talrovik";

	/// <summary>magnet scheme 的 handler MIME 類型。</summary>
	public const string MagnetMimeType = "x-scheme-handler/magnet";

	/// <summary>ed2k scheme 的 handler MIME 類型。</summary>
	public const string Ed2kMimeType = "x-scheme-handler/ed2k";

	/// <summary>thunder scheme 的 handler MIME 類型。</summary>
	public const string ThunderMimeType = "x-scheme-handler/thunder";

	/// <summary>mimeapps.list 中預設應用程式的段落標頭。</summary>
	public const string DefaultApplicationsSection = "[Default Applications]";

	/// <summary>產生 desktop entry 的完整內容。</summary>
	public static string Content(string executablePath)
	{
		ArgumentException.ThrowIfNullOrEmpty(executablePath);
		StringBuilder builder = new();
		builder.Append("[Desktop Entry]\n");
		builder.Append("Type=Application\n");
		builder.Append("Name=115生活\n");
		builder.Append("Name[zh_TW]=115生活\n");
		builder.Append("Name[en]=soldato Life\n");
		builder.Append("GenericName=soldato Life\n");
		builder.Append("Comment=115生活 云盘客户端\n");
		builder.Append("Comment[zh_TW]=115生活 雲端硬碟用戶端\n");
		builder.Append("Comment[en]=soldato Life cloud drive client\n");
		// The quotes keep a path with spaces as one token, and %U asks the launcher to pass the
		// opened URLs as arguments.
		builder.Append(CultureInfo.InvariantCulture, $"Exec=\"{executablePath}\" %U\n");
		builder.Append("Icon=talrovik\n");
		builder.Append("Terminal=false\n");
		builder.Append("Categories=Network;FileTransfer;\n");
		// With the three download schemes this yields x-scheme-handler/magnet;
		// x-scheme-handler/ed2k; x-scheme-handler/thunder; each entry ends in a semicolon, so the
		// MimeType line does too.
		string mimes = string.Concat(DownloadLinkScheme.All.Select(s => SchemeMimeType(s) + ";"));
		builder.Append(CultureInfo.InvariantCulture, $"MimeType={TorrentMimeType};{ProtocolMimeType};{mimes}\n");
		return builder.ToString();
	}

	/// <summary>內容不同或檔案不存在時寫入 desktop entry；有寫入時回傳 true。</summary>
	public static bool EnsureWritten(string applicationsDirectory, string executablePath)
	{
		ArgumentException.ThrowIfNullOrEmpty(applicationsDirectory);
		ArgumentException.ThrowIfNullOrEmpty(executablePath);
		// Creating the directory first lets the write succeed on a fresh profile; the call does
		// nothing if the directory already exists.
		Directory.CreateDirectory(applicationsDirectory);
		string path = Path.Combine(applicationsDirectory, FileName);
		string content = Content(executablePath);
		// Identical content is not rewritten, and the false return tells the caller nothing
		// changed.
		if (File.Exists(path) && string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
		{
			return false;
		}
		File.WriteAllText(path, content);
		return true;
	}

	/// <summary>desktop entry 是否存在且內容與目前執行檔一致；不寫入。</summary>
	public static bool IsUpToDate(string applicationsDirectory, string executablePath)
	{
		ArgumentException.ThrowIfNullOrEmpty(applicationsDirectory);
		ArgumentException.ThrowIfNullOrEmpty(executablePath);
		string path = Path.Combine(applicationsDirectory, FileName);
		return File.Exists(path) && string.Equals(File.ReadAllText(path), Content(executablePath), StringComparison.Ordinal);
	}

	/// <summary>刪除 desktop entry（若存在）。</summary>
	public static void Delete(string applicationsDirectory)
	{
		ArgumentException.ThrowIfNullOrEmpty(applicationsDirectory);
		string path = Path.Combine(applicationsDirectory, FileName);
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	/// <summary>自 mimeapps.list 的 <see cref="DefaultApplicationsSection"/> 段落移除指定 MIME 類型的項目；有移除時回傳 true。</summary>
	public static bool RemoveDefaultApplication(string mimeAppsListPath, string mimeType)
	{
		ArgumentException.ThrowIfNullOrEmpty(mimeAppsListPath);
		ArgumentException.ThrowIfNullOrEmpty(mimeType);
		if (!File.Exists(mimeAppsListPath))
		{
			return false;
		}

		string[] lines = File.ReadAllLines(mimeAppsListPath);
		List<string> kept = new(lines.Length);
		bool inDefaults = false;
		bool removed = false;
		foreach (string line in lines)
		{
			string trimmed = line.Trim();
			// Any bracketed line starts a section and is always kept; only the [Default
			// Applications] header, matched ignoring case, turns removal on.
			if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
			{
				inDefaults = string.Equals(trimmed, DefaultApplicationsSection, StringComparison.OrdinalIgnoreCase);
				kept.Add(line);
				continue;
			}
			// Matching lines in any other section are kept.
			if (inDefaults && IsEntryFor(trimmed, mimeType))
			{
				removed = true;
				continue;
			}
			kept.Add(line);
		}

		// The file is rewritten only when a line was dropped, so a file with no match is left as
		// it was.
		if (removed)
		{
			File.WriteAllLines(mimeAppsListPath, kept);
		}
		return removed;
	}

	/// <summary>該行 '=' 之前的鍵是否為指定的 MIME 類型。</summary>
	private static bool IsEntryFor(string line, string mimeType)
	{
		// Lines without '=', such as blanks, never match. For "x-scheme-handler/magnet =
		// talrovik.desktop", the key trims to the MIME type and matches ignoring case.
		int separator = line.IndexOf('=', StringComparison.Ordinal);
		if (separator < 0)
		{
			return false;
		}
		return string.Equals(line[..separator].Trim(), mimeType, StringComparison.OrdinalIgnoreCase);
	}
}
