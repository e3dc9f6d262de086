/*
 * Turns a MOBI or AZW3 byte array into an EbookDocument with chapters, a table of contents, cover
 * bytes and embedded images. Parse reads the PalmDB container and the header in record 0, then
 * picks a path. For file version 8 or above it decompresses the text records, reassembles skeleton
 * files from the SKEL and fragment indexes, and builds a contents tree from the NCX index.
 * Otherwise, or when reassembly yields nothing, it splits one decoded HTML string into chapters by
 * page breaks, div ids or headings. Each chapter carries a byte offset into its text stream, so a
 * locator can be traced back to the source bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Zalbelor.Net.Ebook.Reader;

namespace Zalbelor.Net.Ebook;

/// <summary>
/// Holds no fields besides a constant, and every helper is static.
/// </summary>
public sealed class MobiParser : IEbookParsing
{
    /// <summary>
    /// Key prefix for the decimal, 1-based image keys that EmbeddedImages adds next to the
    /// kindle:embed keys; for example, the third record counted from the first image record is
    /// stored under mobi:recindex:3.
    /// </summary>
    public const string MobiRecIndexKeyPrefix = "mobi:recindex:";

    public EbookDocument Parse(byte[] data, string fileName)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(fileName);

        // The format label comes only from the file extension: Azw3 when FromExtension maps the
        // extension to it, Mobi for anything else. The parsing path below is chosen separately,
        // from the header version.
        var fmt = EbookFormatExtensions.FromExtension(Path.GetExtension(fileName).TrimStart('.')) == EbookFormat.Azw3
            ? EbookFormat.Azw3
            : EbookFormat.Mobi;

        var palm = new PalmDB(data);
        // Record 0 holds the header that locates everything else, so a missing record 0 fails the
        // parse instead of falling back.
        byte[] rec0 = palm.Record(0) ?? throw EbookParseException.Corrupted("无法读取 record0");

        var header = new MobiHeader(rec0);

        string fallbackTitle = Path.GetFileNameWithoutExtension(fileName);
        string title = header.Title ?? fallbackTitle;

        byte[]? cover = ExtractCover(palm, header);

        // Version 8 or above selects the route that needs the SKEL, fragment and NCX indexes.
        // Lower versions use the single-stream split, possibly after trying an embedded KF8 part.
        bool isKF8 = header.FileVersion >= 8;
        List<EbookChapter> chapters;
        var toc = new List<TocNode>();
        if (isKF8)
        {
            chapters = new List<EbookChapter>();
            // Text records start at record 1, directly after the header record.
            byte[]? raw = TryExtractRawBytes(palm, header, 1);
            List<Kf8File>? files = raw == null ? null : ReassembleKf8Files(palm, raw);
            if (files != null)
            {
                chapters = ChaptersFromKf8Files(files, header.TextEncoding);
                Kf8File? last = files.Count > 0 ? files[^1] : null;
                // totalBytes is the end of the last reassembled file, meaning its start plus its
                // grown body, or the raw length when there are no files. It is the denominator for
                // TOC progress.
                int totalBytes = last == null ? raw!.Length : last.Start + last.Body.Length;
                // Only files whose decoded body is non-blank are passed on, the same files
                // ChaptersFromKf8Files keeps. That way a file's index in this list is also its
                // chapter index for BySectionIndex.
                toc = Kf8Toc(palm, files.Where(f => MobiHeader.DecodeText(f.Body, header.TextEncoding) is { } h && h.Trim().Length > 0).ToList(), totalBytes, chapters);
                // Merging must follow Kf8Toc, because it needs the TOC targets and the titles
                // Kf8Toc has written back into chapters.
                MergeAuxiliaryKf8Chapters(chapters, ref toc);
            }
            if (chapters.Count == 0)
            {
                // When reassembly fails or gives only blank files, the whole text is split
                // heuristically. Any TOC already built is dropped, since its chapter indices
                // referred to the reassembled files.
                chapters = BuildChapters(TryExtractText(palm, header, 1), isKF8: true);
                toc = new List<TocNode>();
            }
        }
        else
        {
            // A boundary record inside the record range marks a second header for a KF8 part
            // stored after the older text. That part is tried first, and the older text is the
            // fallback.
            if (header.Kf8BoundaryRecord is { } b && b > 0 && b < palm.NumRecords)
            {
                int bRecord = checked((int)b);
                List<EbookChapter>? kf8 = TryExtractKf8Part(palm, bRecord);
                chapters = kf8 is { Count: > 0 } ? kf8 : BuildChapters(TryExtractText(palm, header, 1), isKF8: false);
            }
            else
            {
                chapters = BuildChapters(TryExtractText(palm, header, 1), isKF8: false);
            }
        }

        if (chapters.Count == 0) throw EbookParseException.Empty();

        // 优先使用 KF8 INDX 目录树；没有（或为空）时用扁平的兜底目录。
        List<TocNode> finalToc;
        if (toc.Count > 0)
        {
            finalToc = toc;
        }
        else
        {
            // The flat fallback has one level-0 node per chapter, in chapter order.
            finalToc = new List<TocNode>(chapters.Count);
            for (int i = 0; i < chapters.Count; i++)
                finalToc.Add(new TocNode { Title = chapters[i].Title, ChapterIndex = i, Level = 0 });
        }

        var metadata = new EbookMetadata
        {
            Title = title,
            Author = header.Author,
            CoverImageData = cover,
            Format = fmt,
        };

        return new EbookDocument
        {
            Metadata = metadata,
            Chapters = chapters,
            Toc = finalToc,
            Resources = EmbeddedImages(palm, header),
        };
    }

    /// <summary>
    /// Converts ExtractText's EbookParseException failures, including empty results, into null so
    /// callers can fall back; other exception types still propagate.
    /// </summary>
    private static string? TryExtractText(PalmDB palm, MobiHeader header, int textStartRecord)
    {
        try
        {
            return ExtractText(palm, header, textStartRecord);
        }
        catch (EbookParseException)
        {
            return null;
        }
    }

    private static string ExtractText(PalmDB palm, MobiHeader header, int textStartRecord)
    {
        // The count comes from whichever header is passed in; for a KF8 part that is the second
        // header, with textStartRecord one past its boundary.
        int textRecordCount = header.TextRecordCount;
        if (textRecordCount <= 0) throw EbookParseException.Empty();

        HuffCdicDecompressor? huffDecoder = null;
        // The HUFF and CDIC tables are looked up in the records just after the last text record. A
        // missing table throws here, before any text is read.
        if (header.Compression == 17480)
            huffDecoder = BuildHuffDecoder(palm, textStartRecord + textRecordCount);

        var all = new List<byte>();
        for (int i = 0; i < textRecordCount; i++)
        {
            int recordIndex = textStartRecord + i;
            byte[]? rec = palm.Record(recordIndex);
            // A missing record is skipped, so a gap shortens the text instead of aborting it.
            if (rec == null) continue;
            // Trailing entries are cut from each record before that record is decompressed; only
            // the decompressed outputs are concatenated.
            byte[] stripped = StripTrailingEntries(rec, header.TrailingFlags);
            // Value 1 and any unknown value pass bytes through unchanged, 2 uses PalmDoc, and
            // 17480 uses the HUFF/CDIC decoder built above.
            byte[] decompressed = header.Compression switch
            {
                1 => stripped,
                2 => PalmDocDecompressor.Decompress(stripped),
                17480 => huffDecoder is null ? stripped : huffDecoder.Decompress(stripped),
                _ => stripped,
            };
            all.AddRange(decompressed);
        }

        if (all.Count == 0) throw EbookParseException.Empty();

        // Decoding happens once on the joined bytes, so a multi-byte character split across two
        // records still decodes whole.
        string text = MobiHeader.DecodeText(all.ToArray(), header.TextEncoding) ?? string.Empty;
        if (text.Length == 0) throw EbookParseException.Empty();
        return text;
    }

    /// <summary>解压某一文本段的全部记录并拼接成原始字节；失败或为空时返回 null。</summary>
    private static byte[]? TryExtractRawBytes(PalmDB palm, MobiHeader header, int textStartRecord)
    {
        // Zero or negative text record counts give null, never an exception.
        int count = header.TextRecordCount;
        if (count <= 0) return null;
        HuffCdicDecompressor? huff;
        // Only building the HUFF decoder is guarded here; exceptions from decompressing an
        // individual record are not caught by this method.
        try
        {
            huff = header.Compression == 17480 ? BuildHuffDecoder(palm, textStartRecord + count) : null;
        }
        catch (EbookParseException)
        {
            return null;
        }
        var all = new List<byte>();
        for (int i = 0; i < count; i++)
        {
            byte[]? rec = palm.Record(textStartRecord + i);
            if (rec == null) continue;
            byte[] stripped = StripTrailingEntries(rec, header.TrailingFlags);
            byte[] dec = header.Compression switch
            {
                1 => stripped,
                2 => PalmDocDecompressor.Decompress(stripped),
                17480 => huff is null ? stripped : huff.Decompress(stripped),
                _ => stripped,
            };
            all.AddRange(dec);
        }
        // The bytes stay undecoded, because the skeleton and fragment positions used by
        // ReassembleKf8Files index into this byte array.
        return all.Count == 0 ? null : all.ToArray();
    }

    /// <summary>
    /// One reassembled skeleton file: its index name, its body bytes after fragment insertion, and
    /// Start, the skeleton's byte position in the raw text. Start later serves as the chapter
    /// locator and as the key for TOC lookups.
    /// </summary>
    private sealed record Kf8File(string Name, byte[] Body, int Start);

    /// <summary>
    /// 按 KF8 的 skel/fragment 索引把原始文本重组成各骨架文件（每条 skel 一个）。
    /// skel 的 tag 1 为 fragment 数，tag 6 为 [位置, 长度]；fragment 的名字是它在骨架中的插入位置，tag 6 第二项为长度。
    /// fragment 的内容紧接在上一段之后；任何定位失败都返回 null。
    /// </summary>
    private static List<Kf8File>? ReassembleKf8Files(PalmDB palm, byte[] raw)
    {
        (IReadOnlyList<MobiIndex.Entry> skels, IReadOnlyList<MobiIndex.Entry> frags)? indices = FindKf8Indices(palm);
        // Both indexes are required; if either is missing, reassembly is abandoned and Parse falls
        // back.
        if (indices is not var (skels, frags)) return null;

        var files = new List<Kf8File>();
        // fi is shared by all skeletons. Fragments are consumed in index order, with each skeleton
        // taking the next count of them.
        int fi = 0;
        foreach (MobiIndex.Entry skel in skels)
        {
            int? count = skel.Value(1, 0);  // 该 skel 包含的 fragment 数
            int? pos = skel.Value(6, 0);    // skel 在原始文本中的位置
            int? len = skel.Value(6, 1);    // skel 自身的长度
            // The long addition keeps the bounds check from overflowing int when pos and len are
            // both large.
            if (count is null || pos is not >= 0 || len is not >= 0 || (long)pos.Value + len.Value > raw.Length) return null;

            var body = new List<byte>(raw.Skip(pos.Value).Take(len.Value));
            int raw2 = pos.Value + len.Value; // 后续 fragment 的原始装订序列接在 skel 之后
            for (int k = 0; k < count.Value; k++)
            {
                if (fi >= frags.Count) return null;
                MobiIndex.Entry f = frags[fi++];
                if (int.TryParse(f.Name, out int at) && f.Value(6, 1) is >= 0 and var flen
                    && (long)raw2 + flen <= raw.Length)
                {
                    byte[] piece = raw.Skip(raw2).Take(flen).ToArray();
                    raw2 += flen;
                    // Fragment names are decimal insert positions in raw coordinates, and
                    // subtracting the skeleton start gives an offset into body. Example: skeleton
                    // pos 100 and len 50 with one fragment named 120 of length 30 takes
                    // raw[150..180] and inserts it at body offset 20, giving an 80-byte body.
                    int relative = at - pos.Value;
                    // A relative offset equal to body.Count appends at the end. Any position
                    // outside the body fails the whole reassembly, not just this file.
                    if (relative < 0 || relative > body.Count) return null;
                    body.InsertRange(relative, piece);
                }
                else
                {
                    return null;
                }
            }
            // Start is the skeleton's own position, not that of any inserted fragment.
            files.Add(new Kf8File(skel.Name, body.ToArray(), pos.Value));
        }
        // An empty skeleton index yields null, just like a failure.
        return files.Count == 0 ? null : files;
    }

    /// <summary>在记录集合中找出 skel 与 fragment 两份 KF8 INDX（前者含 SKEL 并带 tag 1/6，后者 tag 3/4/6）。</summary>
    private static (IReadOnlyList<MobiIndex.Entry> skels, IReadOnlyList<MobiIndex.Entry> frags)? FindKf8Indices(PalmDB palm)
    {
        IReadOnlyList<MobiIndex.Entry>? skels = null;
        IReadOnlyList<MobiIndex.Entry>? frags = null;
        for (int i = 0; i < palm.NumRecords; i++)
        {
            byte[]? rec = palm.Record(i);
            // Only records beginning with the ASCII INDX magic are read as index headers.
            if (rec is not { Length: >= 4 } || !StartsWithAscii(rec, "INDX")) continue;
            IReadOnlyList<MobiIndex.Entry>? entries = MobiIndex.Read(palm, i);
            if (entries is null || entries.Count == 0) continue;
            var first = entries[0];
            // The first entry alone classifies an index. The first match of each kind wins, and
            // later matches are ignored.
            if (first.Name.StartsWith("SKEL", StringComparison.Ordinal) && first.Tags.ContainsKey(1) && first.Tags.ContainsKey(6))
            {
                skels ??= entries;
            }
            else if (first.Tags.ContainsKey(3) && first.Tags.ContainsKey(4) && first.Tags.ContainsKey(6) && int.TryParse(first.Name, out _))
            {
                frags ??= entries;
            }
            if (skels is not null && frags is not null) break;
        }
        return skels is null || frags is null ? null : (skels, frags);
    }

    /// <summary>从 KF8 的 NCX INDX（标签页索引）读出目录树；每个节点按去标与编码解出的文本定位到“骨架段”序号。</summary>
    private static List<TocNode> Kf8Toc(PalmDB palm, List<Kf8File> files, int totalBytes, List<EbookChapter> chapters)
    {
        (IReadOnlyList<MobiIndex.Entry> entries, IReadOnlyDictionary<int, string> labels)? ncx = FindNcxIndex(palm);
        if (ncx is not var (ncxEntries, labels) || ncxEntries.Count == 0) return new List<TocNode>();

        var raws = new List<(string Title, int Pos, int? Parent, double? Progress)>();
        foreach (MobiIndex.Entry e in ncxEntries)
        {
            // Entries without a label are kept as blank placeholders rather than skipped, because
            // tag 21 parent references are positions in this list. Blank nodes are dropped later,
            // together with their subtrees.
            if (e.Value(3, 0) is not int n || !labels.TryGetValue(n, out string? label))
            {
                raws.Add((string.Empty, 0, null, null));
                continue;
            }
            // Tag 1 is used as a byte position in the raw text: it picks the file by start
            // position and gives progress. Example: pos 5000 with totalBytes 20000 gives 0.25, and
            // positions past the end clamp to 1.
            int pos = e.Value(1, 0) ?? 0;
            double? progress = totalBytes > 0 ? Math.Min(1, Math.Max(0, (double)pos / totalBytes)) : null;
            raws.Add((label, BySectionIndex(pos, files, chapters.Count), e.Value(21, 0), progress));
        }

        var children = new Dictionary<int, List<int>>();
        var rootIds = new List<int>();
        for (int i = 0; i < raws.Count; i++)
        {
            // A missing, out-of-range or self-referencing parent makes the entry a root. Children
            // keep their order in the index.
            if (raws[i].Parent is { } p && p >= 0 && p < raws.Count && p != i)
                (children.TryGetValue(p, out List<int>? list) ? list : children[p] = new List<int>()).Add(i);
            else
                rootIds.Add(i);
        }

        var roots = new List<TocNode>();
        foreach (int id in rootIds)
        {
            // NodeAt returns null for blank entries, so a blank root removes its whole subtree.
            if (NodeAt(id, 0) is { } node) roots.Add(node);
        }
        if (roots.Count == 0) return new List<TocNode>();

        // 每个章节序号取第一个指向它的目录标题，写回章节标题。
        var labelsByIndex = new Dictionary<int, string>();
        foreach (var r in raws)
        {
            if (r.Title.Length > 0 && !labelsByIndex.ContainsKey(r.Pos)) labelsByIndex[r.Pos] = r.Title;
        }
        for (int i = 0; i < chapters.Count; i++)
        {
            // This replaces titles from DeriveTitle, including those blanked as placeholders. That
            // changes which chapters MergeAuxiliaryKf8Chapters later treats as same-titled.
            if (labelsByIndex.TryGetValue(i, out string? title) && title.Length > 0)
                chapters[i] = chapters[i] with { Title = title };
        }
        return roots;

        // Builds nodes recursively, with level counting depth from the root. An entry whose parent
        // chain forms a cycle is never a root and is never reached from one, so it does not appear
        // in the tree.
        TocNode? NodeAt(int i, int level)
        {
            (string Title, int Pos, int? Parent, double? Progress) r = raws[i];
            if (r.Title.Length == 0) return null;
            var kidNodes = new List<TocNode>();
            if (children.TryGetValue(i, out List<int>? kids))
                foreach (int k in kids)
                    if (NodeAt(k, level + 1) is { } kn) kidNodes.Add(kn);
            return new TocNode { Title = r.Title, ChapterIndex = r.Pos, Level = level, Children = kidNodes, Progress = r.Progress };
        }
    }

    /// <summary>把不被目录引用、且与前一章同名的章节合并进前一章，并重映射目录里的章节序号。</summary>
    private static void MergeAuxiliaryKf8Chapters(List<EbookChapter> chapters, ref List<TocNode> toc)
    {
        // With zero or one chapter there is nothing to merge into.
        if (chapters.Count <= 1) return;

        var oldToNew = new Dictionary<int, int>();
        var targets = new HashSet<int>();
        // Gathers every chapter index the tree points at, at any depth; those chapters are never
        // merged away.
        void Collect(IReadOnlyList<TocNode> nodes)
        {
            foreach (TocNode node in nodes)
            {
                if (node.ChapterIndex >= 0) targets.Add(node.ChapterIndex);
                Collect(node.Children);
            }
        }
        // Edits ChapterIndex on the existing nodes in place rather than building a new tree.
        void Remap(IReadOnlyList<TocNode> nodes)
        {
            foreach (TocNode node in nodes)
            {
                if (node.ChapterIndex >= 0 && oldToNew.TryGetValue(node.ChapterIndex, out int next))
                    node.ChapterIndex = next;
                Remap(node.Children);
            }
        }

        Collect(toc);
        var merged = new List<EbookChapter>();
        for (int i = 0; i < chapters.Count; i++)
        {
            EbookChapter chapter = chapters[i];
            bool sameTitle = merged.Count > 0 && merged[^1].Title == chapter.Title;
            // A chapter is merged only when it is not first, no TOC node targets it, and its
            // non-empty title equals that of the last kept chapter, so a run of equal titles
            // collapses into one. Example: titles A, A, B with TOC targets 0 and 2 give A (two
            // bodies joined by a newline) and B, mapping 0→0, 1→0, 2→1.
            if (i > 0 && !targets.Contains(i) && sameTitle && chapter.Title.Length > 0)
            {
                merged[^1] = merged[^1] with { Body = merged[^1].Body + "\n" + chapter.Body };
                oldToNew[i] = merged.Count - 1;
            }
            else
            {
                merged.Add(chapter);
                oldToNew[i] = merged.Count - 1;
            }
        }

        // If nothing was merged, both the chapters and the TOC are left untouched.
        if (merged.Count >= chapters.Count) return;
        // Targeted chapters are never merged, so each node's index moves down only by the number
        // of merged chapters before it.
        Remap(toc);
        chapters.Clear();
        chapters.AddRange(merged);
    }

    /// <summary>
    /// Compares the trimmed, lower-cased title with a fixed set of structural names.
    /// ChaptersFromKf8Files blanks such titles, so NCX labels can replace them and they never
    /// qualify for merging.
    /// </summary>
    internal static bool IsPlaceholderTitle(string title)
    {
        // 目录、封面等结构页不是正文项目；空标题同理。
        string normalized = title.Trim().ToLowerInvariant();
        return normalized.Length == 0
            || normalized is "index" or "cover" or "toc" or "nav" or "text" or "body" or "untitled"
                or "contents" or "unknown" or "content" or "index.html" or "index.xhtml";
    }

    /// <summary>扫所有 INDX 记录，挑出一份带“标签页名表”的索引——它可以把 INDX 条目定位里的数字名还原成人话标题。</summary>
    private static (IReadOnlyList<MobiIndex.Entry> entries, IReadOnlyDictionary<int, string> labels)? FindNcxIndex(PalmDB palm)
    {
        (IReadOnlyList<MobiIndex.Entry> entries, IReadOnlyDictionary<int, string> labels)? best = null;
        for (int i = 0; i < palm.NumRecords; i++)
        {
            byte[]? rec = palm.Record(i);
            if (rec is not { Length: >= 4 } || !StartsWithAscii(rec, "INDX")) continue;
            (IReadOnlyList<MobiIndex.Entry> entries, IReadOnlyDictionary<int, string> labels)? read = MobiIndex.ReadWithLabels(palm, i);
            if (read is not { entries.Count: > 0 }) continue;
            var probe = read.Value.entries[0];
            // A candidate needs tags 1 and 3 on its first entry, which Kf8Toc reads as position
            // and label key, plus a non-empty label table.
            if (!probe.Tags.ContainsKey(1) || !probe.Tags.ContainsKey(3) || read.Value.labels.Count == 0) continue;
            // The candidate with the most entries wins; on a tie the earlier record is kept.
            if (best is null || read.Value.entries.Count > best.Value.entries.Count) best = read.Value;
        }
        return best;
    }

    private static Dictionary<string, byte[]> EmbeddedImages(PalmDB palm, MobiHeader header)
    {
        var map = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long first = header.FirstImageIndex;
        // A first image index of 0 or less, or one past the last record, means there are no image
        // records.
        if (first <= 0 || first >= palm.NumRecords) return map;

        // number counts every record from the first image record, image or not, so a key reflects
        // the record's 1-based place in that range. At most 512 records are examined.
        for (int number = 1, i = checked((int)first); i < palm.NumRecords && number <= 512; i++, number++)
        {
            byte[]? data = palm.Record(i);
            if (data is null || !LooksLikeImage(data)) continue;
            // Each image is stored under two keys; for example, the third record gives
            // kindle:embed:0003 and mobi:recindex:3.
            map["kindle:embed:" + Base32Index(number)] = data;
            map[MobiRecIndexKeyPrefix + number] = data;
        }
        return map;
    }

    /// <summary>
    /// Writes value in base 32 using digits 0-9 then a-v, padded with zeros to at least four
    /// characters and at most eight. Example: 1 gives 0001, 33 gives 0011, and 512 gives 00g0.
    /// </summary>
    private static string Base32Index(int value)
    {
        var chars = new char[8];
        Array.Fill(chars, '0');
        int p = chars.Length;
        int v = value;
        do
        {
            chars[--p] = "0123456789abcdefghijklmnopqrstuv"[v & 0x1f];
            v >>= 5;
        } while (v > 0 && p > 0);
        // chars.Length - p is the number of digits written; keeping at least four pulls in leading
        // zeros from the fill.
        int n = Math.Max(4, chars.Length - p);
        return new string(chars, chars.Length - n, n);
    }

    private static List<EbookChapter> ChaptersFromKf8Files(List<Kf8File> files, uint encoding)
    {
        var chapters = new List<EbookChapter>();
        for (int i = 0; i < files.Count; i++)
        {
            Kf8File file = files[i];
            string? html = MobiHeader.DecodeText(file.Body, encoding);
            if (html is null || html.Trim().Length == 0) continue;
            // The fallback chapter number uses the file index, so numbers can skip where blank
            // files were dropped.
            string title = DeriveTitle(html, i + 1);
            if (IsPlaceholderTitle(title)) title = string.Empty;
            chapters.Add(new EbookChapter(
                file.Name.Length == 0 ? $"kf8-{i}" : file.Name,
                title, html, true,
                LocatorScope.Stream("kf8"),
                file.Start));
        }
        return chapters;
    }

    private static bool StartsWithAscii(byte[] d, string magic)
    {
        if (d.Length < magic.Length) return false;
        for (int i = 0; i < magic.Length; i++)
            if (d[i] != (byte)magic[i]) return false;
        return true;
    }

    /// <summary>
    /// Scans forward from the first record after the text. Records too short for a 32-bit magic are
    /// skipped, and a missing record stops the scan. The last HUFF record seen is kept, and every
    /// CDIC record is collected in order. Once a HUFF record has been seen, the first record of any
    /// other kind ends the scan; before that, such records are passed over.
    /// </summary>
    private static HuffCdicDecompressor BuildHuffDecoder(PalmDB palm, int huffRecordStart)
    {
        byte[]? huffRecord = null;
        var cdicRecords = new List<byte[]>();
        for (int i = huffRecordStart; i < palm.NumRecords; i++)
        {
            byte[]? rec = palm.Record(i);
            if (rec == null) break;
            uint? magic = PalmDB.U32(rec, 0);
            if (magic == null) continue;
            if (magic == 1213548102u /* "HUFF" */) huffRecord = rec;
            else if (magic == 1128548675u /* "CDIC" */) cdicRecords.Add(rec);
            else if (huffRecord != null) break;
        }
        if (huffRecord == null || cdicRecords.Count == 0)
            throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：未找到 HUFF/CDIC 记录");
        return new HuffCdicDecompressor(huffRecord, cdicRecords);
    }

    /// <summary>
    /// Bits 1 to 15 of the flags each mark one size-suffixed trailing entry, removed from the end
    /// starting with bit 1. Bit 0 marks a multibyte overlap, which is removed last. Zero flags
    /// return the record unchanged.
    /// </summary>
    private static byte[] StripTrailingEntries(byte[] record, ushort trailingFlags)
    {
        if (trailingFlags == 0) return record;

        var bytes = new List<byte>(record);
        ushort flags = (ushort)(trailingFlags >> 1);
        while (flags != 0)
        {
            if ((flags & 1) != 0)
            {
                int entrySize = TrailingEntrySize(bytes);
                // A declared size larger than what remains yields an empty record instead of an
                // exception.
                if (entrySize > bytes.Count)
                    return Array.Empty<byte>();
                bytes.RemoveRange(bytes.Count - entrySize, entrySize);
            }
            flags >>= 1;
        }

        if ((trailingFlags & 1) != 0 && bytes.Count > 0)
        {
            // The low two bits of the final byte plus one give the overlap length, including that
            // byte; for example, a last byte of 0x02 removes three bytes.
            int overlap = (bytes[^1] & 0x3) + 1;
            if (overlap <= bytes.Count)
                bytes.RemoveRange(bytes.Count - overlap, overlap);
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Reads a size backward from the end, at most four bytes, taking seven bits per byte with the
    /// last byte in the lowest bits. It stops after a byte with its high bit set. Example: final
    /// bytes 0x82 0x03 give 3 + (2 &lt;&lt; 7) = 259, and an empty list gives 0.
    /// </summary>
    private static int TrailingEntrySize(List<byte> bytes)
    {
        int result = 0;
        int shift = 0;
        int p = bytes.Count;
        if (p == 0) return 0;
        int i = p - 1;
        for (int k = 0; k < 4; k++)
        {
            if (i < 0) break;
            byte b = bytes[i];
            result |= (b & 0x7f) << shift;
            shift += 7;
            i--;
            if ((b & 0x80) != 0) break;
        }
        return result;
    }

    /// <summary>
    /// Reads the second header at the boundary record and its text from the next record on; any
    /// failure returns null, so Parse keeps the older text. The part is split heuristically, and no
    /// skeleton indexes are used for it.
    /// </summary>
    private static List<EbookChapter>? TryExtractKf8Part(PalmDB palm, int boundary)
    {
        byte[]? rec1 = palm.Record(boundary);
        if (rec1 == null) return null;
        MobiHeader header;
        try { header = new MobiHeader(rec1); }
        catch (EbookParseException) { return null; }
        string? text = TryExtractText(palm, header, boundary + 1);
        if (text == null) return null;
        var chapters = BuildChapters(text, isKF8: true);
        return chapters.Count > 0 ? chapters : null;
    }

    /// <summary>
    /// Splitting strategies are tried in order: page-break markers, then, for KF8 only, divs with
    /// an id, then h1 to h3 headings. A later strategy replaces the result only when it gives more
    /// than one piece.
    /// </summary>
    private static List<EbookChapter> BuildChapters(string? text, bool isKF8)
    {
        if (text == null || text.Trim().Length == 0)
            return new List<EbookChapter>();

        string stripped = StripHeadAndHtmlWrapper(text, out HtmlCoordinateSpace space);

        var pieces = Split(stripped, "<mbp:pagebreak");
        if (pieces.Count <= 1 && isKF8)
        {
            var divPieces = SplitByDivId(stripped);
            if (divPieces.Count > 1) pieces = divPieces;
        }
        if (pieces.Count <= 1)
        {
            var headingPieces = SplitByHeadings(stripped);
            if (headingPieces.Count > 1) pieces = headingPieces;
        }
        // Split returns no pieces when every piece is blank; the whole stripped text then becomes
        // one piece.
        if (pieces.Count == 0)
            pieces = new List<HtmlPiece> { new(stripped, 0) };

        var scope = LocatorScope.Stream(isKF8 ? "kf8" : "mobi6");
        // Offsets are measured in the full decoded text. A piece's start in the stripped text is
        // mapped back through the coordinate space and then converted to a UTF-8 byte offset.
        var offsets = new Utf8PrefixCursor(text);
        var chapters = new List<EbookChapter>();
        for (int i = 0; i < pieces.Count; i++)
        {
            HtmlPiece piece = pieces[i];
            if (piece.Text.Trim().Length == 0) continue;
            string title = DeriveTitle(piece.Text, chapters.Count + 1);
            // Ids use the piece index while fallback titles use the kept count, so ids can skip
            // numbers but fallback titles stay consecutive.
            chapters.Add(new EbookChapter($"mobi-{i}", title, piece.Text, true,
                scope,
                offsets.ByteOffsetAt(space.SourceIndex(piece.Start))));
        }
        return chapters;
    }

    /// <summary>原始 HTML 与剥去包装/头部后的文本之间的坐标映射。</summary>
    private readonly record struct HtmlCoordinateSpace(int PrefixEnd, int Shift, int BaseOffset)
    {
        /// <summary>
        /// Indices before PrefixEnd move by BaseOffset only; later indices also move by Shift.
        /// Example: removing a head spanning 10 to 50 gives PrefixEnd 10 and Shift 40, so stripped
        /// index 12 maps to 52 while index 5 stays 5.
        /// </summary>
        public static HtmlCoordinateSpace Shifted(int baseOffset) => new(int.MaxValue, 0, baseOffset);

        public static HtmlCoordinateSpace Identity { get; } = new(int.MaxValue, 0, 0);

        /// <summary>把剥离文本中的下标转换为原始 HTML 中的下标。</summary>
        public int SourceIndex(int index) => index >= PrefixEnd ? index + BaseOffset + Shift : index + BaseOffset;
    }

    /// <summary>
    /// A slice of the stripped text, with Start giving its index in that text.
    /// </summary>
    private readonly record struct HtmlPiece(string Text, int Start);

    /// <summary>
    /// Cuts at each case-insensitive occurrence of marker, dropping everything from the marker
    /// through the next '&gt;', or just the marker when no '&gt;' follows. Blank pieces are
    /// removed. Example: a&lt;mbp:pagebreak/&gt;b gives a at 0 and b at 17.
    /// </summary>
    private static List<HtmlPiece> Split(string html, string marker)
    {
        var result = new List<HtmlPiece>();
        int searchFrom = 0;
        int segStart = 0;
        while (true)
        {
            int idx = html.IndexOf(marker, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) break;
            int gt = html.IndexOf('>', idx);
            int next = gt >= 0 ? gt + 1 : idx + marker.Length;
            result.Add(new HtmlPiece(html[segStart..idx], segStart));
            segStart = next;
            searchFrom = next;
        }
        result.Add(new HtmlPiece(html[segStart..], segStart));
        return result.Where(s => s.Text.Trim().Length > 0).ToList();
    }

    /// <summary>
    /// Each piece starts at a div with a quoted id and runs to the next such div. Text before the
    /// first one is prepended to the first piece, which then starts at 0. Fewer than two matches
    /// return the whole text as one piece.
    /// </summary>
    private static List<HtmlPiece> SplitByDivId(string html)
    {
        Regex regex;
        try { regex = new Regex(@"<div[^>]*\sid\s*=\s*[""'][^""']+[""'][^>]*>", RegexOptions.IgnoreCase); }
        catch (ArgumentException) { return new List<HtmlPiece> { new(html, 0) }; }

        var matches = regex.Matches(html);
        if (matches.Count <= 1) return new List<HtmlPiece> { new(html, 0) };

        var result = new List<HtmlPiece>();
        for (int i = 0; i < matches.Count; i++)
        {
            int start = matches[i].Index;
            int end = i + 1 < matches.Count ? matches[i + 1].Index : html.Length;
            if (end <= start) continue;
            result.Add(new HtmlPiece(html[start..end], start));
        }
        Match first = matches[0];
        if (first.Index > 0)
        {
            string prefix = html[..first.Index];
            if (prefix.Trim().Length > 0 && result.Count > 0)
                result[0] = new HtmlPiece(prefix + result[0].Text, 0);
        }
        return result.Where(s => s.Text.Trim().Length > 0).ToList();
    }

    /// <summary>
    /// Unlike SplitByDivId, text before the first h1 to h3 tag becomes its own piece, and every
    /// other piece begins at a heading open tag.
    /// </summary>
    private static List<HtmlPiece> SplitByHeadings(string html)
    {
        Regex regex;
        try { regex = new Regex(@"<h[123][^>]*>", RegexOptions.IgnoreCase); }
        catch (ArgumentException) { return new List<HtmlPiece> { new(html, 0) }; }

        var matches = regex.Matches(html);
        if (matches.Count <= 1) return new List<HtmlPiece> { new(html, 0) };

        var result = new List<HtmlPiece>();
        Match first = matches[0];
        if (first.Index > 0)
        {
            string prolog = html[..first.Index];
            if (prolog.Trim().Length > 0) result.Add(new HtmlPiece(prolog, 0));
        }
        for (int i = 0; i < matches.Count; i++)
        {
            int start = matches[i].Index;
            int end = i + 1 < matches.Count ? matches[i + 1].Index : html.Length;
            if (end <= start) continue;
            result.Add(new HtmlPiece(html[start..end], start));
        }
        return result.Where(s => s.Text.Trim().Length > 0).ToList();
    }

    /// <summary>
    /// Heading levels are tried by rank, not by position in the document: any h1 beats an earlier
    /// h2. After the headings comes the title element, then a numbered fallback.
    /// </summary>
    private static string DeriveTitle(string html, int fallbackIndex)
    {
        foreach (string tag in new[] { "h1", "h2", "h3", "h4", "h5", "h6" })
        {
            string? text = FirstTagText(html, tag);
            if (!string.IsNullOrEmpty(text)) return text;
        }
        string? title = FirstTagText(html, "title");
        if (!string.IsNullOrEmpty(title)) return title;
        return $"第 {fallbackIndex} 章";
    }

    /// <summary>
    /// Uses the first opening tag starting with that name and the first matching closing tag after
    /// it. An unclosed tag gives null, and the content is stripped of nested tags and trimmed,
    /// possibly down to empty.
    /// </summary>
    private static string? FirstTagText(string html, string tag)
    {
        int open = html.IndexOf("<" + tag, StringComparison.OrdinalIgnoreCase);
        if (open < 0) return null;
        int gt = html.IndexOf('>', open);
        if (gt < 0) return null;
        int contentStart = gt + 1;
        int close = html.IndexOf("</" + tag + ">", contentStart, StringComparison.OrdinalIgnoreCase);
        if (close < 0) return null;
        return StripTags(html[contentStart..close]).Trim();
    }

    private static string StripTags(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        bool inTag = false;
        foreach (char ch in s)
        {
            // Entities are decoded only after tags are removed, so an encoded &lt; cannot start a
            // tag.
            if (ch == '<') inTag = true;
            else if (ch == '>') inTag = false;
            else if (!inTag) sb.Append(ch);
        }
        return sb.ToString()
            .Replace("&amp;", "&")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&#39;", "'")
            .Replace("&nbsp;", " ")
            .Trim();
    }

    /// <summary>
    /// If a body open tag with a closing '&gt;' exists, keeps what follows it up to the last
    /// closing body tag. Otherwise it removes the first closed head element, and failing that it
    /// returns the text unchanged. The out space maps indices in the result back to the input.
    /// </summary>
    private static string StripHeadAndHtmlWrapper(string html, out HtmlCoordinateSpace space)
    {
        int bodyStart = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        if (bodyStart >= 0)
        {
            int gt = html.IndexOf('>', bodyStart);
            if (gt >= 0)
            {
                int lt = gt + 1; int prefixLength = lt;
                string result = html[lt..];
                int closeBody = result.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                space = HtmlCoordinateSpace.Shifted(prefixLength);
                // Cutting at the closing tag only trims the end, so the prefix shift alone maps
                // indices back.
                return closeBody >= 0 ? result[..closeBody] : result;
            }
        }
        int headStart = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
        if (headStart >= 0)
        {
            int headEnd = html.IndexOf("</head>", headStart, StringComparison.OrdinalIgnoreCase);
            if (headEnd >= 0)
            {
                int end = headEnd + "</head>".Length;
                // Indices before headStart stay put; later ones shift by the length of the removed
                // head.
                space = new HtmlCoordinateSpace(headStart, end - headStart, 0);
                return html[..headStart] + html[end..];
            }
        }
        space = HtmlCoordinateSpace.Identity;
        return html;
    }

    /// <summary>
    /// The cover is the record at the first image index plus the cover offset. Unlike
    /// EmbeddedImages, these bytes are not checked for an image signature.
    /// </summary>
    private static byte[]? ExtractCover(PalmDB palm, MobiHeader header)
    {
        if (header.CoverOffset is not { } cover || header.FirstImageIndex < 0) return null;
        long recordIndex = header.FirstImageIndex + cover;
        if (recordIndex < 0 || recordIndex >= palm.NumRecords) return null;
        byte[]? bytes = palm.Record(checked((int)recordIndex));
        if (bytes is not { Length: > 0 }) return null;
        return bytes;
    }

    /// <summary>
    /// Recognizes data by its leading bytes: 0xFF 0xD8 0xFF, or the PNG or GIF ASCII signatures.
    /// Anything shorter than four bytes is rejected.
    /// </summary>
    private static bool LooksLikeImage(byte[] d)
    {
        if (d.Length < 4) return false;
        if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return true;
        if (d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G') return true;
        if (d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F') return true;
        return false;
    }

    /// <summary>最后一个起点不大于 pos 的条目下标，落到 [0, 章数-1]。</summary>
    private static int BySectionIndex(int pos, List<Kf8File> files, int chapterCount)
    {
        // Example: file starts 0, 4000 and 9000 with pos 5000 give 1. A pos before every start
        // leaves the default of 0.
        int index = 0;
        for (int i = 0; i < files.Count; i++)
            if (files[i].Start <= pos) index = i;
        return Math.Min(index, Math.Max(0, chapterCount - 1));
    }
}
