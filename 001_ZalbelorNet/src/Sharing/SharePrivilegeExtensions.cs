/*
 * Converts share privilege flag sets to and from comma-separated integer lists, and folds the Copy
 * flag into Download when neither Preview nor Download is present. ToCsv writes only the four
 * flags in OrderedFlags, in that fixed order, while ParseCsv accepts any integers.
 */
namespace Zalbelor.Net.Sharing;

public static class SharePrivilegeExtensions
{
    private static readonly SharePrivilege[] OrderedFlags =
    [
        SharePrivilege.Preview, SharePrivilege.Upload,
        SharePrivilege.Download, SharePrivilege.Copy,
    ];

    /// <summary>解析逗号分隔的数值权限列表（与 <see cref="ToCsv"/> 对应）。</summary>
    public static SharePrivilege ParseCsv(string csv)
    {
        SharePrivilege result = SharePrivilege.None;
        if (string.IsNullOrEmpty(csv))
        {
            return result;
        }
        foreach (string part in csv.Split(','))
        {
            // Entries that fail to parse are skipped rather than rejected, and any parsed integer
            // is OR-ed in, even one outside the four known flags.
            if (int.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int value))
            {
                result |= (SharePrivilege)value;
            }
        }
        return result;
    }

    /// <summary>序列化为逗号分隔的固定顺序数值列表（预览 → 上传 → 下载 → 复制）。</summary>
    public static string ToCsv(this SharePrivilege privileges) =>
        string.Join(",", OrderedFlags.Where(flag => privileges.HasFlag(flag))
            .Select(flag => ((int)flag).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>将复制隐式扩展为下载后的权限集合（复制无单独端点，必须经基础下载链接）。</summary>
    public static SharePrivilege Effective(this SharePrivilege privileges)
    {
        // Copy is always dropped; for example, Copy alone becomes Download, while Preview|Copy
        // becomes just Preview.
        SharePrivilege result = privileges & ~SharePrivilege.Copy;
        if (!privileges.HasFlag(SharePrivilege.Preview) &&
            !privileges.HasFlag(SharePrivilege.Download) &&
            privileges.HasFlag(SharePrivilege.Copy))
        {
            result |= SharePrivilege.Download;
        }
        return result;
    }
}
