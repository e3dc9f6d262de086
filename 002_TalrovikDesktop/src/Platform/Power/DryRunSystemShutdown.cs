/*
 * Shutdown implementation that never powers off. Each request only writes one line to standard
 * error and reports success by returning true.
 */
using System;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Power;

/// <summary>
/// 演练用关机实现:<b>绝不真正关机</b>,只在标准错误输出记一行并返回成功。
/// </summary>
public sealed class DryRunSystemShutdown : ISystemShutdown
{
    /// <summary>共享无状态实例。</summary>
    public static readonly DryRunSystemShutdown Instance = new();

    private DryRunSystemShutdown()
    {
    }

    public bool RequestShutdown()
    {
        Console.Error.WriteLine("[shutdown] DRY-RUN：关机请求已触发（未真正执行）");
        return true;
    }
}
