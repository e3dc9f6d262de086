namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 云下载链接协议（<c>magnet</c>/<c>ed2k</c>/<c>thunder</c>）关联登记的注册器。
/// <para>
/// 与 <see cref="IFileAssociationRegistrar"/>（扩展名关联）对应：
/// 这是<b>协议关联</b>（URL scheme association）。
/// </para>
/// </summary>
public interface IUrlSchemeAssociationRegistrar
{
    /// <summary>小写协议名（不含冒号），取值见 <see cref="DownloadLinkScheme"/>。</summary>
    string Scheme { get; }

    /// <summary>
    /// 返回该协议当前的默认打开方式状态。
    /// 无法可信判定时退回 <see cref="FileAssociationStatus.NotDefault"/>。
    /// </summary>
    FileAssociationStatus GetStatus();

    /// <summary>注册本程序为该协议的默认打开方式。</summary>
    void Register(string executablePath);

    /// <summary>
    /// 放弃协议关联登记。<b>只有</b>本机登记当前仍是默认打开方式时才还原协议 —— 先前已备案的
    /// 打开方式恢复，没有则删除我们自行登记的值（绝不触碰<b>别的</b>应用登记的协议）。
    /// </summary>
    void Relinquish();
}

/// <summary>
/// 既非 Windows 也非 Linux 平台的协议关联空实现。
/// </summary>
public sealed class NoOpUrlSchemeAssociationRegistrar : IUrlSchemeAssociationRegistrar
{
    /// <summary>
    /// Unsupported is reported so the settings layer can tell a platform with no association
    /// support apart from "not default".
    /// </summary>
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
