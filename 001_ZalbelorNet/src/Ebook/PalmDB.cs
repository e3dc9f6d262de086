/*
 * Reads a PalmDB container from a byte array. The constructor checks the record count at offset 76
 * and builds an offset table from the 8-byte entries that start at 78. It then appends the file
 * length as a final sentinel. Record slices one record as the span between two consecutive table
 * entries, and the static U8/U16/U32 helpers do big-endian reads that return null instead of
 * throwing when out of bounds.
 */
namespace Zalbelor.Net.Ebook;

/// <summary>
/// PalmDB 容器解析——PalmDOC / MOBI 共用的容器层。
/// 布局（全大端）：76-77 记录数；78 起为每条 8 字节的
/// “记录信息表”（前 4 字节为绝对偏移），其后是记录数据块。记录偏移由
/// 文件内容直接给出（直读文件偏移 76、78），而非依赖任何间接的字段映射。
/// </summary>
internal sealed class PalmDB
{
    public byte[] Data { get; }

    /// <summary>长度 NumRecords+1 的偏移表，末项为文件长度（故相邻差 = 记录长度）。</summary>
    public IReadOnlyList<long> RecordOffsets { get; }

    public int NumRecords { get; }

    /// <summary>
    /// Each reader returns null when the requested bytes would run past the array, so a short file
    /// becomes the caller's own error rather than an index exception.
    /// </summary>
    public static byte? U8(byte[] d, long offset)
    {
        if (offset < 0 || offset + 1 > d.Length)
        {
            return null;
        }
        return d[offset];
    }

    public static ushort? U16(byte[] d, long offset)
    {
        if (offset < 0 || offset + 2 > d.Length)
        {
            return null;
        }
        int i = (int)offset;
        // Big-endian: bytes 0x01 0x02 give 0x0102 = 258.
        return (ushort)(d[i] << 8 | d[i + 1]);
    }

    public static uint? U32(byte[] d, long offset)
    {
        if (offset < 0 || offset + 4 > d.Length)
        {
            return null;
        }
        int i = (int)offset;
        return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
    }

    public PalmDB(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        Data = data;
        if (data.Length < 78)
        {
            throw EbookParseException.Corrupted("文件过小，不是合法的 PalmDB 容器");
        }

        ushort? rawRecords = U16(data, 76);
        if (rawRecords is null)
        {
            throw EbookParseException.Corrupted("无法读取记录数");
        }

        int numRecords = rawRecords.Value;
        if (numRecords <= 0)
        {
            throw EbookParseException.Corrupted("PalmDB 记录数为 0");
        }
        // The table needs 8 bytes per record after byte 78; for example, 3 records require at
        // least 102 bytes of data.
        if (78 + numRecords * 8 > data.Length)
        {
            throw EbookParseException.Corrupted($"记录信息表越界（声明 {numRecords} 条记录）");
        }

        var offsets = new List<long>(numRecords + 1);
        for (int i = 0; i < numRecords; i++)
        {
            long entryOffset = 78 + (long)i * 8;
            uint? rawOffset = U32(data, entryOffset);
            if (rawOffset is null)
            {
                throw EbookParseException.Corrupted($"记录 {i} 偏移读取失败");
            }
            offsets.Add(rawOffset.Value);
        }
        // With this sentinel, Record computes the last record's end the same way as every other
        // record's.
        offsets.Add(data.Length);

        RecordOffsets = offsets;
        NumRecords = numRecords;
    }

    public byte[]? Record(int index)
    {
        if (index < 0 || index >= NumRecords)
        {
            return null;
        }
        long start = RecordOffsets[index];
        long end = RecordOffsets[index + 1];
        if (end < start)
        {
            // 防异常格式不规范：以文件末尾兜底。
            end = Data.Length;
        }
        // A start beyond the file, or any range not fitting inside Data, yields null, the same as
        // a bad index.
        if (start < 0 || start > Data.Length || end > Data.Length || start > end)
        {
            return null;
        }
        int len = (int)(end - start);
        byte[] record = new byte[len];
        Array.Copy(Data, (int)start, record, 0, len);
        return record;
    }
}
