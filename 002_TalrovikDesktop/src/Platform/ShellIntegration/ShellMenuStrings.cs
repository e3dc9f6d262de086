/*
 * Holds the menu label for each supported language as shared instances. A culture is first
 * normalized to a language code and then matched exactly, so any other code, including null, falls
 * back to Simplified Chinese.
 */
using System.Globalization;
using Talrovik.Desktop.Platform.Startup;

namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// Shell 右键菜单文案。按语言代码选择，未知语言回退简体中文。
/// </summary>
public sealed record ShellMenuStrings(string UploadMenuItem)
{
    public static readonly ShellMenuStrings ZhHans = new("上传至115生活");
    public static readonly ShellMenuStrings ZhHant = new("上傳至115生活");
    public static readonly ShellMenuStrings En = new("Upload to 115 Life");

    public static ShellMenuStrings ForLanguage(string? code)
    {
        // The match is exact and case-sensitive: "EN" or "zh-hant" gets Simplified Chinese.
        return code switch
        {
            "en" => En,
            "zh-Hant" => ZhHant,
            _ => ZhHans,
        };
    }

    public static ShellMenuStrings ForCulture(CultureInfo culture)
    {
        return ForLanguage(ShellLanguage.Normalize(culture));
    }

    /// <summary>
    /// 按当前 UI 文化选择文案。
    /// </summary>
    public static ShellMenuStrings ForCurrentUICulture()
    {
        return ForCulture(CultureInfo.CurrentUICulture);
    }
}
