/*
 * Stores recent-target state as JSON strings in the given SettingsStore under caller-chosen keys,
 * passing the text through without parsing or validating it.
 */
using Talrovik.Desktop;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 最近目标的 UI 状态落盘：存入 SettingsStore 的键值对。
/// </summary>
public sealed class SettingsRecentTargetStorage : IRecentTargetStorage
{
	private readonly SettingsStore _settings;

	public SettingsRecentTargetStorage(SettingsStore settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		_settings = settings;
	}

	public string? Load(string key)
	{
		ArgumentNullException.ThrowIfNull(key);
		// An absent key yields null rather than an exception.
		return _settings.TryGetString(key, out var value) ? value : null;
	}

	public void Save(string key, string json)
	{
		ArgumentNullException.ThrowIfNull(key);
		ArgumentNullException.ThrowIfNull(json);

		_settings.SetString(key, json);
	}
}
