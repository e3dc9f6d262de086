namespace Zalbelor.Net.Networking;

/// <summary>
/// 会话持久化横切接口：LoginSession 导出/导入用。具体实现（如 SQLite）由宿主提供。
/// </summary>
public interface ISessionStorage
{
    /// <summary>
    /// Returns null when nothing has been saved; callers must treat null as no session.
    /// </summary>
    byte[]? Load();
    void Save(byte[] data);
    void Clear();
}
