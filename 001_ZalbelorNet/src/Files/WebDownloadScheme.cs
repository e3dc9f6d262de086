using System.Linq;

namespace Zalbelor.Net.Files;

/// <summary>Parser for talrovik:// scheme.</summary>
public static class WebDownloadScheme {
  public const string Prefix = "talrovik://download";

  public const int MaxItems = 50;

  /// <summary>null if input doesn't start with "talrovik://download" or carries no valid uid and items.</summary>
  public static Request? Parse(string raw) {
    if (raw == null || !raw.StartsWith(Prefix, StringComparison.Ordinal)) {
      return null;
    }

    // The prefix must end at a delimiter or at the end of the input.
    if (raw.Length > Prefix.Length && raw[Prefix.Length] is not ('#' or '/' or '?')) {
      return null; // refuse "talrovik://downloadx"
    }

    Dictionary<string, string> r = ParseRawQuery(raw);
    if (!r.TryGetValue("uid", out string? u)
        || !long.TryParse(u, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long uid)
        || uid <= 0) {
      return null;
    }

    string[] names =
        Tokens(r, "names").Select(Uri.UnescapeDataString).ToArray(); // positional with files+folders

    List<FileEntry> files = new();
    string[] fRaw = Tokens(r, "files");
    for (int i = 0; i < fRaw.Length; i++) {
      if (IsPickCode(fRaw[i])) {
        // This uses the raw index i rather than files.Count, so a rejected file token still uses
        // up its name slot and later names stay aligned.
        files.Add(new FileEntry(fRaw[i], Name(i)));
      }
    }

    string[] folderRawTokens = Tokens(r, "folders");
    List<FolderEntry> folders = new();
    for (int i = 0; i < folderRawTokens.Length; i++) {
      // Only the first colon splits. In "12:ab:cd" the pickcode "ab:cd" fails the check and
      // becomes null.
      string[] parts = folderRawTokens[i].Split(':', 2);
      string cid = parts[0];
      if (cid.Length == 0 || !cid.All(char.IsAsciiDigit)) {
        continue;
      }

      string? pc = parts.Length > 1 && IsPickCode(parts[1]) ? parts[1] : null;
      // Names are positional across the raw tokens, so the folder at index i reads
      // names[fRaw.Length + i]. With 3 file tokens, folder 1 takes names[4], even if some file
      // tokens were rejected.
      folders.Add(new FolderEntry(cid, pc, Name(fRaw.Length + i)));
    }

    // Capping happens after names are assigned, so trimming never shifts them.
    if (files.Count > MaxItems) {
      files.RemoveRange(MaxItems, files.Count - MaxItems);
    }

    if (files.Count + folders.Count > MaxItems) {
      // Files take priority over folders. Files are at most MaxItems here, so the count kept is
      // never negative; for example, 45 files and 10 folders keep the first 5 folders.
      folders.RemoveRange(MaxItems - files.Count, folders.Count - (MaxItems - files.Count));
    }

    return files.Count == 0 && folders.Count == 0
               ? null
               : new Request(uid, files, folders);

    string[] Tokens(Dictionary<string, string> r, string key) =>
        r.TryGetValue(key, out string? s) && s.Length > 0 ? s.Split(',') : Array.Empty<string>();
    static bool IsPickCode(string s) => s.Length > 0 && s.All(char.IsAsciiLetterOrDigit);

    // Take the index-th name if present; empty string → null (UI falls back to pickcode).
    string? Name(int index)
      => index >= 0 && index < names.Length && names[index].Length > 0 ? names[index] : null;
  }

  /// <summary>A name from the link made safe as a local file or folder name; an empty or unusable
  /// name becomes <paramref name="fallback"/> (the pick code or cid).</summary>
  public static string SanitizeDisplayName(string? name, string fallback) {
    var chars = (name ?? "").Select(c => c < 32 || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c);
    var s = new string(chars.ToArray()).Trim().TrimEnd('.', ' ');
    if (s.Length == 0 || s is "." or "..") return fallback;
    int dot = s.IndexOf('.');
    return IsReservedDeviceName(dot < 0 ? s : s[..dot]) ? "_" + s : s;
  }

  private static bool IsReservedDeviceName(string stem) {
    if (stem.Length is < 3 or > 4) return false;
    if (stem.Length == 3) return stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
                                || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
                                || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
                                || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase);
    return (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
            stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
           && stem[3] is >= '1' and <= '9';
  }

  /// <summary>Manual split — don't use Uri.Query because it re-escapes percent-encoding
  /// differently across OSes, which would break name round-tripping.</summary>
  private static Dictionary<string, string> ParseRawQuery(string raw) {
    Dictionary<string, string> r = new(StringComparer.Ordinal);
    int q = raw.IndexOf('?');
    if (q < 0) return r;
    int end = raw.IndexOf('#', q);
    string qs = end >= 0 ? raw[(q + 1)..end] : raw[(q + 1)..];
    foreach (string kv in qs.Split('&')) {
      if (kv.Length == 0) continue;
      int eq = kv.IndexOf('=');
      // If a key repeats, the last value wins.
      if (eq < 0) r[kv] = string.Empty;
      else r[kv[..eq]] = kv[(eq + 1)..];
    }

    return r;
  }

  /// <param name="PickCode">Single-file pickcode, 115's 32-char alphanumeric identifier.</param>
  /// <param name="Name">Display name. null means not provided — UI falls back to pickcode.</param>
  public sealed record FileEntry(string PickCode, string? Name);

  /// <param name="Cid">Folder ID (numeric).</param>
  /// <param name="PickCode">Optional pickcode for the folder's parent directory.</param>
  /// <param name="Name">Display name. Same semantics as FileEntry.Name.</param>
  public sealed record FolderEntry(string Cid, string? PickCode, string? Name);

  /// <param name="Uid">115 account UID. Validated against the authed client before queueing.</param>
  /// <param name="Files">Single-file task list.</param>
  /// <param name="Folders">Folder task list.</param>
  public sealed record Request(long Uid, IReadOnlyList<FileEntry> Files, IReadOnlyList<FolderEntry> Folders) {
    public int ItemCount => Files.Count + Folders.Count;
  }
}
