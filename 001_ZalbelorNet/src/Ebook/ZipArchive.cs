/*
 * Reads entries out of a ZIP archive held entirely in memory. The constructor parses the central
 * directory once, following ZIP64 records where the 32-bit fields hold their all-ones sentinel. It
 * builds an entry list and a name-to-index table from it. `GetEntryData` looks a name up, then
 * validates the entry's local header and copies out its compressed bytes. It either returns those
 * bytes as stored or inflates them, capped at the declared size. All multi-byte reads go through
 * little-endian helpers that return 0 past the end of the buffer, so bad offsets surface as failed
 * signature or bounds checks that raise `EbookParseException`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Zalbelor.Net.Ebook;

/// <summary>
/// 只读 ZIP 包（OPF 容器）。用于解压 EPUB / CBZ 等基于 ZIP 的电子书。
/// 以整包字节数组为输入，支持 ZIP64。仅支持 STORE(0) / DEFLATE(8)，item 名做 UTF-8 解码（失败时退化为 Latin-1）。
/// </summary>
internal sealed class ZipArchive
{
    /// <summary>
    /// Throws on invalid bytes instead of substituting, which is what lets `DecodeUtf8OrLatin1`
    /// detect non-UTF-8 input and fall back.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Whole archive bytes, kept for the object's lifetime; every extraction copies a slice from
    /// here.
    /// </summary>
    private readonly byte[] _data;
    private readonly List<Entry> _entries;
    // 名字 / 反查索引：初始化时建好，GetEntryData 按名字直接查表。
    private readonly IReadOnlyList<string> _entryNames;
    private readonly Dictionary<string, int> _indexByName;

    public ZipArchive(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        _data = data;
        // Parsing in the constructor means a corrupt directory throws here, before any entry is
        // requested.
        List<Entry> entries = ParseCentralDirectory(data);
        _entries = entries;
        string[] names = new string[entries.Count];
        var indexByName = new Dictionary<string, int>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            names[i] = entries[i].Name;
            indexByName[entries[i].Name] = i; // 同名条目取最后一个
        }
        _entryNames = names;
        _indexByName = indexByName;
    }

    /// <summary>
    /// Follows central directory order and keeps duplicate names, although lookups resolve to the
    /// last one.
    /// </summary>
    public IReadOnlyList<string> EntryNames => _entryNames;

    public byte[] GetEntryData(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!_indexByName.TryGetValue(name, out int idx))
        {
            throw EbookParseException.Corrupted("ZIP 缺少条目：" + name);
        }
        Entry e = _entries[idx];
        // `ExtractRaw` returns a fresh array, so a stored entry (method 0) is handed back without
        // a second copy.
        byte[] raw = ExtractRaw(e);
        byte[] result;
        switch (e.CompressionMethod)
        {
            case 0: result = raw; break;
            case 8: result = Inflate(raw, e.UncompressedSize); break;
            default: throw EbookParseException.Corrupted("ZIP 条目 " + name + " 使用不支持的压缩方式 " + e.CompressionMethod);
        }
        return result;
    }

    /// <summary>
    /// Decodes entry content with the same UTF-8-then-Latin-1 rule used for entry names.
    /// </summary>
    public string GetEntryString(string name) => DecodeUtf8OrLatin1(GetEntryData(name));

    private byte[] ExtractRaw(Entry entry)
    {
        long localOff = entry.LocalHeaderOffset;
        // The fixed local header is 30 bytes. An out-of-range offset reads as signature 0 and
        // fails the same check.
        if (localOff < 0 || localOff + 30 > _data.Length || ReadU32(_data, localOff) != 0x04034b50)
        {
            throw EbookParseException.Corrupted("ZIP 本地文件头损坏：" + entry.Name);
        }
        ushort nameLen = ReadU16(_data, localOff + 26);
        ushort extraLen = ReadU16(_data, localOff + 28);
        // The name and extra lengths are taken from the local header rather than the central
        // record, because the two can differ.
        long dataStart = localOff + 30 + nameLen + extraLen;
        long compressed = entry.CompressedSize;
        if (dataStart < 0 || compressed < 0 || dataStart + compressed > _data.Length)
        {
            throw EbookParseException.Corrupted("ZIP 数据越界：" + entry.Name);
        }
        var buf = new byte[compressed];
        Array.Copy(_data, dataStart, buf, 0, compressed);
        return buf;
    }

    private static List<Entry> ParseCentralDirectory(byte[] data)
    {
        // 22 bytes is the size of an end-of-central-directory record with no comment.
        if (data.Length < 22)
        {
            throw EbookParseException.Corrupted("ZIP 数据过短");
        }
        long? eocd = FindEocd(data);
        if (eocd is null)
        {
            throw EbookParseException.Corrupted("ZIP 找不到中央目录结束记录(EOCD)");
        }
        long eocdOff = eocd.Value;
        // In the EOCD, offset 16 holds the central directory start and offset 10 the total entry
        // count. An all-ones value in either switches to the ZIP64 record.
        long cdOffset = ReadU32(data, eocdOff + 16);
        long entryCount = ReadU16(data, eocdOff + 10);
        if (cdOffset == 0xFFFFFFFFL || entryCount == 0xFFFF)
        {
            (long Offset, long Count)? z64 = ParseZip64(data, eocdOff);
            if (z64 is not (var cd, var count))
            {
                throw EbookParseException.Corrupted("ZIP 需要 Zip64 但无法解析");
            }
            cdOffset = cd;
            entryCount = count;
        }

        var entries = new List<Entry>();
        long p = cdOffset;
        for (long idx = 0; idx < entryCount; idx++)
        {
            // 46 bytes is the fixed central directory header size; records are walked back to back
            // for the declared count.
            if (p < 0 || p + 46 > data.Length || ReadU32(data, p) != 0x02014b50)
            {
                throw EbookParseException.Corrupted("ZIP 中央目录记录损坏");
            }
            ushort method = ReadU16(data, p + 10);
            long compSize = ReadU32(data, p + 20);
            long uncompSize = ReadU32(data, p + 24);
            ushort nameLen = ReadU16(data, p + 28);
            ushort extraLen = ReadU16(data, p + 30);
            ushort commentLen = ReadU16(data, p + 32);
            long localOff = ReadU32(data, p + 42);
            long nameStart = p + 46;
            if (nameStart + nameLen > data.Length)
            {
                throw EbookParseException.Corrupted("ZIP 文件名越界");
            }
            string name = DecodeUtf8OrLatin1(data.AsSpan((int)nameStart, nameLen));

            // An all-ones size or offset means the real 64-bit value is in the extra field. A
            // field that the extra does not supply keeps its 32-bit value.
            if (compSize == 0xFFFFFFFFL || uncompSize == 0xFFFFFFFFL || localOff == 0xFFFFFFFFL)
            {
                long extraStart = nameStart + nameLen;
                (long? Uncomp, long? Comp, long? Off)? z64 = ParseZip64Extra(
                    data,
                    extraStart,
                    extraLen,
                    uncompFFFF: uncompSize == 0xFFFFFFFFL,
                    compFFFF: compSize == 0xFFFFFFFFL,
                    offsetFFFF: localOff == 0xFFFFFFFFL);
                if (z64 is (var u2, var c2, var o2))
                {
                    if (u2 is { } uu) { uncompSize = uu; }
                    if (c2 is { } cc) { compSize = cc; }
                    if (o2 is { } oo) { localOff = oo; }
                }
            }

            entries.Add(new Entry(name, method, compSize, uncompSize, localOff));
            // Advances past the variable-length name, extra and comment to the next record.
            p = nameStart + nameLen + extraLen + commentLen;
        }
        return entries;
    }

    private static long? FindEocd(byte[] data)
    {
        int size = data.Length;
        // The EOCD comment is at most 0xFFFF bytes, so the search covers only that tail. It scans
        // backwards, so the last signature found wins. For a 100-byte file, i runs from 78 down to
        // 0.
        int minimum = Math.Max(0, size - 22 - 0xFFFF);
        for (int i = size - 22; i >= minimum; i--)
        {
            if (ReadU32(data, i) == 0x06054b50)
            {
                return i;
            }
        }
        return null;
    }

    private static (long Offset, long Count)? ParseZip64(byte[] data, long eocdOffset)
    {
        // The 20-byte ZIP64 locator sits immediately before the EOCD. Its offset 8 points to the
        // ZIP64 EOCD record, which holds the entry count at offset 32 and the directory offset at
        // 48.
        long locator = eocdOffset - 20;
        if (locator < 0 || ReadU32(data, locator) != 0x07064b50)
        {
            return null;
        }
        long z64Off = ReadU64(data, locator + 8);
        if (z64Off < 0 || z64Off + 56 > data.Length || ReadU32(data, z64Off) != 0x06064b50)
        {
            return null;
        }
        long count = ReadU64(data, z64Off + 32);
        long cdOff = ReadU64(data, z64Off + 48);
        return (cdOff, count);
    }

    private static (long? Uncomp, long? Comp, long? Off)? ParseZip64Extra(
        byte[] data, long start, long length, bool uncompFFFF, bool compFFFF, bool offsetFFFF)
    {
        long p = start;
        long end = start + length;
        // Walks id/size blocks inside the extra field, and stops if the field would run past the
        // data.
        while (p + 4 <= end && end <= data.Length)
        {
            ushort id = ReadU16(data, p);
            ushort size = ReadU16(data, p + 2);
            long body = p + 4;
            if (id == 0x0001)
            {
                long q = body;
                long? uncomp = null, comp = null, off = null;
                // Values appear only for flagged fields, in the order uncompressed, compressed,
                // offset. For example, if only the offset is flagged, the first 8 bytes are the
                // offset.
                if (uncompFFFF && q + 8 <= end)
                {
                    uncomp = ReadU64(data, q);
                    q += 8;
                }
                if (compFFFF && q + 8 <= end)
                {
                    comp = ReadU64(data, q);
                    q += 8;
                }
                if (offsetFFFF && q + 8 <= end)
                {
                    off = ReadU64(data, q);
                    q += 8;
                }
                return (uncomp, comp, off);
            }
            // Skips any block that is not the ZIP64 one; only the first 0x0001 block is used.
            p = body + size;
        }
        return null;
    }

    private static byte[] Inflate(byte[] input, long expectedSize)
    {
        // Empty input returns empty output without checking `expectedSize`.
        if (input.Length == 0)
        {
            return Array.Empty<byte>();
        }
        try
        {
            using var source = new MemoryStream(input, writable: false);
            using var deflate = new DeflateStream(source, CompressionMode.Decompress);
            // Grows with the data actually read rather than preallocating the declared size.
            using var output = new MemoryStream();
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // Stops as soon as output exceeds the declared size; output shorter than declared
                // is returned as is.
                if (total > expectedSize)
                {
                    throw EbookParseException.Corrupted("ZIP DEFLATE 解压数据超出声明大小");
                }
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            throw EbookParseException.Corrupted("ZIP DEFLATE 解压失败");
        }
    }

    private static string DecodeUtf8OrLatin1(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // ZIP item 名编码：UTF-8 优先，退化 Latin-1（单字节 0x80–0xFF 到 U+0080–U+00FF）
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Returns 0 instead of throwing when out of range; callers rely on signature and bounds checks
    /// to catch this.
    /// </summary>
    private static ushort ReadU16(byte[] data, long offset)
    {
        if (offset < 0 || offset + 2 > data.Length)
        {
            return 0;
        }
        int i = (int)offset;
        return (ushort)(data[i] | (data[i + 1] << 8));
    }

    private static uint ReadU32(byte[] data, long offset)
    {
        if (offset < 0 || offset + 4 > data.Length)
        {
            return 0;
        }
        int i = (int)offset;
        return (uint)(data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24));
    }

    private static long ReadU64(byte[] data, long offset)
    {
        if (offset < 0 || offset + 8 > data.Length)
        {
            return 0;
        }
        uint low = ReadU32(data, offset);
        uint high = ReadU32(data, offset + 4);
        // A set top bit yields a negative long, which callers' offset and size checks reject.
        return (long)low | ((long)high << 32);
    }

    /// <summary>
    /// Sizes and offset hold the ZIP64 values once these have been substituted during parsing.
    /// </summary>
    private readonly record struct Entry(
        string Name,
        ushort CompressionMethod,
        long CompressedSize,
        long UncompressedSize,
        long LocalHeaderOffset);
}
