using System;
using System.Collections.Generic;
using System.Linq;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 统一封装两个引擎在 UI 视角的查询 / 操作 / 报告面。后续迁移靠这一层拉开 VM 和引擎 API 的耦合。
///
/// <para>
/// 任务模型
/// <list type="bullet">
///   <item><description>
///     <b>Single 任务</b>：<c>AddTask</c> / <c>AddUpload</c> 提交的独立任务。每个 single 任务都有
///     <c>BatchKey == null</c>。<see cref="SingleIds"/> 一次性 snapshot 当前所有 single；调用方按
///     UI 状态过滤（IsActive / Status）。
///   </description></item>
///   <item><description>
///     <b>Batch 任务</b>：<c>AddBatch</c> 提交的批量任务集合。所有 batch 持有同一个
///     <c>BatchKey</c>（= batchId）。计数和速度走另一组 API（<see cref="GroupStats"/> /
///     <see cref="GroupSpeeds"/>）。
///   </description></item>
/// </list>
/// </para>
///
/// <para>
/// 调用约定：
/// <list type="bullet">
///   <item><description><b>只读</b>：<see cref="Tasks"/> / <see cref="Speeds"/> 都是引擎内部对象的视图。</description></item>
///   <item><description><b>写</b>：所有 Pause / Resume / Cancel / ClearCompleted 调用方都有责任
///   确保传入的 id 当前有效。</description></item>
///   <item><description><b>通知</b>：<see cref="Changed"/> 会转发底层引擎的
///   PropertyChanged 通知。真实引擎可能在非 UI 线程触发，消费者（VM）需要在使用 Avalonia 绑定的属性时
///   负责 marshal 回 UI（使用现有 TransferHost.Dispatch ）。</description></item>
/// </list>
/// </para>
/// </summary>
public interface IDownloadEngineFacade
{
    /// <summary>底层引擎属性变更时触发。</summary>
    event Action? Changed;

    // ===================================================================
    // 状态查询
    // ===================================================================

    /// <summary>当前所有任务（single + batch），含已终结的任务。</summary>
    IReadOnlyList<DownloadTaskState> Tasks { get; }

    /// <summary>任务级瞬时速度，bytes/s。键为 task id。</summary>
    IReadOnlyDictionary<string, long> Speeds { get; }

    /// <summary>批量组聚合速度，bytes/s。键为 batchId。</summary>
    IReadOnlyDictionary<string, long> GroupSpeeds { get; }

    /// <summary>当前正在下载的分段（chunk）逻辑下标集合（0-based）。默认无分段信息。</summary>
    IReadOnlySet<int> GetActiveSegmentIndices(string taskId) => new HashSet<int>();

    /// <summary>队列总下载速度（bytes/s）。</summary>
    long TotalSpeed { get; }

    /// <summary>当前批量 take-out 队列整体态。</summary>
    TransferBatchProgress BatchProgress { get => default; }

    /// <summary>当前仍在下载链路中的任务总数。</summary>
    int PendingTotal { get => Tasks.Count(static task => task.TaskStatus is not (DownloadTaskState.Status.Completed or DownloadTaskState.Status.Canceled)); }

    /// <summary>所有批量组的聚合 stats。</summary>
    IReadOnlyDictionary<string, DownloadGroupStats> GroupStats { get; }

    /// <summary>当前所有 single task 的 id；调用方按 status 二次过滤。</summary>
    IReadOnlyList<string> SingleIds { get; }

    /// <summary>
    /// 按 status 过滤的 single task id 视图。典型调用：
    /// <code>SingleIdsFor(DownloadTaskState.Status.Running)</code> 拿所有正在进度的 single。
    /// 实现可能每次重新过滤（一般集合很小，开销可忽略）。
    /// </summary>
    IReadOnlySet<string> SingleIdsFor(DownloadTaskState.Status status) =>
        SingleIds.Where(id => GetTask(id) is { } task && task.TaskStatus == status).ToHashSet(StringComparer.Ordinal);

    /// <summary>按指定 status 过滤后的 single 任务 state 列表。</summary>
    IReadOnlyList<DownloadTaskState> SingleTasksFor(DownloadTaskState.Status status) =>
        SingleIdsFor(status).Select(id => GetTask(id)).OfType<DownloadTaskState>().ToList();

    /// <summary>指定 status 的 single 任务数。</summary>
    int SingleCountFor(DownloadTaskState.Status status) => SingleIdsFor(status).Count;

    /// <summary>按 id 精确查 task state，找不到返回 <c>null</c>。</summary>
    DownloadTaskState? GetTask(string id);

    // ===================================================================
    // 操作
    // ===================================================================

    /// <summary>按 id 列表暂停任务。</summary>
    void Pause(IReadOnlyList<string> ids);

    /// <summary>重启范围内已暂停的 task。</summary>
    void Resume(IReadOnlyList<string> ids);

    /// <summary>取消任务。</summary>
    void Cancel(IReadOnlyList<string> ids);

    /// <summary>清空已完成的项。</summary>
    void ClearCompleted();

    /// <summary>把 name 缺失的任务按提供的 pickCode → 文件名映射补全；调用方负责真名来源。</summary>
    void ResolveNames(IReadOnlyDictionary<string, string> nameByPickCode);
}

/// <summary>上传引擎的 UI 视图，结构同 <see cref="IDownloadEngineFacade"/>，但省掉下载独有的能力（分段）。</summary>
public interface IUploadEngineFacade
{
    /// <summary>
    /// Same contract as the download facade: this may fire off the UI thread, so consumers marshal
    /// back before touching bound properties.
    /// </summary>
    event Action? Changed;

    /// <summary>
    /// A read-only view of engine state that holds both single and batch tasks, including finished
    /// ones.
    /// </summary>
    IReadOnlyList<UploadTaskState> Tasks { get; }
    /// <summary>
    /// Instantaneous speed per task in bytes/s, keyed by task id.
    /// </summary>
    IReadOnlyDictionary<string, long> Speeds { get; }

    /// <summary>队列总上传速度（bytes/s）。</summary>
    long TotalSpeed { get; }

    /// <summary>当前批量 prepare 队列整体态。</summary>
    TransferBatchProgress BatchProgress { get => default; }

    /// <summary>当前仍在上传链路中的任务总数。</summary>
    int PendingTotal { get => System.Linq.Enumerable.Count(Tasks, static task => task.TaskStatus is not (UploadTaskState.Status.Completed or UploadTaskState.Status.Canceled)); }
    /// <summary>
    /// Batch tasks are counted here, keyed by batchId. Single tasks are counted by filtering
    /// SingleIds by status instead.
    /// </summary>
    IReadOnlyDictionary<string, UploadGroupStats> GroupStats { get; }
    /// <summary>
    /// A snapshot of single-task ids only. Callers filter by status through GetTask.
    /// </summary>
    IReadOnlyList<string> SingleIds { get; }
    /// <summary>
    /// Returns null when no task has that id, so ids taken from an earlier snapshot need a null
    /// check.
    /// </summary>
    UploadTaskState? GetTask(string id);

    /// <summary>
    /// Callers are responsible for passing ids that are currently valid.
    /// </summary>
    void Pause(IReadOnlyList<string> ids);
    void Resume(IReadOnlyList<string> ids);
    void Cancel(IReadOnlyList<string> ids);
    /// <summary>
    /// Unlike the download facade, upload also offers queue-wide pause and resume alongside the
    /// per-id calls.
    /// </summary>
    void PauseAll();
    void ResumeAll();
    void ClearCompleted();
}
