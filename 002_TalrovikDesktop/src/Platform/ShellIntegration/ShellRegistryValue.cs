namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// 当前用户 Shell 注册表中的一个值。它是后端无关的纯数据：调用方决定如何
/// 写出它，平台外的测试也可以直接断言生成的命令行与图标路径。
/// </summary>
public sealed record ShellRegistryValue(string SubKeyPath, string ValueName, string Value);
