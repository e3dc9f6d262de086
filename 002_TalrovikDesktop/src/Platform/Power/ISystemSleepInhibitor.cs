/*
 * Switches system sleep deferral on or off while transfers run.
 */
namespace Talrovik.Desktop.Platform.Power;

/// <summary>
/// 在传输任务运行期间申请延迟系统睡眠。
/// </summary>
public interface ISystemSleepInhibitor
{
    void SetActive(bool active);
}
