/*
 * Builds D-Bus method-call messages in managed code and sends them over a Unix domain socket
 * without a native D-Bus library. DBusMessageWriter appends little-endian values to a growing byte
 * list and pads each value to its wire alignment, measured from the writer's own first byte.
 * BuildMethodCall writes the body and the header with separate writers and then joins them.
 * DBusSessionBus resolves endpoints from the session bus address or a per-user default and tries
 * them in order. For each endpoint it runs the SASL EXTERNAL handshake, then Hello, before
 * returning; later sends go through SendMethodCall with an incrementing serial and the no-reply
 * flag.
 */
using System.Collections;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Platform.Notifications.Linux;

/// <summary>
/// 纯 .NET 最小 DBus 消息写入器：不依赖 libdbus，按 little-endian 编码 method call 消息。
/// </summary>
public sealed class DBusMessageWriter
{
    public const byte LittleEndian = (byte)'l';
    public const byte MessageTypeMethodCall = 1;
    public const byte ProtocolVersion = 1;
    /// <summary>
    /// This bit goes in the flags byte, and BuildMethodCall sets it only when noReplyExpected is
    /// true.
    /// </summary>
    public const byte FlagNoReplyExpected = 0x1;

    // Header field codes
    private const byte FieldPath = 1;
    private const byte FieldInterface = 2;
    private const byte FieldMember = 3;
    private const byte FieldDestination = 6;
    /// <summary>
    /// The signature field is written only when a body signature is given, so a call without a body
    /// carries just path, interface, member and destination.
    /// </summary>
    private const byte FieldSignature = 8;

    /// <summary>
    /// Align measures offsets from the start of this list, not from the start of the final message.
    /// A body writer therefore relies on the header being padded to 8 bytes before the body.
    /// </summary>
    private readonly List<byte> _buffer = [];

    public int Position => _buffer.Count;

    public byte[] ToArray() => [.. _buffer];

    /// <summary>
    /// Pads with zero bytes up to the next multiple of alignment. For example, with 5 bytes written
    /// and alignment 4, mod is 1 and three zeros bring the count to 8. The alignment must be
    /// positive.
    /// </summary>
    public void Align(int alignment)
    {
        var mod = _buffer.Count % alignment;
        if (mod == 0) return;
        for (var i = mod; i < alignment; i++) _buffer.Add(0);
    }

    public void WriteByte(byte value) => _buffer.Add(value);

    public void WriteUInt32(uint value)
    {
        // 32-bit values must start on a multiple of 4, so each one is padded first.
        Align(4);
        Span<byte> tmp = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(tmp, value);
        _buffer.AddRange(tmp);
    }

    public void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

    public void WriteBoolean(bool value) => WriteUInt32(value ? 1u : 0u);

    /// <summary>
    /// Writes a 4-byte length counting UTF-8 bytes, not chars, then the bytes, then a NUL that the
    /// length does not count. For example, "é" gets length 2. Null is written as an empty string.
    /// </summary>
    public void WriteString(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value ?? "");
        WriteUInt32((uint)bytes.Length);
        _buffer.AddRange(bytes);
        _buffer.Add(0);
    }

    /// <summary>
    /// Unlike a string, the length is a single unaligned byte, so the signature must be at most 255
    /// bytes.
    /// </summary>
    public void WriteSignature(string signature)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(signature ?? "");
        _buffer.Add((byte)bytes.Length);
        _buffer.AddRange(bytes);
        _buffer.Add(0);
    }

    /// <summary>
    /// Reserves four bytes for the length, pads to the element alignment, and runs writeElements.
    /// It then patches the length, counted from contentStart, so the padding after the length field
    /// is excluded.
    /// </summary>
    public void WriteArray(int elementAlignment, Action<DBusMessageWriter> writeElements)
    {
        ArgumentNullException.ThrowIfNull(writeElements);
        Align(4);
        var count = _buffer.Count;
        _buffer.AddRange([0, 0, 0, 0]); // placeholder length
        Align(elementAlignment);
        var contentStart = _buffer.Count;
        writeElements(this);
        var length = _buffer.Count - contentStart;
        Span<byte> len = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(len, (uint)length);
        // count is the position just after the 4-byte alignment, so these four bytes are exactly
        // the placeholder.
        for (var i = 0; i < 4; i++) _buffer[count + i] = len[i];
    }

    /// <summary>
    /// No alignment is applied here: the signature has none, and the value writer aligns its own
    /// value.
    /// </summary>
    public void WriteVariant(string signature, Action<DBusMessageWriter> writeValue)
    {
        ArgumentNullException.ThrowIfNull(writeValue);
        WriteSignature(signature);
        writeValue(this);
    }

    /// <summary>
    /// Dict entries are structs and start on an 8-byte boundary; each value is always wrapped in a
    /// variant.
    /// </summary>
    public void WriteDictEntry(string key, string valueSignature, Action<DBusMessageWriter> writeValue)
    {
        Align(8);
        WriteString(key);
        WriteVariant(valueSignature, writeValue);
    }

    /// <summary>
    /// The body is serialized first because its byte length goes into the fixed header at offset 4.
    /// </summary>
    public static byte[] BuildMethodCall(
        uint serial,
        string path,
        string iface,
        string member,
        string destination,
        string? bodySignature,
        Action<DBusMessageWriter>? writeBody,
        bool noReplyExpected)
    {
        var bodyBytes = Array.Empty<byte>();
        // A body is built only when both a signature and a body writer are supplied; otherwise the
        // body length written is 0.
        if (!string.IsNullOrEmpty(bodySignature) && writeBody != null)
        {
            var body = new DBusMessageWriter();
            writeBody(body);
            bodyBytes = body.ToArray();
        }

        var header = new DBusMessageWriter();
        header.WriteByte(LittleEndian);
        header.WriteByte(MessageTypeMethodCall);
        header.WriteByte(noReplyExpected ? FlagNoReplyExpected : (byte)0);
        header.WriteByte(ProtocolVersion);
        // Endianness, type, flags and version fill bytes 0 to 3, so the length and serial land at
        // offsets 4 and 8 without padding, and the field array starts at 12.
        header.WriteUInt32((uint)bodyBytes.Length);
        header.WriteUInt32(serial);
        header.WriteArray(8, aw =>
        {
            WriteHeaderField(aw, FieldPath, "o", path);
            WriteHeaderField(aw, FieldInterface, "s", iface);
            WriteHeaderField(aw, FieldMember, "s", member);
            WriteHeaderField(aw, FieldDestination, "s", destination);
            if (!string.IsNullOrEmpty(bodySignature))
            {
                aw.Align(8); // struct/field_name 对齐
                aw.WriteByte(FieldSignature);
                // The signature field's variant has type g, so its value is written as a
                // one-byte-length signature, not as a string.
                aw.WriteVariant("g", vw => vw.WriteSignature(bodySignature));
            }
        });
        // Pads the header to a multiple of 8 so the body starts on an 8-byte boundary, which
        // matches the body writer's zero-based alignment.
        header.Align(8);

        var headerBytes = header.ToArray();
        var message = new byte[headerBytes.Length + bodyBytes.Length];
        headerBytes.CopyTo(message, 0);
        bodyBytes.CopyTo(message, headerBytes.Length);
        return message;
    }

    private static void WriteHeaderField(DBusMessageWriter w, byte code, string signature, string value)
    {
        w.Align(8); // header field 是 struct：须先 8 字节对齐
        w.WriteByte(code);
        // Both o and s serialize as length-prefixed strings, so one string writer serves the path
        // and the names.
        w.WriteVariant(signature, vw => vw.WriteString(value));
    }
}

/// <summary>
/// DBus 会话总线客户端：socket + SASL EXTERNAL + Hello。
/// DBus socket 连接字符串来自 DBUS_SESSION_BUS_ADDRESS，fallback
/// /run/user/$uid/bus。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class DBusSessionBus : IDisposable
{
    private readonly Socket _socket;
    /// <summary>
    /// The serial is incremented before each send, so Hello, the first message, goes out as serial
    /// 1 and no message uses 0.
    /// </summary>
    private uint _serial;

    /// <summary>
    /// The effective uid serves as the SASL EXTERNAL identity and also builds the default socket
    /// path.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEuid();

    private DBusSessionBus(Socket socket)
    {
        _socket = socket;
    }

    /// <summary>
    /// Returns the first endpoint that connects, authenticates and accepts Hello. Socket, IO and
    /// DBusUnavailableException failures move on to the next endpoint; other exception types
    /// propagate.
    /// </summary>
    public static DBusSessionBus Connect(TimeSpan timeout)
    {
        var endpoints = ResolveEndpoints().ToList();
        if (endpoints.Count == 0)
        {
            throw new DBusUnavailableException("未找到会话总线地址（DBUS_SESSION_BUS_ADDRESS 未设置且默认路径不存在）");
        }

        Exception? last = null;
        foreach (var endpoint in endpoints)
        {
            Socket? socket = null;
            try
            {
                // These timeouts apply to each blocking Send and Receive, including the
                // single-byte reads during the handshake.
                socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
                {
                    SendTimeout = (int)timeout.TotalMilliseconds,
                    ReceiveTimeout = (int)timeout.TotalMilliseconds,
                };
                socket.Connect(endpoint);
                var bus = new DBusSessionBus(socket);
                bus.Authenticate();
                bus.SayHello();
                return bus;
            }
            catch (Exception ex) when (
                ex is SocketException or IOException or DBusUnavailableException)
            {
                // The failed socket is disposed before the next endpoint is tried, and only the
                // most recent error is kept as the inner exception.
                socket?.Dispose();
                last = ex;
            }
        }

        // At least one endpoint exists here, and each one that fell through set last.
        throw new DBusUnavailableException("会话总线连接失败", last!);
    }

    public void SendMethodCall(
        string path,
        string iface,
        string member,
        string destination,
        string? bodySignature,
        Action<DBusMessageWriter>? writeBody)
    {
        var serial = ++_serial;
        var message = DBusMessageWriter.BuildMethodCall(
            serial, path, iface, member, destination,
            bodySignature, writeBody, noReplyExpected: true);
        SendAll(message);
    }

    public void Dispose() => _socket.Dispose();

    private void Authenticate()
    {
        // D-Bus requires a single NUL byte before any SASL command.
        SendAll([0]);
        var uid = GetEuid().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The uid is sent as decimal text, hex-encoded byte by byte: uid 1000 becomes the ASCII
        // "1000", then "31303030".
        var uidHex = Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(uid));
        SendAll(System.Text.Encoding.ASCII.GetBytes($"AUTH EXTERNAL {uidHex}\r\n"));

        var response = ReadLine();
        // Any reply not starting with OK, such as REJECTED, aborts the endpoint. BEGIN then
        // switches the stream to binary messages.
        if (!response.StartsWith("OK", StringComparison.Ordinal))
        {
            throw new DBusUnavailableException($"SASL EXTERNAL 被拒：{response}");
        }

        SendAll("BEGIN\r\n"u8.ToArray());
    }

    private void SayHello()
    {
        // Hello must be the first message after BEGIN, and it takes no body.
        SendMethodCall(
            "/org/freedesktop/DBus", "org.freedesktop.DBus", "Hello",
            "org.freedesktop.DBus", null, null);
    }

    private void SendAll(byte[] data)
    {
        var offset = 0;
        // Send may accept only part of the buffer, so the loop resumes from the returned offset
        // until every byte is written.
        while (offset < data.Length)
        {
            var sent = _socket.Send(data, offset, data.Length - offset, SocketFlags.None);
            if (sent <= 0)
            {
                throw new DBusUnavailableException("会话总线连接已断开");
            }
            offset += sent;
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the line end is taken from the socket. CR is
    /// dropped, LF ends the line, and collection stops at 512 characters.
    /// </summary>
    private string ReadLine()
    {
        var bytes = new System.Text.StringBuilder();
        var single = new byte[1];
        while (bytes.Length < 512)
        {
            if (_socket.Receive(single, 0, 1, SocketFlags.None) <= 0)
            {
                throw new DBusUnavailableException("SASL 握手期间连接被关闭");
            }
            if (single[0] == '\n') break;
            if (single[0] != '\r') bytes.Append((char)single[0]);
        }
        return bytes.ToString();
    }

    /// <summary>
    /// Yields endpoints lazily from the semicolon-separated address, using only unix: entries.
    /// path= gives a filesystem socket and abstract= an abstract-namespace socket, marked by a
    /// leading NUL. Other keys, such as guid, are ignored; for example, "unix:path=/tmp/s,guid=ab"
    /// yields /tmp/s.
    /// </summary>
    private static IEnumerable<System.Net.Sockets.UnixDomainSocketEndPoint> ResolveEndpoints()
    {
        var address = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        var found = false;
        foreach (var entry in (address ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!entry.StartsWith("unix:", StringComparison.Ordinal))
            {
                continue; // 仅支持 unix 传输
            }
            foreach (var pair in entry[5..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=', StringComparison.Ordinal);
                if (eq <= 0) continue;
                var key = pair[..eq];
                var value = Unescape(pair[(eq + 1)..]);
                if (value.Length == 0) continue;
                if (key == "path")
                {
                    found = true;
                    yield return new System.Net.Sockets.UnixDomainSocketEndPoint(value);
                }
                else if (key == "abstract")
                {
                    found = true;
                    yield return new System.Net.Sockets.UnixDomainSocketEndPoint("\0" + value);
                }
            }
        }

        // The default path is tried only when the variable produced no path or abstract endpoint.
        if (found)
        {
            yield break;
        }

        var uid = GetEuid().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var defaultPath = $"/run/user/{uid}/bus";
        // The default is also offered when only the per-user runtime directory exists.
        if (File.Exists(defaultPath) || Directory.Exists(Path.GetDirectoryName(defaultPath)))
        {
            yield return new System.Net.Sockets.UnixDomainSocketEndPoint(defaultPath);
        }
    }

    /// <summary>
    /// Turns %XX escapes into raw bytes and copies other characters as single bytes, then decodes
    /// the result as UTF-8; for example, "a%2Cb" becomes "a,b".
    /// </summary>
    private static string Unescape(string value)
    {
        if (!value.Contains('%', StringComparison.Ordinal)) return value;
        var bytes = new List<byte>(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '%' && i + 2 < value.Length
                && byte.TryParse(value.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var b))
            {
                bytes.Add(b);
                i += 2;
            }
            else
            {
                bytes.Add((byte)value[i]);
            }
        }
        return System.Text.Encoding.UTF8.GetString([.. bytes]);
    }
}

/// <summary>
/// Thrown for every handshake, address and send failure in DBusSessionBus, and used to wrap the
/// last connect error.
/// </summary>
public sealed class DBusUnavailableException : Exception
{
    public DBusUnavailableException(string message) : base(message) { }
    public DBusUnavailableException(string message, Exception inner) : base(message, inner) { }
    public DBusUnavailableException() { }
}
