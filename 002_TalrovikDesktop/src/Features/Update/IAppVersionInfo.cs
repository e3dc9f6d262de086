/*
 * Gives the installed version as a short version string and a build number.
 */
namespace Talrovik.Desktop.Features.Update;

/// <summary>
/// 当前安装版本的来源。
/// </summary>
public interface IAppVersionInfo
{
    string ShortVersion { get; }
    string BuildNumber { get; }
}
