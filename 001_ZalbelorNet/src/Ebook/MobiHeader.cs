/*
 * Parses record 0 of a PalmDB ebook. The constructor reads the 16-byte PalmDOC header and rejects
 * any nonzero encryption type. When the MOBI magic sits at offset 16, it also reads the text
 * encoding, version, full name, first image index and extra data flags. If the EXTH flag is set,
 * ParseExth walks the EXTH block after the MOBI header for the author, updated title, cover offset
 * and KF8 boundary. All text goes through DecodeText, which tries strict decoders in an order set
 * by the declared encoding and falls back to lenient UTF-8.
 */
using System.Text;

namespace Zalbelor.Net.Ebook;

/// <summary>PDB 文件头 + PalmDOC 压缩头 + MOBI 头（对齐 KindleUnpack/mobiheader.py 的覆盖子集）。</summary>
internal sealed class MobiHeader
{
    // 严格 UTF-8：非法字节序列抛异常而不是替换成 U+FFFD，便于回退到其他编码。
    private static readonly UTF8Encoding StrictUtf8Encoding = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Registers the code page provider once so that Encoding.GetEncoding(1252) in GetStrictCp1252
    /// can resolve, since .NET does not include code page 1252 by default.
    /// </summary>
    static MobiHeader()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>record0 偏移0 的压缩类型：1=不压缩 2=PalmDOC(LZ77) 17480=HUFF/CDIC。</summary>
    public ushort Compression { get; }
    /// <summary>未压缩正文大小(字节)，从 record0 offset=4 读取（PalmDOC spec: [4..7]=Uncompressed Text Length）。</summary>
    public uint TextLength { get; }
    /// <summary>正文文本记录数（文本记录索引起点 = 1）。</summary>
    public int TextRecordCount { get; }
    /// <summary>
    /// Read from PalmDOC offset 10; a stored zero is replaced by 4096.
    /// </summary>
    public ushort RecordSize { get; }
    /// <summary>0 = 无 DRM，非 0 视为加密。仅用于拒绝 DRM 书，不参与解码。</summary>
    public ushort EncryptionType { get; }

    /// <summary>
    /// True only when offset 16 holds the MOBI magic; otherwise every MOBI-derived property keeps
    /// its default.
    /// </summary>
    public bool HasMobiMagic { get; }
    /// <summary>
    /// Read from record0 offset 20; the EXTH block starts at 16 plus this value.
    /// </summary>
    public long MobiHeaderLength { get; }
    /// <summary>MOBI 头声明的正文编码：1252 = CP1252，65001 = UTF-8。决定 <see cref="DecodeText"/> 的解码顺序。</summary>
    public uint TextEncoding { get; }
    /// <summary>MOBI 头声明的版本。</summary>
    public uint FileVersion { get; }
    /// <summary>封面/image 起始 PDB record 索引（默认 -1 = 未声明）。</summary>
    public long FirstImageIndex { get; }

    /// <summary>record0 内 u32 [84..87] name_offset 与 u32 [88..91] name_length 指向的完整书名。</summary>
    public string? FullName { get; }

    /// <summary>
    /// First EXTH 100 record, decoded and trimmed; null when there is no EXTH block or no such
    /// record.
    /// </summary>
    public string? Author { get; }
    /// <summary>
    /// First EXTH 503 record; Title uses it only when FullName is null or empty.
    /// </summary>
    public string? UpdatedTitle { get; }
    /// <summary>EXTH 201 封面 image 偏移。</summary>
    public long? CoverOffset { get; }
    /// <summary>EXTH 121 KF8 边界 record。</summary>
    public long? Kf8BoundaryRecord { get; }

    /// <summary>[242..243] extra record flags; bit-1 (0x0002) = MultibyteOverlap, bits[0..1] = TrailingDataEntries.</summary>
    public ushort TrailingFlags { get; }
    /// <summary>优先 FullName，否则退回 EXTH 503 更新标题；都为空时返回 null。</summary>
    public string? Title => FullName is { Length: > 0 } ? FullName : string.IsNullOrEmpty(UpdatedTitle) ? null : UpdatedTitle;

    public MobiHeader(byte[] record0)
    {
        ArgumentNullException.ThrowIfNull(record0);
        byte[] d = record0;
        // 16 bytes cover every PalmDOC field read below, up to the encryption type at offset 12.
        if (d.Length < 16) throw EbookParseException.Corrupted("record0 过短，无 PalmDOC 头");

        var c = PalmDB.U16(d, 0);
        var l = PalmDB.U32(d, 4);
        var r = PalmDB.U16(d, 8);
        var s = PalmDB.U16(d, 10);
        var et = PalmDB.U16(d, 12);
        if (c is null || l is null || r is null || s is null || et is null)
            throw EbookParseException.Corrupted("PalmDOC 头读取失败");

        Compression = c.Value; TextLength = l.Value; TextRecordCount = r.Value;
        RecordSize = s.Value == 0 ? (ushort)4096 : s.Value;
        EncryptionType = et.Value;
        // Checked only after the fields are stored, so an encrypted book is rejected before any
        // MOBI or EXTH parsing.
        if (et.Value != 0) throw EbookParseException.Corrupted("DRM 加密图书暂不支持");

        // These defaults remain for books without a MOBI header: CP1252 text, version 0, no first
        // image (-1) and no EXTH.
        uint encoding = 1252;
        uint ver = 0;
        long mobiLen = 0;
        long firstImg = -1;
        bool hasMobi = false;
        uint exthFlags = 0;
        string? fullName = null;

        // "MOBI"
        if (PalmDB.U32(d, 16) == 0x4D4F4249u)
        {
            hasMobi = true;
            var mh = PalmDB.U32(d, 20);
            if (mh is not null) mobiLen = mh.Value;
            var te = PalmDB.U32(d, 28);
            if (te is not null) encoding = te.Value;
            var v = PalmDB.U32(d, 36);
            if (v is not null) ver = v.Value;
            // [84..87] name_offset + [88..91] name_length，偏移相对 record0 起点。
            var no = PalmDB.U32(d, 84);
            var nl = PalmDB.U32(d, 88);
            if (no is not null && nl is not null)
            {
                var off = (long)no.Value; var ln = (long)nl.Value;
                // The name is taken only when it is non-empty and lies fully inside record0;
                // otherwise FullName stays null.
                if (off >= 0 && ln > 0 && off + ln <= d.Length)
                {
                    var name = new byte[ln]; Array.Copy(d, off, name, 0, ln);
                    // Relies on the encoding read from offset 28 just above, so the encoding must
                    // be parsed before the name.
                    fullName = DecodeText(name, encoding)?.Trim();
                }
            }
            var img = PalmDB.U32(d, 108);
            if (img is not null) firstImg = img.Value;
            var expt = PalmDB.U32(d, 128);
            if (expt is not null) exthFlags = expt.Value;
        }
        HasMobiMagic = hasMobi; MobiHeaderLength = mobiLen; TextEncoding = encoding;
        FileVersion = ver; FirstImageIndex = firstImg; FullName = fullName;

        // 仅在头部够长（16 + mobi_length >= 0xF4，即 mobi_length >= 0xE4）时读取 [0xF2..0xF3] 的 ExtraDataFlags。
        if (hasMobi && mobiLen >= 0xE4)
        {
            var tf = PalmDB.U16(d, 0xF2);
            TrailingFlags = tf ?? 0;
        }
        else TrailingFlags = 0;

        // EXTH 在 MOBI 头之后，起点 = mobi 头起点 + mobi_length
        string? author = null, upd = null; long? cover = null; long? kf8 = null;
        // EXTH is parsed only when bit 0x40 of the flags at offset 128 is set.
        if (hasMobi && (exthFlags & 0x40) != 0)
        {
            // The MOBI header begins at 16, so for mobiLen 0xE8 the EXTH block starts at 0xF8.
            long exthStart = 16 + mobiLen;
            (author, upd, cover, kf8) = ParseExth(d, exthStart, encoding);
        }
        Author = author; UpdatedTitle = upd; CoverOffset = cover; Kf8BoundaryRecord = kf8;
    }

    /// <summary>
    /// The EXTH magic is at base, the record count at base+8, and records begin at base+12. Each
    /// record is a u32 type and a u32 size that counts its own 8-byte header, followed by the
    /// value. A bad record stops the walk but keeps what was already found.
    /// </summary>
    private static (string? author, string? title, long? cover, long? kf8) ParseExth(byte[] d, long baseOffset, uint encoding)
    {
        string? author = null, title = null;
        long? cover = null, kf8 = null;
        // "EXTH"
        var magic = PalmDB.U32(d, baseOffset);
        var cap = PalmDB.U32(d, baseOffset + 8);
        if (magic != 0x45585448u || cap is null) return (null, null, null, null);
        long p = baseOffset + 12;
        for (uint i = 0; i < cap.Value; i++)
        {
            var rt = PalmDB.U32(d, p);
            var rs = PalmDB.U32(d, p + 4);
            if (rt is null || rs is null) break;
            long rec = rs.Value;
            if (rec < 8) break; // 自身长度至少 8
            // Example: size 12 leaves 4 value bytes, and p then advances by 12 to the next record.
            long vlen = rec - 8;
            long off = p + 8;
            if (off < 0 || off + vlen > d.Length) break;
            var chunk = new byte[vlen]; Array.Copy(d, off, chunk, 0, vlen);
            switch (rt.Value)
            {
                // For text records the first occurrence wins, and later duplicates are ignored.
                case 100: if (author is null) author = DecodeText(chunk, encoding)?.Trim(); break;
                case 503: if (title is null) title = DecodeText(chunk, encoding)?.Trim(); break;
                case 201:
                    // Reads the first 4 value bytes; 0xFFFFFFFF means unset and is skipped, and a
                    // later valid duplicate overwrites an earlier one.
                    if (vlen >= 4) { var v = PalmDB.U32(d, off); if (v is not null && v.Value != uint.MaxValue) cover = v.Value; }
                    break;
                case 121:
                    if (vlen >= 4) { var v = PalmDB.U32(d, off); if (v is not null && v.Value != uint.MaxValue) kf8 = v.Value; }
                    break;
            }
            p += rec;
        }
        return (author, title, cover, kf8);
    }

    /// <summary>编码解码:
    /// - 声明 CP1252：strict CP1252，失败则宽容 UTF-8。
    /// - 声明 UTF-8：strict UTF-8，失败则宽容 UTF-8。
    /// - 其他声明：先 strict UTF-8，再 strict CP1252，最后宽容 UTF-8。</summary>
    public static string? DecodeText(byte[] data, uint encoding) => encoding switch
    {
        1252 => TryStrictDecode(GetStrictCp1252(), data, out var c1252) ? c1252 : Encoding.UTF8.GetString(data),
        65001 => TryStrictDecode(StrictUtf8Encoding, data, out var s1) ? s1 : Encoding.UTF8.GetString(data),
        _ => TryStrictDecode(StrictUtf8Encoding, data, out var cUtf8) ? cUtf8 : TryStrictDecode(GetStrictCp1252(), data, out var s2) ? s2 : Encoding.UTF8.GetString(data),
    };

    /// <summary>
    /// Exception fallbacks make undecodable bytes throw instead of being replaced, which is how
    /// TryStrictDecode detects a failure.
    /// </summary>
    private static Encoding GetStrictCp1252() => Encoding.GetEncoding(
        1252,
        encoderFallback: EncoderFallback.ExceptionFallback,
        decoderFallback: DecoderFallback.ExceptionFallback);

    private static bool TryStrictDecode(Encoding encoding, byte[] data, out string result)
    {
        // Only DecoderFallbackException is caught; on failure the result is empty and callers must
        // check the return value.
        try { result = encoding.GetString(data); return true; }
        catch (DecoderFallbackException) { result = string.Empty; return false; }
    }
}
