/*
 * Reads a MOBI INDX index spread across consecutive PDB records. The header record holds the TAGX
 * table and the count of sub-INDX records that follow it. Each sub record locates its entries
 * through an IDXT table of 16-bit offsets. Each entry is a length-prefixed UTF-8 name followed by
 * control bytes and varint values laid out by TAGX. ReadWithLabels adds the CNCX string records
 * that follow the sub records, keyed by offset.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace Zalbelor.Net.Ebook;

/// <summary>MOBI/KF8 INDX record 解析（对齐 KindleUnpack mobi_index.py 的泛用子集）。
/// 不解析特定语义。</summary>
internal static class MobiIndex
{
    /// <summary>同 <see cref="Read"/>，另外读取 INDX 头 [52..55] 声明的 CNCX 记录，
    /// 返回 (entries, 偏移 → 标签文本)；偏移 = CNCX 序号 * 0x10000 + 记录内偏移。</summary>
    public static (IReadOnlyList<Entry> Entries, IReadOnlyDictionary<int, string> Labels)? ReadWithLabels(PalmDB palm, int recordIndex)
    {
        // Labels are read only after the index itself parses; a failed Read yields null, not an
        // empty result.
        var primary = Read(palm, recordIndex);
        if (primary is null) return null;

        var rec0 = palm.Record(recordIndex);
        var totalCount = rec0 is null ? null : PalmDB.U32(rec0, 24);
        var labelCount = rec0 is null ? null : PalmDB.U32(rec0, 52);
        if (rec0 is null || totalCount is null || labelCount is null or 0)
            return (primary, new Dictionary<int, string>());

        var labels = new Dictionary<int, string>();
        for (int j = 0; j < labelCount.Value; j++)
        {
            // CNCX records follow the header and its sub records: for recordIndex 10 and
            // totalCount 2, labels come from records 13, 14 and so on.
            var rec = palm.Record(recordIndex + (int)totalCount.Value + 1 + j);
            if (rec is null) continue;
            // Example: a string whose length prefix sits at byte 5 of the second CNCX record is
            // keyed 0x10005.
            int baseOffset = j * 0x10000;
            int pos = 0;
            while (pos < rec.Length)
            {
                var (len, start) = Varint(rec, pos);
                // A zero length or an overrun ends the scan of this record only; later CNCX
                // records are still read.
                if (len <= 0 || start + len > rec.Length) break;
                labels[baseOffset + pos] = Encoding.UTF8.GetString(rec, (int)start, len);
                pos = (int)start + len;
            }
        }
        return (primary, labels);
    }

    /// <summary>从 INDX record 起点读取所有 entries（含汇聚所有 sub_indx）。
    /// recordIndex = INDX 头 record 的全局 PDB 索引。</summary>
    public static IReadOnlyList<Entry>? Read(PalmDB palm, int recordIndex)
    {
        ArgumentNullException.ThrowIfNull(palm);
        if (recordIndex < 0 || recordIndex >= palm.NumRecords) return null;
        var rec = palm.Record(recordIndex);
        // Requires 56 bytes so that header fields through offset 55 exist.
        if (rec is null || rec.Length < 56 || !HasMagic(rec, "INDX")) return null;
        var headerLength = PalmDB.U32(rec, 4);   // TAGX 起点
        var totalCount = PalmDB.U32(rec, 24);    // sub-INDX 数
        if (headerLength is null || totalCount is null) return null;

        var tagx = ReadTagx(rec, headerLength.Value);
        if (tagx is null) return null;
        var (controlByteCount, tags) = tagx.Value;

        // 汇集所有 sub-INDX
        var entries = new List<Entry>();
        // Sub records sit right after the header; any that are missing, short or lack the magic
        // are skipped silently.
        for (int i = 0; i < totalCount.Value; i++)
        {
            var idxRec = palm.Record(recordIndex + 1 + i);
            if (idxRec is null || idxRec.Length < 32 || !HasMagic(idxRec, "INDX"))
                continue;
            var idxt = PalmDB.U32(idxRec, 20);
            var entryCount = PalmDB.U32(idxRec, 24);
            if (idxt is null || entryCount is null) continue;
            entries.AddRange(ReadEntries(idxRec, idxt.Value, entryCount.Value, controlByteCount, tags));
        }
        // A valid header with no decodable entries is reported as null, the same as a parse
        // failure.
        return entries.Count > 0 ? entries : null;
    }

    /// <summary>Tags: tag id → 该 entry 的 varint 值。</summary>
    internal sealed record Entry(string Name, IReadOnlyDictionary<int, IReadOnlyList<int>> Tags)
    {
        /// <summary>取 Tags[tag][i]；取不到返 null（不抛异常）。</summary>
        public int? Value(int tag, int i = 0) => Tags.TryGetValue(tag, out var l) && i < l.Count ? (int?)l[i] : null;
    }

    // ---------------- private ----------------

    private static bool HasMagic(byte[] d, string magic)
    {
        if (d.Length < magic.Length) return false;
        for (int i = 0; i < magic.Length; i++) if (d[i] != (byte)magic[i]) return false;
        return true;
    }

    /// <summary>
    /// One 4-byte TAGX row: tag id, values per entry, control byte mask and end flag.
    /// </summary>
    private readonly record struct TagxEntry(int Tag, int ValuesPerEntry, byte Mask, byte EndFlag);

    /// <summary>TAGX 由 INDX rec 在 offset=start 处。</summary>
    private static (int ControlByteCount, List<TagxEntry> Tags)? ReadTagx(byte[] data, long start)
    {
        // The first 12 bytes hold the magic, the total length (header included) and the control
        // byte count.
        if (start < 0 || start + 12 > data.Length) return null;
        // "TAGX"
        if (data[start] != 0x54 || data[start + 1] != 0x41 || data[start + 2] != 0x47 || data[start + 3] != 0x58) return null;
        var length = PalmDB.U32(data, start + 4);
        var ctrlBytes = PalmDB.U32(data, start + 8);
        if (length is null || ctrlBytes is null) return null;
        long len = length.Value;
        if (len < 12 || start + len > data.Length) return null;
        var tags = new List<TagxEntry>();
        // A trailing partial row is ignored.
        for (long p = start + 12; p + 4 <= start + len; p += 4)
            tags.Add(new TagxEntry(data[p], data[p + 1], data[p + 2], data[p + 3]));
        return ((int)ctrlBytes.Value, tags);
    }

    /// <summary>从 idxt entry 段 [entryStart, entryEnd) 起逐字节解码成 Entry。
    /// 在 idxt entry 内，control byte 在 name 之后。</summary>
    private static List<Entry> ReadEntries(byte[] data, long idxtPos, long entryCount, int controlByteCount, List<TagxEntry> tagx)
    {
        var entries = new List<Entry>();
        // IDXT block 起始偏移 → IDXT magic(4 bytes) → entry 指针区 entryCount*2 字节
        for (long i = 0; i < entryCount; i++)
        {
            // Pointer i is the u16 at idxtPos + 4 + 2i, just past the 4-byte IDXT magic.
            var np = PalmDB.U16(data, idxtPos + 4 + i * 2);
            if (!np.HasValue) continue; long p = np.Value;
            // 最后一条 entry 以 IDXT 起点为结尾
            long p_next = (i + 1) < entryCount ? (PalmDB.U16(data, idxtPos + 4 + (i + 1) * 2) is { } v ? v : idxtPos) : idxtPos;
            // Entries with out-of-range or out-of-order pointers are skipped rather than failing
            // the record.
            if (p < 0 || p >= data.Length || p_next > data.Length || p >= p_next) continue;
            long len = data[p]; if (p + 1 + len > p_next) continue;
            string name = Encoding.UTF8.GetString(data, (int)(p + 1), (int)len);
            var tagMap = ReadTagMap(data, p + 1 + len, p_next, controlByteCount, tagx);
            entries.Add(new Entry(name, tagMap));
        }
        return entries;
    }

    /// <summary>
    /// First pass: matches each TAGX row against the current control byte to find how many values
    /// each tag has, and an EndFlag row moves on to the next control byte. Second pass: reads those
    /// values in TAGX order, bounded by the entry end.
    /// </summary>
    private static Dictionary<int, IReadOnlyList<int>> ReadTagMap(byte[] data, long start, long end, int controlByteCount, List<TagxEntry> tagx)
    {
        long p = start;
        long ctrlEnd = Math.Min(start + controlByteCount, data.Length);
        var controlBytes = new List<byte>();
        for (long cp = start; cp < ctrlEnd; cp++) controlBytes.Add(data[cp]);
        p += controlByteCount;
        var tagCounts = new List<(int tagId, int? valuesPerPiece, int? valuesPerEntry, int stride)>();
        foreach (var t in tagx)
        {
            if (t.EndFlag == 1) { if (controlBytes.Count > 0) controlBytes.RemoveAt(0); continue; }
            // With no control byte left, the value is 0 and the tag counts as absent.
            int cb = controlBytes.Count > 0 ? controlBytes[0] : 0;
            byte value = (byte)(cb & t.Mask);
            if (value == 0) continue;
            // When every mask bit is set, a multi-bit mask means the next varint gives a byte
            // budget for the values; a single-bit mask means one piece.
            if (value == t.Mask)
            {
                if (BitOperations.PopCount(t.Mask) > 1)
                {
                    var r = Varint(data, p); p = r.Next;
                    tagCounts.Add((t.Tag, null, r.Value, t.ValuesPerEntry));
                }
                else
                    tagCounts.Add((t.Tag, 1, null, t.ValuesPerEntry));
            }
            else
            {
                // Example: mask 0x0C and control byte 0x08 give 0x08 >> 2 = 2 pieces.
                tagCounts.Add((t.Tag, value >> BitOperations.TrailingZeroCount(t.Mask), null, t.ValuesPerEntry));
            }
        }
        var map = new Dictionary<int, IReadOnlyList<int>>();
        foreach (var (tagId, vpp, vpe, stride) in tagCounts)
        {
            var vals = new List<int>();
            if (vpp.HasValue)
            {
                int pieces = vpp.Value;
                // Reads pieces times ValuesPerEntry varints.
                for (int k = 0; k < pieces * stride; k++)
                {
                    if (p >= end) break;
                    var r = Varint(data, p); p = r.Next;
                    vals.Add(r.Value);
                }
            }
            else if (vpe.HasValue)
            {
                int remaining = vpe.Value;
                while (remaining > 0 && p < end)
                {
                    var r0 = p; var r = Varint(data, p); p = r.Next;
                    // Counts down by bytes consumed, not by values read.
                    remaining -= (int)(p - r0);
                    vals.Add(r.Value);
                }
            }
            map[tagId] = vals;
        }
        return map;
    }

    /// <summary>VWI varint: 每字节 7 位，MSB=1 表示最后一个字节。</summary>
    private static (int Value, long Next) Varint(byte[] data, long pos)
    {
        // Uses big-endian 7-bit groups, and a byte with the high bit set ends the number. Example:
        // 0x01 0x85 gives (1 << 7) | 5 = 133 with Next = pos + 2. With no ending byte, decoding
        // runs to the end of data.
        int v = 0; long p = pos;
        while (p < data.Length)
        {
            byte b = data[p]; p++;
            v = (v << 7) | (b & 0x7F);
            if ((b & 0x80) != 0) break;
        }
        return (v, p);
    }
}
