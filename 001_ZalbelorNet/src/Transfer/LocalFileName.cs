namespace Zalbelor.Net.Transfer;

/// <summary>Turns a server-side name into a name the local file system accepts.</summary>
public static class LocalFileName
{
    private static readonly char[] Invalid = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    public static string Sanitize(string name)
    {
        var chars = name.Select(c => c < 32 || Invalid.Contains(c) ? '_' : c).ToArray();
        var s = new string(chars).Trim().TrimEnd('.');
        return s.Length == 0 || s == "." || s == ".." ? "_" : s;
    }
}
