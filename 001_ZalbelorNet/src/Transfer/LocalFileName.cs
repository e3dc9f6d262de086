namespace Zalbelor.Net.Transfer;

/// <summary>Turns a cloud file name into one the local file system accepts.</summary>
public static class LocalFileName
{
    private static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>Replaces characters no common file system allows with '_', drops trailing dots and
    /// spaces, and never returns an empty name, "." or "..".</summary>
    public static string Sanitize(string name)
    {
        var chars = (name ?? string.Empty).ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (chars[i] < 32 || Array.IndexOf(Invalid, chars[i]) >= 0) chars[i] = '_';
        var s = new string(chars).TrimEnd('.', ' ');
        return s.Length == 0 ? "_" : s;
    }
}
