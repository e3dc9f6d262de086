namespace Talrovik.Desktop.Platform.Association;

/// <summary>將副檔名與本程式關聯的登記者。</summary>
public interface IFileAssociationRegistrar
{
	public string Extension { get; }

	/// <summary>由 OS 報告目前的關聯狀態。</summary>
	public FileAssociationStatus GetStatus();

	/// <summary>設定為 OS 的 default handler。</summary>
	public void Register(string executablePath);

	/// <summary>放棄關聯，還原成先前的 handler。</summary>
	public void Relinquish();

	/// <summary>依設定值登記或放棄關聯。</summary>
	public void Sync(bool enabled, string executablePath)
	{
		// Disabled means Relinquish, which restores the previous handler. executablePath is not
		// used on that branch.
		if (!enabled)
		{
			Relinquish();
		}
		else
		{
			Register(executablePath);
		}
	}
}
