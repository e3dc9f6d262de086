namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 在 freedesktop 桌面上登記 <c>talrovik:</c> scheme 的 handler。路徑來自 <see cref="LinuxAssociationPaths"/>，外部指令經由執行器。
/// </summary>
public sealed class LinuxProtocolRegistrar : IProtocolRegistrar
{
	private readonly LinuxAssociationPaths _paths;
	private readonly IExternalCommandRunner _runner;

	public LinuxProtocolRegistrar(LinuxAssociationPaths paths, IExternalCommandRunner runner)
	{
		ArgumentNullException.ThrowIfNull(paths);
		ArgumentNullException.ThrowIfNull(runner);
		_paths = paths;
		_runner = runner;
	}

	public string Scheme => TalrovikUri.Scheme;

	/// <summary>desktop entry 與目前執行檔一致，且為 talrovik scheme 的預設 handler。</summary>
	public bool IsRegisteredFor(string executablePath)
	{
		ArgumentException.ThrowIfNullOrEmpty(executablePath);
		// Both must hold. A moved executable fails the content check, and any default other than
		// exactly talrovik.desktop fails the second.
		return LinuxDesktopEntry.IsUpToDate(_paths.ApplicationsDirectory, executablePath)
			&& string.Equals(
				XdgMime.QueryDefault(_runner, LinuxDesktopEntry.ProtocolMimeType),
				LinuxDesktopEntry.FileName,
				StringComparison.Ordinal);
	}

	/// <summary>寫入 desktop entry 並設為 talrovik scheme 的預設 handler。</summary>
	public void Register(string executablePath)
	{
		ArgumentException.ThrowIfNullOrEmpty(executablePath);
		// The entry is written first, so the default set next names a file that exists.
		LinuxDesktopEntry.EnsureWritten(_paths.ApplicationsDirectory, executablePath);
		XdgMime.SetDefault(_runner, LinuxDesktopEntry.ProtocolMimeType);
		XdgMime.UpdateDesktopDatabase(_runner, _paths.ApplicationsDirectory);
	}

	/// <summary>移除所有由此 desktop entry 登記的預設項目，並刪除 desktop entry。</summary>
	public void Unregister()
	{
		// Keys are removed whatever handler they name, and no recorded previous handler is
		// restored here.
		LinuxDesktopEntry.RemoveDefaultApplication(_paths.MimeAppsListPath, LinuxDesktopEntry.ProtocolMimeType);
		LinuxDesktopEntry.RemoveDefaultApplication(_paths.MimeAppsListPath, LinuxDesktopEntry.TorrentMimeType);
		foreach (string scheme in DownloadLinkScheme.All)
		{
			LinuxDesktopEntry.RemoveDefaultApplication(
				_paths.MimeAppsListPath,
				LinuxDesktopEntry.SchemeMimeType(scheme));
		}
		// The entry is deleted after its keys are cleared, then the database is refreshed.
		LinuxDesktopEntry.Delete(_paths.ApplicationsDirectory);
		XdgMime.UpdateDesktopDatabase(_runner, _paths.ApplicationsDirectory);
	}
}
