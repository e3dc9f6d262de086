namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 首帧之后的持续性呈现卡顿检测：在一个 <see cref="WindowSec"/> 秒的窗口内累计到
/// <see cref="TriggerCount"/> 个慢呈现样本时，通知调用方整源重启一次。
/// <para>
/// 单个偶发慢帧不会触发；每个源最多触发 <see cref="MaxTriggersPerSource"/> 次，
/// 换源 / 停止时经 <see cref="OnSourceChanged"/> 清零。仅含纯决策逻辑，无外部副作用。
/// </para>
/// </summary>
internal sealed class GpuPresentStallWatchdog
{
    /// <summary> 单次呈现耗时的「慢」判据（秒）。</summary>
    internal const double SlowSampleSec = 0.1;
    /// <summary>
    /// 慢样本统计窗口长度（秒）：距窗口起点超过此值的慢样本会开启新窗口。
    /// </summary>
    internal const double WindowSec = 4.0;
    /// <summary> 窗口内慢呈现样本的触发阈值。</summary>
    internal const int TriggerCount = 8;

    // NaN = 当前窗口尚未开始统计。
    private double _windowStart = double.NaN;
    private int _slowInWindow;
    private int _triggers;

    /// <summary>单源上限：防止反复重开同一坏源陷入重启循环。</summary>
    internal const int MaxTriggersPerSource = 2;

    /// <summary>喂入一次样本；命中阈值返回 true（调用方据此触发一次整源重启）。</summary>
    /// <param name="sampleSec">这次呈现的原始耗时（秒；NaN / ±Inf = 此样本无测量，跳过）</param>
    /// <param name="nowSec">单调时钟秒（窗口纯计算，测试可注入）</param>
    public bool Observe(double sampleSec, double nowSec)
    {
        // 非有限样本或不慢的样本：不计入本窗、不触发。
        if (!double.IsFinite(sampleSec) || !double.IsFinite(nowSec) || sampleSec <= SlowSampleSec) return false;
        // Runs after the slow-sample filter, so once the per-source limit is reached no window
        // state changes until OnSourceChanged.
        if (_triggers >= MaxTriggersPerSource) return false; // 上限命中后本源不再触发，直到换源
        // The comparison is strict. With a window start of 10.0, a slow sample at 14.0 still
        // counts in the same window, while one at 14.01 opens a new window.
        if (double.IsNaN(_windowStart) || nowSec - _windowStart > WindowSec)
        {
            _windowStart = nowSec; // 开新窗口
            _slowInWindow = 0;
        }
        _slowInWindow++;
        if (_slowInWindow < TriggerCount) return false;
        _triggers++;
        // Clearing state after a trigger means the next trigger needs eight fresh slow samples in
        // a new window, not just one more.
        _windowStart = double.NaN;
        _slowInWindow = 0;
        return true;
    }

    /// <summary>
    /// 源切换 / 状态清零：上一源的重启预算不带到新源，未完的慢计数也不跨源。
    /// </summary>
    public void OnSourceChanged()
    {
        _windowStart = double.NaN;
        _slowInWindow = 0;
        _triggers = 0;
    }
}
