using System.Globalization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>视频播放器偏好，存于应用设置（键以 player. 开头；片头片尾按目录记）。</summary>
public sealed class PlayerPreferencesStore(SettingsStore settings) : IPlayerPreferences
{
    private const string Prefix = "player.";

    private double? Double(string key) =>
        settings.GetDouble(Prefix + key, double.NaN) is var v && double.IsFinite(v) ? v : null;

    public double? GetAudioGain() => Double("audioGain");
    public void SetAudioGain(double gain) => settings.SetDouble(Prefix + "audioGain", gain);

    public double? GetVolume() => Double("volume");
    public void SetVolume(double volume) => settings.SetDouble(Prefix + "volume", volume);

    public string GetEqPresetRaw() => settings.GetString(Prefix + "eqPreset", "");
    public void SetEqPresetRaw(string raw) => settings.SetString(Prefix + "eqPreset", raw);

    public IReadOnlyList<double> GetEqCustomGains() =>
        settings.GetString(Prefix + "eqCustom", "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToList();
    public void SetEqCustomGains(IReadOnlyList<double> gains) =>
        settings.SetString(Prefix + "eqCustom", string.Join(",", gains.Select(g => g.ToString(CultureInfo.InvariantCulture))));
    public void ClearEqCustomGains() => settings.SetString(Prefix + "eqCustom", "");

    public ColorEQ? GetColorEq()
    {
        var parts = settings.GetString(Prefix + "colorEq", "").Split(',');
        if (parts.Length != 5 || !parts.All(p => int.TryParse(p, out _))) return null;
        var v = parts.Select(int.Parse).ToArray();
        return new ColorEQ(v[0], v[1], v[2], v[3], v[4]);
    }
    public void SetColorEq(ColorEQ eq) =>
        settings.SetString(Prefix + "colorEq", $"{eq.Brightness},{eq.Contrast},{eq.Saturation},{eq.Hue},{eq.Gamma}");

    public int GetSkipIntro(string folderId) => settings.GetInt(Prefix + "skipIntro." + folderId, 0);
    public void SetSkipIntro(string folderId, int seconds) => settings.SetInt(Prefix + "skipIntro." + folderId, seconds);
    public int GetSkipOutro(string folderId) => settings.GetInt(Prefix + "skipOutro." + folderId, 0);
    public void SetSkipOutro(string folderId, int seconds) => settings.SetInt(Prefix + "skipOutro." + folderId, seconds);

    /// <summary>"auto" 表示自动识别，返回 null。</summary>
    public string? GetSubtitleEncoding() => GetSubtitleEncodingRaw() is var raw && raw != "auto" ? raw : null;
    public string GetSubtitleEncodingRaw() => settings.GetString(Prefix + "subtitleEncoding", "auto");
    public void SetSubtitleEncoding(string value) => settings.SetString(Prefix + "subtitleEncoding", value);

    public SubtitleStyleSettings GetSubtitleStyle()
    {
        var d = SubtitleStyleSettings.Default;
        return new SubtitleStyleSettings(
            settings.GetInt(Prefix + "subtitleFontSize", d.FontSizePt),
            settings.GetInt(Prefix + "subtitlePosition", d.PositionIndex),
            settings.GetDouble(Prefix + "subtitleSync", d.SyncOffset),
            settings.GetInt(Prefix + "subtitleColor", d.ColorHex),
            settings.GetInt(Prefix + "subtitleEffect", d.EffectIndex));
    }
    public void SetSubtitleStyle(SubtitleStyleSettings s)
    {
        settings.SetInt(Prefix + "subtitleFontSize", s.FontSizePt);
        settings.SetInt(Prefix + "subtitlePosition", s.PositionIndex);
        settings.SetDouble(Prefix + "subtitleSync", s.SyncOffset);
        settings.SetInt(Prefix + "subtitleColor", s.ColorHex);
        settings.SetInt(Prefix + "subtitleEffect", s.EffectIndex);
    }

    public string GetPlayModeRaw() => settings.GetString(Prefix + "playMode", "");
    public void SetPlayModeRaw(string raw) => settings.SetString(Prefix + "playMode", raw);

    public bool GetBottomProgress() => settings.GetBool(Prefix + "bottomProgress", true);
    public void SetBottomProgress(bool enabled) => settings.SetBool(Prefix + "bottomProgress", enabled);

    public bool GetSoftwareDecode() => settings.GetBool(Prefix + "softwareDecode", false);
    public void SetSoftwareDecode(bool enabled) => settings.SetBool(Prefix + "softwareDecode", enabled);
}
