/*
 * Makes the application the Linux default for one download-link scheme and remembers the handler
 * it displaces so it can hand it back. Register writes the shared desktop entry. It saves the
 * current default to a per-scheme file when that default belongs to another app, then sets the
 * default and refreshes the desktop database. Relinquish acts only while the application is the
 * default. It restores the saved handler through xdg-mime, or drops the mimeapps.list line when
 * none is saved, then deletes the record.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// Linux 的下載連結 scheme 關聯：共用 <c>talrovik.desktop</c>，將 <c>x-scheme-handler/{scheme}</c> 設為預設，並記錄與還原先前的 handler。
/// <c>x-scheme-handler/talrovik</c> 由 <see cref="LinuxProtocolRegistrar"/> 管理。
/// </summary>
public sealed class LinuxDownloadLinkRegistrar : IUrlSchemeAssociationRegistrar
{
	private readonly LinuxAssociationPaths _paths;
	private readonly IExternalCommandRunner _runner;
	private readonly string _mimeType;
	private readonly string _previousHandlerPath;

	public LinuxDownloadLinkRegistrar(
		LinuxAssociationPaths paths,
		IExternalCommandRunner runner,
		string scheme)
	{
		ArgumentNullException.ThrowIfNull(paths);
		ArgumentNullException.ThrowIfNull(runner);
		ArgumentException.ThrowIfNullOrEmpty(scheme);
		_paths = paths;
		_runner = runner;
		Scheme = scheme;
		// For scheme ed2k, the MIME type is x-scheme-handler/ed2k and the record file is
		// ed2k-prev-handler.
		_mimeType = LinuxDesktopEntry.SchemeMimeType(scheme);
		_previousHandlerPath = paths.PreviousHandlerFileFor(scheme);
	}

	public string Scheme { get; }

	public FileAssociationStatus GetStatus()
	{
		string current = XdgMime.QueryDefault(_runner, _mimeType);
		// Only exactly talrovik.desktop counts. Any other answer, empty included, is NotDefault.
		if (!string.Equals(current, LinuxDesktopEntry.FileName, StringComparison.Ordinal))
		{
			return FileAssociationStatus.NotDefault;
		}
		return FileAssociationStatus.Default;
	}

	public void Register(string executablePath)
	{
		ArgumentException.ThrowIfNullOrEmpty(executablePath);
		LinuxDesktopEntry.EnsureWritten(_paths.ApplicationsDirectory, executablePath);
		string? outgoing = XdgMime.QueryDefault(_runner, _mimeType);
		// A handler is recorded only when it is another app. Registering again while already
		// default keeps the earlier record rather than overwriting it with talrovik.desktop.
		if (!string.IsNullOrEmpty(outgoing)
			&& !string.Equals(outgoing, LinuxDesktopEntry.FileName, StringComparison.Ordinal))
		{
			string? directory = Path.GetDirectoryName(_previousHandlerPath);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			File.WriteAllText(_previousHandlerPath, outgoing);
		}
		XdgMime.SetDefault(_runner, _mimeType);
		XdgMime.UpdateDesktopDatabase(_runner, _paths.ApplicationsDirectory);
	}

	public void Relinquish()
	{
		string current = XdgMime.QueryDefault(_runner, _mimeType);
		// If another app is already the default, nothing is changed and any saved record is kept.
		if (!string.Equals(current, LinuxDesktopEntry.FileName, StringComparison.Ordinal))
		{
			return;
		}

		string? outgoing = File.Exists(_previousHandlerPath)
			? File.ReadAllText(_previousHandlerPath).Trim()
			: null;
		if (!string.IsNullOrEmpty(outgoing)
			&& !string.Equals(outgoing, LinuxDesktopEntry.FileName, StringComparison.Ordinal))
		{
			_runner.Run("xdg-mime", ["default", outgoing, _mimeType]);
		}
		else
		{
			// Without a usable record, the default line for this MIME type is removed instead of
			// naming another handler.
			LinuxDesktopEntry.RemoveDefaultApplication(_paths.MimeAppsListPath, _mimeType);
		}

		// The record is deleted on either path, so a later Register saves whatever handler is
		// default at that time.
		if (File.Exists(_previousHandlerPath))
		{
			File.Delete(_previousHandlerPath);
		}
		XdgMime.UpdateDesktopDatabase(_runner, _paths.ApplicationsDirectory);
	}
}
