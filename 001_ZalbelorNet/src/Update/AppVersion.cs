/*
 * Parses a dot-separated string into signed 64-bit numbers and compares versions component by
 * component, treating missing trailing components as zero so "1.2" equals "1.2.0". Equality,
 * hashing and every operator follow this comparison. A default value has a null array, which each
 * member reads as empty.
 */
using System.Globalization;

namespace Zalbelor.Net.Update;

/// <summary>表示点分数字组成的应用版本，直接保留原始数字分量并按十进制顺序比较。</summary>
public readonly struct AppVersion : IComparable<AppVersion>, IEquatable<AppVersion>
{
    /// <summary>
    /// Null only for default(AppVersion); nothing but the constructor assigns it.
    /// </summary>
    private readonly long[] _components;

    /// <summary>从点分数字字符串创建版本。</summary>
    public AppVersion(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // An empty string still yields one part, so "" becomes the single component 0.
        string[] parts = value.Split('.');
        long[] components = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            components[i] = ParseComponent(parts[i]);
        }

        _components = components;
    }

    /// <summary>构成版本号的数字分量。</summary>
    public IReadOnlyList<long> Components => _components ?? [];


    /// <summary>
    /// A part that is not a plain signed integer, such as "3-beta", " 4" or one outside the long
    /// range, becomes 0 instead of throwing, so "1.x.3" equals "1.0.3".
    /// </summary>
    private static long ParseComponent(string part) =>
        long.TryParse(part, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value)
            ? value
            : 0;

    /// <inheritdoc/>
    public override string ToString() =>
        string.Join('.', (_components ?? []).Select(c => c.ToString(CultureInfo.InvariantCulture)));

    /// <summary>判断当前版本是否比另一个版本更新。</summary>
    public bool IsNewerThan(AppVersion other)
    {
        return this > other;
    }

    /// <inheritdoc/>
    public int CompareTo(AppVersion other)
    {
        long[] a = _components ?? [];
        long[] b = other._components ?? [];
        int max = Math.Max(a.Length, b.Length);
        for (int i = 0; i < max; i++)
        {
            // The shorter array is padded with zeros: for "1.2" against "1.2.1", index 2 compares
            // 0 with 1, so "1.2" is older.
            long left = i < a.Length ? a[i] : 0;
            long right = i < b.Length ? b[i] : 0;
            if (left != right)
            {
                // The first differing component decides numerically, so "1.10" is newer than
                // "1.9".
                return left.CompareTo(right);
            }
        }

        return 0;
    }

    /// <inheritdoc/>
    public bool Equals(AppVersion other) => CompareTo(other) == 0;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is AppVersion other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        long[] values = _components ?? [];
        int length = values.Length;
        // Trailing zeros are skipped so versions that compare equal, like "1.2" and "1.2.0", hash
        // the same.
        while (length > 0 && values[length - 1] == 0)
        {
            length--;
        }

        var hash = new HashCode();
        for (int i = 0; i < length; i++)
        {
            hash.Add(values[i]);
        }

        return hash.ToHashCode();
    }

    /// <summary>判断两个版本是否相同。</summary>
    public static bool operator ==(AppVersion left, AppVersion right) => left.Equals(right);
    /// <summary>判断两个版本是否不同。</summary>
    public static bool operator !=(AppVersion left, AppVersion right) => !left.Equals(right);
    /// <summary>判断左侧版本是否更早。</summary>
    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    /// <summary>判断左侧版本是否更新。</summary>
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    /// <summary>判断左侧版本是否不晚于右侧版本。</summary>
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    /// <summary>判断左侧版本是否不早于右侧版本。</summary>
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;
}
