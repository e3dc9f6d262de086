/*
 * Subscribes to the UpdateClientSideUI signal of an org.fcitx.Fcitx.InputContext1 object on D-Bus
 * and turns each signal body into a tuple. All four WatchUpdateClientSideUIAsync overloads end in
 * Connection.WatchSignalAsync. The two handler-only overloads forward to the Notification-level
 * ones, which attach hx.Read_arsiziarsizarsizarssziibb as the body reader. That reader pulls every
 * field from one sequential body reader, so field order is fixed. ObjectFactory builds proxies
 * from a DBusService's connection and name.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

#nullable enable
namespace Talrovik.Desktop.Platform.DBus;

internal sealed class InputContext1 : DBusObject
{
    public const string DBusInterfaceName = "org.fcitx.Fcitx.InputContext1";

    public InputContext1(DBusConnection connection, string destination, ObjectPath path)
        : base(connection, destination, path)
    {
    }

    /// <summary>
    /// The caller's handler is passed as the state argument. The lambda casts n.State back to the
    /// handler type and calls it with n.Value only, so the rest of the Notification is not seen.
    /// Flags are always ObserverFlags.None here.
    /// </summary>
    public ValueTask<IDisposable> WatchUpdateClientSideUIAsync(
        Action<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )> handler,
        bool emitOnCapturedContext = true)
    {
        return this.WatchUpdateClientSideUIAsync((Action<Notification<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>>) (n => ((Action<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>) n.State!)(n.Value)), ObserverFlags.None, emitOnCapturedContext, (object) handler);
    }

    /// <summary>
    /// Same forwarding as the Action overload, except the handler returns a ValueTask. That task is
    /// handed back through the Notification-level overload.
    /// </summary>
    public ValueTask<IDisposable> WatchUpdateClientSideUIAsync(
        Func<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) ), ValueTask> handler,
        bool emitOnCapturedContext = true)
    {
        return this.WatchUpdateClientSideUIAsync((Func<Notification<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>, ValueTask>) (n => ((Func<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) ), ValueTask>) n.State!)(n.Value)), ObserverFlags.None, emitOnCapturedContext, (object) handler);
    }

    public ValueTask<IDisposable> WatchUpdateClientSideUIAsync(
        Action<Notification<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>> handler,
        ObserverFlags flags,
        bool emitOnCapturedContext = true,
        object? state = null)
    {
        // Each matching signal body is decoded by hx.Read_arsiziarsizarsizarssziibb. The reader
        // lambda ignores its second parameter.
        return this.Connection.WatchSignalAsync<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>(this.Destination, this.Path, DBusInterfaceName, "UpdateClientSideUI", new MessageValueReader<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>((m, s) => hx.Read_arsiziarsizarsizarssziibb(m)), handler, flags, emitOnCapturedContext, state);
    }

    public ValueTask<IDisposable> WatchUpdateClientSideUIAsync(
        Func<Notification<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>, ValueTask> handler,
        ObserverFlags flags,
        bool emitOnCapturedContext = true,
        object? state = null)
    {
        return this.Connection.WatchSignalAsync<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>(this.Destination, this.Path, DBusInterfaceName, "UpdateClientSideUI", new MessageValueReader<((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )>((m, s) => hx.Read_arsiziarsizarsizarssziibb(m)), handler, flags, emitOnCapturedContext, state);
    }
}

internal static class ObjectFactory
{
    /// <summary>
    /// Extension helpers that use the service's Name as the D-Bus destination and reuse its
    /// connection.
    /// </summary>
    public static Controller1 CreateController1(
        this DBusService service,
        ObjectPath path)
    {
        return new Controller1(service.Connection, service.Name, path);
    }

    public static InputContext1 CreateInputContext1(
        this DBusService service,
        ObjectPath path)
    {
        return new InputContext1(service.Connection, service.Name, path);
    }

}

internal static class hx
{
    /// <summary>
    /// Reads one string from the start of the message body.
    /// </summary>
    public static string Read_s(Message message)
    {
        return message.GetBodyReader().ReadString();
    }

    public static ((string, int)[], int, (string, int)[], (string, int)[], (string, string)[], int, int, (bool, bool) )
        Read_arsiziarsizarsizarssziibb(Message message)
    {
        // The body reader moves forward only. Fields must be read in exactly this sequence,
        // because reading one early or late would misalign every value after it.
        Reader reader = message.GetBodyReader();
        (string, int)[] preedit = reader.Read_arsiz();
        int cursorPos = reader.ReadInt32();
        (string, int)[] auxUp = reader.Read_arsiz();
        (string, int)[] auxDown = reader.Read_arsiz();
        (string, string)[] candidates = reader.Read_arssz();
        int candidateIndex = reader.ReadInt32();
        int layoutHint = reader.ReadInt32();
        // The two trailing booleans are returned nested as a pair in the last tuple slot, not as
        // two separate slots.
        bool hasPrev = reader.ReadBool();
        bool hasNext = reader.ReadBool();
        return (preedit, cursorPos, auxUp, auxDown, candidates, candidateIndex, layoutHint, (hasPrev, hasNext));
    }

    public static (string, int)[] Read_arsiz(this ref Reader reader)
    {
        // Collects elements until HasNext reports the array's end. An empty array gives an empty
        // result.
        var list = new System.Collections.Generic.List<(string, int)>();
        ArrayEnd start = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(start))
            list.Add(reader.Read_rsiz());
        return list.ToArray();
    }

    public static (string, int) Read_rsiz(this ref Reader reader)
    {
        // D-Bus aligns each struct to an 8-byte boundary, so the reader is aligned before the
        // string and the int32 are read.
        reader.AlignStruct();
        return (reader.ReadString(), reader.ReadInt32());
    }

    public static (string, string)[] Read_arssz(this ref Reader reader)
    {
        var list = new System.Collections.Generic.List<(string, string)>();
        // Same loop as Read_arsiz, but each struct element holds two strings.
        ArrayEnd start = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(start))
            list.Add(reader.Read_rssz());
        return list.ToArray();
    }

    public static (string, string) Read_rssz(this ref Reader reader)
    {
        reader.AlignStruct();
        return (reader.ReadString(), reader.ReadString());
    }
}
