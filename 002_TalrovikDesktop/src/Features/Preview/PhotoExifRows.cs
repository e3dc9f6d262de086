/*
 * Turns a photo's raw EXIF dictionary into an ordered list of labelled display rows: device, lens,
 * focal length, aperture, shutter, ISO, white balance and flash. For each field, First scans that
 * field's alias list in order and takes the first non-empty value. A field with no value produces
 * no row. Focal length and aperture must also parse through Rational, so an unparseable value is
 * dropped rather than shown raw.
 */
using System.Globalization;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// 把 <see cref="PhotoExifInfo"/> 的原始 EXIF 键值挑出中文展示行。
/// 同时收 "Image.Make" / "Photo.XXX"、"XXX" 三种键名 —— 115 各端实际字段名不统一。
/// 设备由品牌 + 型号以空格拼接，其余按键顺序线性取首个非空值。
/// </summary>
public static class PhotoExifRows
{
    // 设备厂牌 / 型号
    private static readonly string[] MakeKeys = ["Image.Make"];
    private static readonly string[] ModelKeys = ["Image.Model"];
    // 镜头：按多个命名空间键依次兜底
    private static readonly string[] LensKeys = ["Photo.LensModel", "LensModel", "Image.LensModel"];
    /// <summary>
    /// Aliases are tried left to right, so the bare key wins over the "Photo." form when both hold
    /// non-empty values.
    /// </summary>
    private static readonly string[] FocalKeys = ["FocalLength", "Photo.FocalLength"];
    private static readonly string[] FNumberKeys = ["FNumber", "Photo.FNumber"];
    private static readonly string[] ExposureKeys = ["ExposureTime", "Photo.ExposureTime"];
    private static readonly string[] IsoKeys = ["ISOSpeedRatings", "Photo.ISOSpeedRatings"];
    private static readonly string[] WhiteBalanceKeys = ["WhiteBalance", "Photo.WhiteBalance"];
    private static readonly string[] FlashKeys = ["Flash", "Photo.Flash"];

    public static IReadOnlyList<(string Label, string Value)> Build(PhotoExifInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        var exif = info.Exif;
        var rows = new List<(string, string)>();

        // Null parts are filtered before joining. Make "Apple" plus Model "iPhone 13" gives "Apple
        // iPhone 13", a model alone gives just the model, and neither gives "" and therefore no
        // row.
        var device = string.Join(' ', new[] { First(exif, MakeKeys), First(exif, ModelKeys) }.Where(v => v is not null));
        if (device.Length > 0)
        {
            rows.Add(("设备：", device));
        }

        var lens = First(exif, LensKeys);
        if (lens is not null)
        {
            rows.Add(("镜头：", lens));
        }

        var focal = First(exif, FocalKeys);
        if (focal is not null && Rational(focal) is { } focalValue)
        {
            // G4 keeps at most four significant digits. For example "42/10" becomes 4.2 and shows
            // as "4.2 mm", and "26" shows as "26 mm".
            rows.Add(("焦距：", $"{focalValue.ToString("G4", CultureInfo.InvariantCulture)} mm"));
        }

        var fNumber = First(exif, FNumberKeys);
        if (fNumber is not null && Rational(fNumber) is { } f)
        {
            // F1 always shows one decimal place, so "18/10" becomes "f/1.8" and "2" becomes
            // "f/2.0".
            rows.Add(("光圈：", $"f/{f.ToString("F1", CultureInfo.InvariantCulture)}"));
        }

        var exposure = First(exif, ExposureKeys);
        if (exposure is not null)
        {
            // Exposure is not parsed and is shown verbatim, so "1/125" becomes "1/125 s".
            rows.Add(("快门速度：", $"{exposure} s"));
        }

        var iso = First(exif, IsoKeys);
        if (iso is not null)
        {
            rows.Add(("ISO：", iso));
        }

        var whiteBalance = First(exif, WhiteBalanceKeys);
        if (whiteBalance is not null)
        {
            // Only codes 0 and 1 are translated; any other value is shown as stored.
            rows.Add(("白平衡：", whiteBalance switch { "0" => "自动", "1" => "手动", _ => whiteBalance }));
        }

        var flash = First(exif, FlashKeys);
        if (flash is not null)
        {
            // Only bit 0 of the Flash value marks "fired". "25" gives 1 (fired), "16" gives 0 (not
            // fired), and a non-integer value counts as 0.
            var fired = (int.TryParse(flash, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0) & 0x1;
            rows.Add(("闪光灯：", fired == 1 ? "已闪光" : "未闪光"));
        }

        return rows;
    }

    /// <summary>按别名顺序返回首个非空值。</summary>
    private static string? First(IReadOnlyDictionary<string, string> exif, string[] keys)
    {
        foreach (var key in keys)
        {
            // An empty string is treated like a missing key, so the next alias is still tried.
            if (exif.TryGetValue(key, out var value) && value.Length > 0)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// 解析单个 EXIF 数值，出错返回 null(让 UI 留白而不是抛异常)。
    /// 支持纯十进制小数("4.5")和 "分子/分母" 形式("1/125"、"200/100")。
    /// </summary>
    internal static double? Rational(string raw)
    {
        // A plain decimal is tried first. "1/125" fails here and falls through to the fraction
        // split.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var simple))
        {
            return simple;
        }

        var parts = raw.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Inputs that are not exactly two non-empty parts return null. For example "/5" splits
        // into one part, "1/2/3" into three, and "1/0" has a zero denominator.
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
            || den == 0)
        {
            return null;
        }

        // For example "200/100" gives 2.
        return num / den;
    }
}
