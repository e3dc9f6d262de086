/*
 * Tracks the paper-plane flights currently in the air and a running landing count, and never
 * touches a drawing surface. Fly refuses when no target rect is measured or eight flights are
 * already out; otherwise it jitters the start point, stores the flight and raises FlightAdded. A
 * listener animates the flight and calls Finish, which removes it, raises FlightRemoved and
 * increments Landings, raising PropertyChanged. Bounce counts a landing without any flight, and
 * Clear removes every flight without counting one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Avalonia;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>一条进行中的「纸飞机」：从起点飞进目标。</summary>
/// <param name="Id">实例号，覆盖层靠它对上视觉元素、用完释放。</param>
/// <param name="IsFolder">是否文件夹（用于挑图标）。</param>
/// <param name="Ext">文件扩展名（无则为空串）。</param>
/// <param name="From">起点坐标（已抖动）。</param>
public sealed record TransferFlight(Guid Id, bool IsFolder, string Ext, Point From);

/// <summary>
/// 航迹中心：转存排队时委派它让图标飞向目标区域。
/// <para>
/// 它只管「起飞」与「降落」两件事，不知道任何 Avalonia 画布 —— 飞行动画
/// 由覆盖层订阅 <see cref="FlightAdded"/> 后自己驱动，播完调
/// <see cref="Finish"/>。
/// </para>
/// </summary>
public sealed class TransferFlyCenter : INotifyPropertyChanged
{
    /// <summary>并发飞行数上限（超过直接返回 false，绝不排队等飞完）。</summary>
    public const int MaxConcurrentFlights = 8;

    /// <summary>起点随机抖动半径（px）：并发转存的飞机不从同一点起飞。</summary>
    public const double JitterRadius = 10.0;

    /// <summary>
    /// Insertion-ordered list of flights in the air. Its count is checked against
    /// MaxConcurrentFlights.
    /// </summary>
    private readonly List<TransferFlight> _flights = new();
    /// <summary>
    /// A supplied function replaces the random source. Each call's result is multiplied by
    /// JitterRadius for one axis.
    /// </summary>
    private readonly Func<double> _jitter;
    private int _landings;

    public TransferFlyCenter(Func<double>? jitter = null)
        => _jitter = jitter ?? DefaultJitter;

    /// <summary>
    /// NextDouble lies in [0, 1), so this returns [-1, 1). For example, 0.75 gives 0.5, which moves
    /// that axis 5 px at radius 10.
    /// </summary>
    private static double DefaultJitter() => Random.Shared.NextDouble() * 2.0 - 1.0;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>有飞行入队时触发（覆盖层订阅它驱动动画）。</summary>
    public event Action<TransferFlight>? FlightAdded;

    /// <summary>飞行出队（完成或清空）时触发。</summary>
    public event Action<TransferFlight>? FlightRemoved;

    /// <summary>当前飞行队列快照。</summary>
    public IReadOnlyList<TransferFlight> Flights => _flights;

    /// <summary>
    /// 目标区域在覆盖层坐标里的位置（左上角 + 宽高）。
    /// <see cref="HasTarget"/> 为假时起飞一律返回 false。
    /// </summary>
    public Rect TargetRect { get; set; }

    /// <summary>目标区域尚未量出（宽高为 0）时为假。</summary>
    public bool HasTarget => TargetRect is { Width: > 0, Height: > 0 };

    /// <summary>累计落地次数（飞完 + 回退脉冲各计一次）。</summary>
    public int Landings
    {
        get => _landings;
        private set
        {
            // The guard raises PropertyChanged only on a real change. An increment always changes
            // the value, so each landing notifies exactly once.
            if (_landings == value)
            {
                return;
            }
            _landings = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 发起一条飞行：把起飞点按 ±<see cref="JitterRadius"/> 抖动后入队，
    /// 并触发 <see cref="FlightAdded"/>。
    /// 无目标 / 满员 → false（调用方落脉冲或直接收尾），绝不排队等飞完。
    /// </summary>
    public bool Fly(bool isFolder, string? ext, Point from)
    {
        if (!HasTarget)
        {
            return false;
        }
        // With eight flights already out, a ninth call returns false at once instead of waiting
        // for a slot.
        if (_flights.Count >= MaxConcurrentFlights)
        {
            return false;
        }

        // Each axis is jittered independently, so the origin falls inside a 20×20 square around
        // from. For example, from (100,200) with draws 0.5 and -0.2 gives (105,198).
        var origin = new Point(
            from.X + _jitter() * JitterRadius,
            from.Y + _jitter() * JitterRadius);
        var flight = new TransferFlight(Guid.NewGuid(), isFolder, ext ?? string.Empty, origin);
        _flights.Add(flight);
        // The flight is stored before the event fires, so a handler that calls Finish
        // synchronously still finds it.
        FlightAdded?.Invoke(flight);
        return true;
    }

    /// <summary>覆盖层完成一条飞行后回调：出队 + 落地计数。</summary>
    public void Finish(Guid id)
    {
        // Unknown or already-finished ids return early, so a repeated Finish neither raises
        // FlightRemoved nor adds a landing.
        var index = _flights.FindIndex(f => f.Id == id);
        if (index < 0)
        {
            return;
        }
        var flight = _flights[index];
        _flights.RemoveAt(index);
        FlightRemoved?.Invoke(flight);
        Landings++;
    }

    /// <summary>
    /// 无动效回退：只把落地计数推进一次。
    /// </summary>
    public void Bounce() => Landings++;

    /// <summary>清空飞行（不计落地）。</summary>
    public void Clear()
    {
        if (_flights.Count == 0)
        {
            return;
        }
        // A copy is taken and the list is emptied before the events fire, so handlers see an empty
        // Flights and cannot disturb the loop. Landings is left unchanged.
        var flights = _flights.ToArray();
        _flights.Clear();
        foreach (var flight in flights)
        {
            FlightRemoved?.Invoke(flight);
        }
    }

    /// <summary>
    /// CallerMemberName fills in "Landings" when this is called from that setter.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
