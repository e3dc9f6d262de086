/*
 * Wraps two methods of the Controller1 D-Bus interface on a given destination and object path.
 * Each method builds its call message through the connection's writer inside a local function and
 * sends it with CallMethodAsync, returning a task that completes when the reply arrives.
 */
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

#nullable enable
namespace Talrovik.Desktop.Platform.DBus;

/// <summary>Proxy for fcitx5's org.fcitx.Fcitx.Controller1 (the two calls the app makes).</summary>
internal sealed class Controller1 : DBusObject
{
    public const string DBusInterfaceName = "org.fcitx.Fcitx.Controller1";

    public Controller1(DBusConnection connection, string destination, ObjectPath path)
        : base(connection, destination, path)
    {
    }

    /// <summary>
    /// Sends DebugInfo with no arguments and completes with the string that the reply reader
    /// extracts.
    /// </summary>
    public Task<string> DebugInfoAsync()
    {
        return this.Connection.CallMethodAsync(CreateMessage(), (m, s) => hx.Read_s(m), this);

        MessageBuffer CreateMessage()
        {
            var writer = this.Connection.GetMessageWriter();
            writer.WriteMethodCallHeader(destination: Destination, path: Path, @interface: DBusInterfaceName, member: "DebugInfo");
            return writer.CreateMessage();
        }
    }

    /// <summary>
    /// Sends OpenX11Connection with one string argument, signature "s", and ignores any reply body.
    /// </summary>
    public Task OpenX11ConnectionAsync(string name)
    {
        return this.Connection.CallMethodAsync(CreateMessage());

        MessageBuffer CreateMessage()
        {
            var writer = this.Connection.GetMessageWriter();
            writer.WriteMethodCallHeader(destination: Destination, path: Path, @interface: DBusInterfaceName,
                signature: "s", member: "OpenX11Connection");
            writer.WriteString(name);
            return writer.CreateMessage();
        }
    }
}
