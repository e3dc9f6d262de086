using System.Globalization;

namespace Talrovik.Desktop.Localization;

/// <summary>Dates written the way the current language writes them.</summary>
public static class LocalizedDate
{
    private static readonly string[] ZhWeekdays = ["星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六"];

    /// <summary>"2024年3月5日 星期二" / "Tuesday, March 5, 2024".</summary>
    public static string FullWithWeekday(DateTime date) => L10n.Instance.Language == "en"
        ? date.ToString("dddd, MMMM d, yyyy", CultureInfo.GetCultureInfo("en"))
        : $"{date.Year}年{date.Month}月{date.Day}日 {L.T(ZhWeekdays[(int)date.DayOfWeek])}";

    /// <summary>"2024-03-05 14:07".</summary>
    public static string DateTimeToMinute(DateTime time) => time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
