/*
 * Stores the appearance choice under the "appearance" setting as "light", "dark" or "auto", and
 * turns it into a ThemeVariant for an apply callback. SetAppearance writes the choice and then
 * applies it, while ApplyPersisted reads the stored choice and applies it without writing. Without
 * a callback, applying does nothing, so only the stored value changes.
 */
using Avalonia.Styling;

namespace Talrovik.Desktop;

/// <summary>
/// 外观管理：三档（跟随系统/浅色/深色）→ ThemeVariant 映射、持久化与应用。
/// 应用时只改 <see cref="Application.RequestedThemeVariant"/>，颜色由各视图的动态资源消费，
/// 主题切换自动传播。
/// </summary>
public sealed class ThemeManager
{
    private readonly SettingsStore _settings;
    private readonly Action<ThemeVariant> _applyVariant;

    public ThemeManager(SettingsStore settings, Action<ThemeVariant>? applyVariant = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _applyVariant = applyVariant ?? (_ => { });
    }

    /// <summary>当前已持久化的外观偏好。</summary>
    public AppearanceMode Current => AppearanceModeExtensions.From(_settings.GetString("appearance", "auto"));

    /// <summary>外观三档到 Avalonia 主题变体的映射（auto→Default 跟随系统）。</summary>
    /// <param name="mode">外观设置三档中的一档。</param>
    /// <returns>深色 / 浅色分别映射为 <see cref="ThemeVariant.Dark"/>/<see cref="ThemeVariant.Light"/>；跟随系统档返回 <see cref="ThemeVariant.Default"/>。</returns>
    public static ThemeVariant VariantFor(AppearanceMode mode) => mode switch
    {
        AppearanceMode.Light => ThemeVariant.Light,
        AppearanceMode.Dark => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };

    /// <summary>持久化并立即应用外观档。</summary>
    /// <param name="mode">外观设置三档中的一档；非法持久化值由 <see cref="AppearanceModeExtensions.From"/> 回退为跟随系统。</param>
    public void SetAppearance(AppearanceMode mode)
    {
        // Any mode other than Light or Dark is stored as "auto". The variant is applied even when
        // the stored value did not change, because SetString only skips the save and the
        // notification.
        _settings.SetString("appearance", mode switch
        {
            AppearanceMode.Light => "light",
            AppearanceMode.Dark => "dark",
            _ => "auto",
        });
        _applyVariant(VariantFor(mode));
    }

    /// <summary>
    /// 把当前已持久化的外观档立即应用到主题变体（不重新写入设置），
    /// 便于启动期一次性把用户上次选定的档套上。
    /// </summary>
    public void ApplyPersisted() => _applyVariant(VariantFor(Current));
}
