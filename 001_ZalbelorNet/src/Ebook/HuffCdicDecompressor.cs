/*
 * Decodes text compressed as HUFF/CDIC: the HUFF record gives a 256-entry lookup table keyed by a
 * code's top byte plus per-length code bounds, and the CDIC records give the phrase list that
 * decoded codes index. The constructor parses and checks all tables once; Decompress then reads
 * the input as a big-endian bit stream, turns each code into an index, and appends that phrase. A
 * phrase flagged as compressed is itself decoded recursively and the result is written back into
 * the shared dictionary, so later calls on the same instance reuse it.
 */
namespace Zalbelor.Net.Ebook;

/// <summary>
/// HUFF/CDIC 二进制霍夫曼压缩格式的解压器：HUFF 记录提供码表，
/// 一个或多个 CDIC 记录提供短语词典。
/// </summary>
internal sealed class HuffCdicDecompressor
{
    /// <summary>
    /// Looked up by the top 8 bits of the current 32-bit window: the low 5 bits give the code
    /// length, bit 0x80 marks the length as final, and the bits from 8 up carry that length's
    /// maxcode.
    /// </summary>
    private readonly uint[] _dict1;            // 256 项
    /// <summary>
    /// Bounds stored left-aligned in 32 bits so they compare directly with the window value.
    /// </summary>
    private readonly uint[] _mincode, _maxcode; // 长度 1...32（索引 0 为哨兵）
    private readonly List<(byte[] data, bool needsDecode)> _dictionary;

    /// <summary>
    /// C# masks a long shift count to 6 bits, so 1L &lt;&lt; 64 would give 1; out-of-range counts
    /// yield 0 entries instead.
    /// </summary>
    private static long SmartShiftLeft1(long shiftAmount)
    {
        if (shiftAmount < 0 || shiftAmount >= 64)
        {
            return 0;
        }
        return 1L << (int)shiftAmount;
    }
    /// <summary>
    /// Indices whose phrases are being expanded right now; meeting one again means the phrase
    /// refers to itself.
    /// </summary>
    private readonly HashSet<int> _expanding = new();

    public HuffCdicDecompressor(byte[] huffData, IReadOnlyList<byte[]> cdicDatas)
    {
        ArgumentNullException.ThrowIfNull(huffData);
        ArgumentNullException.ThrowIfNull(cdicDatas);

        // A uint? equals the magic only when the read succeeded, so a failed read also rejects the
        // record.
        if (huffData.Length < 24 || PalmDB.U32(huffData, 0) != 0x48554646) // "HUFF"
        {
            throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：HUFF 记录非法");
        }
        uint? dict1OffRaw = PalmDB.U32(huffData, 8);
        uint? dict2OffRaw = PalmDB.U32(huffData, 12);
        if (!dict1OffRaw.HasValue || !dict2OffRaw.HasValue)
        {
            throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：HUFF 偏移读取失败");
        }
        long dict1Off = dict1OffRaw.Value;
        long dict2Off = dict2OffRaw.Value;
        // dict1：256 个条目 × 4 字节
        if (dict1Off < 0 || dict1Off + 1024 > huffData.Length)
        {
            throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：dict1 越界");
        }

        var dict1 = new uint[256];
        for (int i = 0; i < 256; i++)
        {
            dict1[i] = PalmDB.U32(huffData, dict1Off + i * 4) ?? throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：dict1 读取失败");
        }

        // dict2：长度 1..32，每个条目 8 字节（mincode 4B + maxcode 4B），共 256 字节
        if (dict2Off < 0 || dict2Off + 256 > huffData.Length)
        {
            throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：dict2 越界");
        }

        var mincode = new uint[33];
        var maxcode = new uint[33];
        maxcode[0] = uint.MaxValue; // 哨兵
        for (int L = 1; L <= 32; L++)
        {
            ulong mc = PalmDB.U32(huffData, dict2Off + (L - 1) * 8) ?? throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：dict2 读取失败");
            ulong Mx = PalmDB.U32(huffData, dict2Off + (L - 1) * 8 + 4) ?? throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：dict2 读取失败");
            // For L=3 with mincode 2 and maxcode 5, the bounds become 0x40000000 and 0xBFFFFFFF.
            int shift = 32 - L;
            mincode[L] = (uint)(mc << shift);
            // Mx + 1 is computed as ulong, so a maxcode of 0xFFFFFFFF does not wrap to 0.
            maxcode[L] = (uint)(((ulong)(Mx + 1) << shift) - 1);
        }

        // CDIC 词典：聚合各个 CDIC 的条目
        var dict = new List<(byte[] data, bool needsDecode)>();
        long entriesTotal = 0;
        for (int idx = 0; idx < cdicDatas.Count; idx++)
        {
            var cdic = cdicDatas[idx];
            if (cdic.Length < 16 || PalmDB.U32(cdic, 0) != 0x43444943) // "CDIC"
            {
                throw EbookParseException.UnsupportedFormat($"HUFF/CDIC 压缩：CDIC[{idx}] 记录非法");
            }
            ulong entryCount = PalmDB.U32(cdic, 8) ?? throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：CDIC 头读取失败");
            ulong codeBits = PalmDB.U32(cdic, 12) ?? throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：CDIC 头读取失败");

            // 第一个 CDIC 的条目总数告诉我们整体词典大小。
            if (idx == 0)
            {
                // Only the first CDIC's count sets the dictionary size; later headers' counts are
                // read but not used.
                entriesTotal = (long)entryCount;
            }
            long thisCount = SmartShiftLeft1((long)codeBits);
            long wanted = System.Math.Max(0, entriesTotal - dict.Count);
            // With a total of 300 and 8 code bits, the first CDIC supplies 256 entries and the
            // second supplies 44.
            long take = System.Math.Min(thisCount, wanted);

            for (long i = 0; i < take; i++)
            {
                // 该条目的偏移表位于 16 + 2*i
                ushort entOff = PalmDB.U16(cdic, 16 + i * 2) ?? throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：CDIC 偏移表读取失败");
                // Offsets are relative to the end of the 16-byte header.
                long p = 16 + entOff;
                ushort slen = PalmDB.U16(cdic, p) ?? throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：短语长度读取失败");
                long len = slen & 0x7FFF;
                // The top bit is a flag, so a phrase is at most 0x7FFF bytes long.
                bool needsDecode = (slen & 0x8000) == 0; // 最高位 0 = 短语仍需自身解码；1 = 已是原文
                long bs = p + 2;
                if (bs < 0 || bs + len > cdic.Length)
                {
                    throw EbookParseException.UnsupportedFormat("HUFF/CDIC 压缩：短语数据越界");
                }
                var phrase = new byte[len];
                Array.Copy(cdic, bs, phrase, 0, len);
                dict.Add((phrase, needsDecode));
            }
        }
        _dict1 = dict1;
        _mincode = mincode;
        _maxcode = maxcode;
        _dictionary = dict;
    }

    /// <summary>把一个 HUFF/CDIC 压缩区块的字节解压为原始字节。</summary>
    public byte[] Decompress(byte[] input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var outBytes = new List<byte>(input.Length);
        // Starts at depth 0; nested phrase expansion raises the depth.
        DecodeInto(outBytes, input, depth: 0);
        return outBytes.ToArray();
    }

    private void DecodeInto(List<byte> outBytes, byte[] input, int depth)
    {
        // 深度限制，避免循环词典引用造成失控。
        if (depth > 32)
        {
            // Past the limit the phrase just contributes nothing, so the output is shorter but no
            // error is raised.
            return;
        }
        if (input.Length == 0)
        {
            return;
        }

        // pad8：在数据后面额外追加 8 字节 0，避免越界读时崩溃。
        int bitsLeft = input.Length * 8;
        byte[] bytes = new byte[input.Length + 8];

        // 从 bytes[q] 读取 8 字节，大端序。
        ulong Word(int q)
        {
            ulong v = 0;
            for (int k = 0; k < 8; k++)
            {
                v = (v << 8) | bytes[q + k];
            }
            return v;
        }

        // The copy leaves the 8 extra bytes zero, so Word can read past the real data near its
        // end.
        Array.Copy(input, bytes, input.Length);
        // bytes 默认全为 0；余下 pad 会维持该值。

        int p = 0;
        // x holds 64 bits from byte p, and n counts the low bits of x lying below the current
        // 32-bit window.
        ulong x = Word(0);
        int n = 32;

        while (true)
        {
            if (n <= 0)
            {
                // After n bits have been used, the window moves on 4 bytes and n grows by 32,
                // keeping the bit position continuous.
                p += 4;
                if (p + 8 > bytes.Length)
                {
                    // 数据耗尽，直接结束。
                    return;
                }
                x = Word(p);
                n += 32;
            }

            // The next 32 bits of the stream, with the current code left-aligned.
            uint code = (uint)(x >> n);
            uint v0 = _dict1[(int)(code >> 24)];
            int codelen = (int)(v0 & 0x1F);
            bool term = (v0 & 0x80) != 0;

            // 长度为 0：dict1 条目非法，终止当前区块解码。
            if (codelen == 0)
            {
                return;
            }

            uint maxcode;
            if (!term)
            {
                // A non-final length is only a lower bound; the length grows until the code is at
                // least that length's mincode.
                while (codelen <= 32 && code < _mincode[codelen])
                {
                    codelen += 1;
                }
                // codelen 超出范围时结束当前区块，让输出短一点即可。
                if (codelen > 32)
                {
                    return;
                }
                maxcode = _maxcode[codelen];
            }
            else
            {
                // A final length takes its maxcode from the lookup entry instead of the per-length
                // table.
                maxcode = (uint)(((ulong)((v0 >> 8) + 1) << (32 - codelen)) - 1);
            }

            n -= codelen;
            bitsLeft -= codelen;
            // Stops once codes would run into the zero padding beyond the real input bits.
            if (bitsLeft < 0)
            {
                return;
            }

            // For L=3, maxcode 0xBFFFFFFF and code 0x50000000, the result is (0xBFFFFFFF -
            // 0x50000000) >> 29 = 3.
            int index = (int)((maxcode - code) >> (32 - codelen));
            if (index < 0 || index >= _dictionary.Count)
            {
                return;
            }

            var (phrase, flag) = _dictionary[index];
            if (flag)
            {
                // 递归词典项：解压并缓存结果，遇到循环项则结束解码。
                if (!_expanding.Add(index))
                {
                    // The index was already being expanded, so decoding stops here instead of
                    // recursing forever.
                    return; // 检测到循环 — 结束。
                }
                var sub = new List<byte>();
                DecodeInto(sub, phrase, depth + 1);
                _expanding.Remove(index);
                var expanded = sub.ToArray();
                // The expanded bytes replace the phrase with its flag cleared, so each phrase is
                // decoded at most once per instance.
                _dictionary[index] = (expanded, false);
                outBytes.AddRange(expanded);
            }
            else
            {
                outBytes.AddRange(phrase);
            }
        }
    }
}
