/*
 * Adds a handler that reruns a caller-supplied rebuild whenever an element's actual theme variant
 * changes to a concrete variant; each call adds one more handler.
 */
using Avalonia;
using Avalonia.Styling;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 运行期切换主题时就地重建视图：把 <see cref="ThemeBrush"/> 取到的画刷写死在控件上的视图
/// 不会跟着 DynamicResource 走，需要在实际主题变体变化时重新填一遍。
/// 变体未就绪（<see cref="ThemeVariant.Default"/> / null）时跳过，避免把浅色值误固化成初始样子。
/// </summary>
public static class ThemeVariantRebuild
{
    public static void RebuildOnThemeVariantChange(this StyledElement element, Action rebuild)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(rebuild);
        element.ActualThemeVariantChanged += (_, _) =>
        {
            var variant = element.ActualThemeVariant;
            if (variant is null || Equals(variant, ThemeVariant.Default))
            {
                return;
            }
            // Rebuild runs on whatever thread raises the change event; nothing here marshals it.
            rebuild();
        };
    }
}
