/*
 * Keeps a single session byte array in memory, with every read, write and clear done under one
 * lock.
 */
namespace Zalbelor.Net.Networking;

/// <summary>会话仅存于当前进程内存，不落盘。</summary>
public sealed class InMemorySessionStorage : ISessionStorage
{
    private readonly System.Threading.Lock _lock = new();
    private byte[]? _data;

    public byte[]? Load()
    {
        lock (_lock)
        {
            return _data;
        }
    }

    public void Save(byte[] data)
    {
        lock (_lock)
        {
            // The array is stored by reference, not copied.
            _data = data;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _data = null;
        }
    }
}
