/*
 * Supplies the running app's version as a three-part short version plus a build number, either
 * parsed from the assembly version or fixed at 1.0.0 for hosts with no known version.
 */
using System.Reflection;

namespace Talrovik.Desktop.Features.Update;

/// <summary>从程序集信息版本读出的当前版本，例如 "2.3.1.45" → 版本 2.3.1、构建号 45。</summary>
public sealed class AssemblyAppVersionInfo : IAppVersionInfo
{
    public static AssemblyAppVersionInfo Default { get; } =
        new(typeof(AssemblyAppVersionInfo).Assembly.GetName().Version?.ToString() ?? "1.0.0");

    public AssemblyAppVersionInfo(string version)
    {
        string[] parts = version.Split('.');
        // A string with four or more parts keeps its first three as the version and its fourth as
        // the build. "1.0.0" has only three parts, so it stays whole and the build is empty.
        ShortVersion = parts.Length > 3 ? string.Join('.', parts[..3]) : version;
        BuildNumber = parts.Length > 3 ? parts[3] : "";
    }

    public string ShortVersion { get; }
    public string BuildNumber { get; }
}

/// <summary>版本未知（测试/示例宿主）。</summary>
public sealed class UnknownAppVersionInfo : IAppVersionInfo
{
    public static UnknownAppVersionInfo Instance { get; } = new();
    public string ShortVersion => "1.0.0";
    public string BuildNumber => "";
}
