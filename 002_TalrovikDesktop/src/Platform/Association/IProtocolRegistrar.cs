namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 登記本程式為 <c>talrovik:</c> scheme 的 handler，提供 <see cref="IsRegisteredFor"/> /<see cref="Register"/> /<see cref="Unregister"/> 三個操作。
/// </summary>
public interface IProtocolRegistrar
{
    /// <summary>對應的 URI scheme。</summary>
    string Scheme { get; }

    /// <summary>是否已為 <paramref name="executablePath"/> 完成登記。</summary>
    bool IsRegisteredFor(string executablePath);

    /// <summary>登記為此 scheme 的 handler。</summary>
    void Register(string executablePath);

    /// <summary>撤銷登記。</summary>
    void Unregister();

    /// <summary>尚未登記時才登記。</summary>
    void EnsureRegistered(string executablePath)
    {
        // Register runs only when IsRegisteredFor returns false. The implementation's check
        // therefore decides whether a moved executable is registered again.
        if (!IsRegisteredFor(executablePath))
        {
            Register(executablePath);
        }
    }
}
