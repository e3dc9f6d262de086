/* Stand-in for the transport cipher library that Crypto/CryptoNativeLoader.cs loads (libec115).
 * The real library is not in the repository. This one has the same exports and signatures but its
 * own plain cipher: bytes XOR a key stream (xorshift64* seeded by FNV-1a of a key); the text layer
 * (m115) is base64 and carries its key. Not a copy of any real algorithm. The stub server (stubs/CloudServer/Crypto.cs)
 * does the other side. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define EC_HEAD 10 /* "EC" + 8-byte nonce */

static uint64_t fnv(uint64_t h, const void *p, size_t n)
{
    const unsigned char *b = p;
    for (size_t i = 0; i < n; i++) { h ^= b[i]; h *= 1099511628211ULL; }
    return h;
}
#define FNV0 14695981039346656037ULL

typedef struct { uint64_t s, k; size_t i; } stream;

static stream stream_new(uint64_t seed) { stream st = { seed ? seed : 1, 0, 0 }; return st; }

static unsigned char stream_next(stream *st)
{
    if (st->i % 8 == 0) {
        st->s ^= st->s >> 12; st->s ^= st->s << 25; st->s ^= st->s >> 27;
        st->k = st->s * 2685821657736338717ULL;
    }
    return (unsigned char)(st->k >> (8 * (st->i++ % 8)));
}

static void xor_stream(uint64_t seed, const unsigned char *in, unsigned char *out, size_t n)
{
    stream st = stream_new(seed);
    for (size_t i = 0; i < n; i++) out[i] = in[i] ^ stream_next(&st);
}

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static int b64val(unsigned char c)
{
    const char *p = c ? strchr(B64, c) : NULL;
    return p ? (int)(p - B64) : -1;
}

static uint64_t counter;

EXPORT int ec115_init(void) { counter = (uint64_t)time(NULL); return 0; }
EXPORT int m115_edinit(void) { return 0; }

EXPORT int ec115_encode_len(int inlen) { return inlen + EC_HEAD; }

/* body = "EC" nonce(8) xor(in, stream(fnv(nonce))); token = hex(uid) "-" hex(fnv(uid, nonce)) */
EXPORT int ec115_encode(uint32_t uid, const unsigned char *in, int inlen, unsigned char *out, int *outlen,
                        char *token, int *tokenlen)
{
    if (inlen < 0 || *outlen < inlen + EC_HEAD || *tokenlen < 25) return -1;
    uint64_t nonce = fnv(FNV0, &counter, sizeof counter) ^ (uint64_t)clock();
    counter++;
    out[0] = 'E'; out[1] = 'C';
    for (int i = 0; i < 8; i++) out[2 + i] = (unsigned char)(nonce >> (8 * i));
    xor_stream(fnv(FNV0, out + 2, 8), in, out + EC_HEAD, (size_t)inlen);
    *outlen = inlen + EC_HEAD;
    unsigned char ub[4] = { uid, uid >> 8, uid >> 16, uid >> 24 };
    uint64_t check = fnv(fnv(FNV0, ub, 4), out + 2, 8);
    static const char hex[] = "0123456789abcdef";
    int n = 0;
    for (int i = 7; i >= 0; i--) token[n++] = hex[(uid >> (4 * i)) & 15];
    token[n++] = '-';
    for (int i = 15; i >= 0; i--) token[n++] = hex[(check >> (4 * i)) & 15];
    *tokenlen = n;
    return 0;
}

EXPORT int ec115_decode_len(const unsigned char *in, int len)
{
    return (len >= EC_HEAD && in[0] == 'E' && in[1] == 'C') ? len - EC_HEAD : -1;
}

EXPORT int ec115_decode(const unsigned char *in, int inlen, unsigned char *out, int *outlen)
{
    int n = ec115_decode_len(in, inlen);
    if (n < 0) return -1;
    if (*outlen < n) return -2;
    xor_stream(fnv(FNV0, in + 2, 8), in + EC_HEAD, out, (size_t)n);
    *outlen = n;
    return 0;
}

/* 32 hex digits: two FNV-1a hashes over the fields. */
EXPORT int ec115_get_token(uint32_t uid, int64_t ts, int64_t size, const unsigned char *sha1, int slen,
                           const unsigned char *sha2, int slen2, const unsigned char *appver, int applen,
                           char *token, int *tokenlen)
{
    if (*tokenlen < 32 || slen < 0 || slen2 < 0 || applen < 0) return -1;
    unsigned char head[20];
    for (int i = 0; i < 4; i++) head[i] = (unsigned char)(uid >> (8 * i));
    for (int i = 0; i < 8; i++) head[4 + i] = (unsigned char)((uint64_t)ts >> (8 * i));
    for (int i = 0; i < 8; i++) head[12 + i] = (unsigned char)((uint64_t)size >> (8 * i));
    uint64_t h = fnv(FNV0, head, 20);
    h = fnv(h, sha1, (size_t)slen); h = fnv(h, sha2, (size_t)slen2); h = fnv(h, appver, (size_t)applen);
    uint64_t parts[2] = { h, fnv(h, "token", 5) };
    static const char hex[] = "0123456789abcdef";
    for (int p = 0; p < 2; p++)
        for (int i = 0; i < 16; i++) token[p * 16 + i] = hex[(parts[p] >> (60 - 4 * i)) & 15];
    *tokenlen = 32;
    return 0;
}

/* m115: text = base64(key length, key, xor(in, stream(fnv(key)))); the key (key1 up to NUL) travels with the
   text, so the other side decodes without knowing it in advance. */
static uint32_t b64_encode(const unsigned char *in, uint32_t n, unsigned char *out)
{
    uint32_t o = 0;
    for (uint32_t i = 0; i < n; i += 3) {
        uint32_t k = n - i < 3 ? n - i : 3, v = 0;
        for (uint32_t j = 0; j < 3; j++) v = v << 8 | (j < k ? in[i + j] : 0);
        out[o++] = B64[v >> 18 & 63]; out[o++] = B64[v >> 12 & 63];
        out[o++] = k > 1 ? B64[v >> 6 & 63] : '=';
        out[o++] = k > 2 ? B64[v & 63] : '=';
    }
    return o;
}

static int b64_decode(const unsigned char *in, uint32_t n, unsigned char *out, uint32_t cap, uint32_t *len)
{
    uint32_t o = 0;
    if (n % 4) return -1;
    for (uint32_t i = 0; i < n; i += 4) {
        uint32_t v = 0, k = 3;
        for (uint32_t j = 0; j < 4; j++) {
            int d = b64val(in[i + j]);
            if (in[i + j] == '=' && i + 4 == n && j >= 2) { d = 0; k--; }
            else if (d < 0) return -1;
            v = v << 6 | (uint32_t)d;
        }
        if (o + k > cap) return -2;
        for (uint32_t j = 0; j < k; j++) out[o++] = (unsigned char)(v >> (16 - 8 * j));
    }
    *len = o;
    return 0;
}

EXPORT int m115_encodex(const unsigned char *in, uint32_t inlen, unsigned char *out, uint32_t *outlen,
                        const unsigned char *key1, const unsigned char *key2)
{
    (void)key2;
    size_t klen = strlen((const char *)key1);
    if (klen > 255) return -1;
    uint32_t n = 1 + (uint32_t)klen + inlen;
    if (*outlen < (n + 2) / 3 * 4) return -1;
    unsigned char *buf = malloc(n);
    if (!buf) return -3;
    buf[0] = (unsigned char)klen;
    memcpy(buf + 1, key1, klen);
    xor_stream(fnv(FNV0, key1, klen), in, buf + 1 + klen, inlen);
    *outlen = b64_encode(buf, n, out);
    free(buf);
    return 0;
}

EXPORT int m115_decodex(const unsigned char *in, uint32_t inlen, unsigned char *out, uint32_t *outlen,
                        const unsigned char *keyin, unsigned char *keyout)
{
    (void)keyin; (void)keyout;
    uint32_t n = 0;
    unsigned char *buf = malloc(inlen / 4 * 3 + 1);
    if (!buf) return -3;
    int rc = b64_decode(in, inlen, buf, inlen / 4 * 3 + 1, &n);
    if (rc == 0 && (n < 1 || n < 1u + buf[0])) rc = -1;
    if (rc == 0 && n - 1 - buf[0] > *outlen) rc = -2;
    if (rc == 0) {
        uint32_t klen = buf[0];
        xor_stream(fnv(FNV0, buf + 1, klen), buf + 1 + klen, out, n - 1 - klen);
        *outlen = n - 1 - klen;
    }
    free(buf);
    return rc;
}
