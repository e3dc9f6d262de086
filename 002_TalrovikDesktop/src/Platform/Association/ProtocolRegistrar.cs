/*
 * Placeholder registrars for platforms without association support. The protocol one reports every
 * executable as registered, and the file one reports Unsupported. All their register and removal
 * calls do nothing. Both still reject a null or empty scheme or extension.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 不支持协议关联的平台上的空实现：始终视为已注册。
/// </summary>
public sealed class NoOpProtocolRegistrar : IProtocolRegistrar
{
    public NoOpProtocolRegistrar(string scheme)
    {
        ArgumentException.ThrowIfNullOrEmpty(scheme);
        Scheme = scheme;
    }

    public string Scheme { get; }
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
