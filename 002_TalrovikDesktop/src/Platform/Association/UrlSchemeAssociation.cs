/*
 * No-op URL-scheme registrar: it keeps the scheme it was given, reports Unsupported, and ignores
 * register and relinquish calls. Only a null or empty scheme is rejected.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 既非 Windows 也非 Linux 平台的协议关联空实现。
/// </summary>
public sealed class NoOpUrlSchemeAssociationRegistrar : IUrlSchemeAssociationRegistrar
{
    public NoOpUrlSchemeAssociationRegistrar(string scheme)
    {
        ArgumentException.ThrowIfNullOrEmpty(scheme);
        Scheme = scheme;
    }

    public string Scheme { get; }

    public FileAssociationStatus GetStatus() => FileAssociationStatus.Unsupported;

    public void Register(string executablePath)
    {
    }

    public void Relinquish()
    {
    }
}
