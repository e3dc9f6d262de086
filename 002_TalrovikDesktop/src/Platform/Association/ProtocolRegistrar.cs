namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 操作系统侧的协议关联注册器。负责把 <c>talrovik://</c> 指向当前可执行文件，
/// 本身<b>不依赖</b>任何协议解析逻辑。
/// </summary>
public interface IProtocolRegistrar
{
    /// <summary>
    /// This is the scheme name without the colon. On Windows it is also the registry subkey under
    /// Software\Classes.
    /// </summary>
    string Scheme { get; }

    /// <summary>检查 <c>talrovik://</c> 关联是否已指向传入的可执行文件。</summary>
    bool IsRegisteredFor(string executablePath);

    /// <summary>把 <c>talrovik://</c> 关联指向指定的可执行文件。</summary>
    /// <param name="executablePath">待写入的可执行文件绝对路径。</param>
    void Register(string executablePath);

    /// <summary>移除 <c>talrovik://</c> 关联。</summary>
    void Unregister();
}

/// <summary>
/// 不支持协议关联的平台上的空实现：始终视为已注册。
/// </summary>
public sealed class NoOpProtocolRegistrar : IProtocolRegistrar
{
    /// <summary>
    /// Reporting "registered" is what stops callers from repeatedly calling Register on platforms
    /// where nothing can be written.
    /// </summary>
    public NoOpProtocolRegistrar(string scheme)
    {
        ArgumentException.ThrowIfNullOrEmpty(scheme);
        Scheme = scheme;
    }

    public string Scheme { get; }
    /// <summary>
    /// This is always true, whatever the path is.
    /// </summary>
    public bool IsRegisteredFor(string executablePath) => true;
    public void Register(string executablePath)
    {
    }

    public void Unregister()
    {
    }
}

/// <summary>
/// 既非 Windows 也非 Linux 平台的种子文件关联空实现。
/// </summary>
public sealed class NoOpFileAssociationRegistrar : IFileAssociationRegistrar
{
    /// <summary>
    /// The extension is stored only so that Extension reports it. Register and Relinquish write
    /// nothing.
    /// </summary>
    public NoOpFileAssociationRegistrar(string extension)
    {
        ArgumentException.ThrowIfNullOrEmpty(extension);
        Extension = extension;
    }

    public string Extension { get; }

    public FileAssociationStatus GetStatus() => FileAssociationStatus.Unsupported;

    public void Register(string executablePath)
    {
    }

    public void Relinquish()
    {
    }
}
