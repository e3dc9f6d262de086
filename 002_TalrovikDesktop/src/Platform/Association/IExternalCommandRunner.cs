namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 执行平台注册命令。
/// </summary>
/// <remarks>
/// 参数以列表形式传入，每一项作为独立 argv 项；
/// 退出码、输出或启动错误统一写成 <see cref="ExternalCommandResult"/>，测试无需真的调用桌面命令。
/// </remarks>
public interface IExternalCommandRunner
{
    /// <summary>
    /// Each list item is passed as its own argv entry, so an item that contains spaces must not be
    /// quoted by the caller.
    /// </summary>
    ExternalCommandResult Run(string fileName, params IReadOnlyList<string> arguments);
}
