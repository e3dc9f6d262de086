// Server side of the ec115 stand-in (stubs/ec115/ec115.c): the same own plain cipher (bytes XOR a
// xorshift64* key stream seeded by FNV-1a), so the library's RealEc115Codec / RealM115Codec calls
// (encrypted /files/download, upload init and its token) work end to end. Not any real algorithm.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace CloudServer;

public static class Crypto
{
    private const ulong Fnv0 = 14695981039346656037UL;

    private static ulong Fnv(ulong h, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) h = (h ^ b) * 1099511628211UL;
        return h;
    }

    private static byte[] Xor(ulong seed, ReadOnlySpan<byte> input)
    {
        ulong s = seed == 0 ? 1 : seed, k = 0;
        var output = new byte[input.Length];
        for (var i = 0; i < input.Length; i++)
        {
            if (i % 8 == 0)
            {
                s ^= s >> 12; s ^= s << 25; s ^= s >> 27;
                k = s * 2685821657736338717UL;
            }
            output[i] = (byte)(input[i] ^ (byte)(k >> (8 * (i % 8))));
        }
        return output;
    }

    /// <summary>M115 text layer: base64 of (key length, key, masked bytes); key = the client's key1.</summary>
    public static string M115Encode(byte[] plain, string key1)
    {
        var key = Encoding.UTF8.GetBytes(key1);
        return Convert.ToBase64String([(byte)key.Length, .. key, .. Xor(Fnv(Fnv0, key), plain)]);
    }

    /// <summary>The plain bytes and the key an M115 text carries.</summary>
    public static (byte[] Plain, string Key) M115Open(string text)
    {
        var bytes = Convert.FromBase64String(text);
        var key = bytes.AsSpan(1, bytes[0]);
        return (Xor(Fnv(Fnv0, key), bytes.AsSpan(1 + bytes[0])), Encoding.UTF8.GetString(key));
    }

    public static byte[] M115Decode(string text, string key1) => M115Open(text).Plain;

    /// <summary>EC115 body: "EC" + 8-byte nonce + masked bytes. Null when not such a body.</summary>
    public static byte[]? Ec115Decode(byte[] body) =>
        body.Length >= 10 && body[0] == 'E' && body[1] == 'C' ? Xor(Fnv(Fnv0, body.AsSpan(2, 8)), body.AsSpan(10)) : null;

    public static byte[] Ec115Encode(byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(8);
        return [(byte)'E', (byte)'C', .. nonce, .. Xor(Fnv(Fnv0, nonce), plain)];
    }

    /// <summary>Whether k_ec belongs to this body and user (hex uid "-" hex check).</summary>
    public static bool Ec115TokenMatches(string token, byte[] body, long userId)
    {
        Span<byte> uid = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(uid, (uint)userId);
        return body.Length >= 10 && token == $"{(uint)userId:x8}-{Fnv(Fnv(Fnv0, uid), body.AsSpan(2, 8)):x16}";
    }

    /// <summary>The upload token ec115_get_token gives (32 hex digits).</summary>
    public static string UploadToken(long userId, long timestamp, long size, string sha1, string sha2, string appVersion)
    {
        var head = new byte[20];
        BinaryPrimitives.WriteUInt32LittleEndian(head, (uint)userId);
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(4), timestamp);
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(12), size);
        var h = Fnv(Fnv0, head);
        foreach (var part in new[] { sha1, sha2, appVersion }) h = Fnv(h, Encoding.UTF8.GetBytes(part));
        return $"{h:x16}{Fnv(h, "token"u8):x16}";
    }
}
