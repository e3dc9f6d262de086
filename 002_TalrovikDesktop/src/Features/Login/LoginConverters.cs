using System.Globalization;
using Avalonia.Data.Converters;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Login;

/// <summary>字符串非空判定(空串不渲染,避免空 Border 占位)。</summary>
public sealed class StringNotEmptyConverter : IValueConverter
{
    /// <summary>
    /// Null, non-string values and the empty string all yield false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string s && s.Length > 0;

    /// <summary>
    /// Binding is one-way, and converting back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>短信按钮倒计时文案(>0 显示「重新获取(Ns)」,否则「获取验证码」)。</summary>
public sealed class SmsCountdownTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-int and negative values count as 0 and show the plain prompt. For example, 5
        // gives the retry text with 5s.
        var seconds = value is int i ? i : 0;
        return seconds <= 0
            ? L.T("获取验证码")
            : L.F("重新获取({0}s)", seconds);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
