using System.Text.RegularExpressions;

namespace Zalbelor.Net.Upload;

/// <summary>Object-storage helpers for showing its failures.</summary>
public static class OssUploader
{
    /// <summary>An object-storage XML error body as one line: "Code: Message" (the text as is when it has neither).</summary>
    public static string CompactOssErrorBody(string body)
    {
        string? Tag(string name) => Regex.Match(body, $"<{name}>(.*?)</{name}>", RegexOptions.Singleline) is { Success: true } m ? m.Groups[1].Value.Trim() : null;
        var code = Tag("Code");
        var message = Tag("Message");
        return code is null && message is null ? Regex.Replace(body, @"\s+", " ").Trim()
            : code is null ? message! : message is null ? code : $"{code}: {message}";
    }
}
