/*
 * Takes batches of paths from quick upload and sends them either to an upload engine or to a share
 * upload dispatcher, chosen by the constructor used. Both are reduced to one enqueue delegate
 * handled by the private constructor. Enqueue applies the optional filter, then, when a
 * folder-upload delegate is set, sends each top-level folder to it separately and enqueues all
 * remaining paths as one batch. Every call targets the same directory id, and the accepted
 * callback runs last. CanAcceptNow only reports the login check; Enqueue does not consult it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalbelor.Net.Upload;
using Talrovik.Desktop.Features.FamilyShare;
using Talrovik.Desktop.Platform.ShellIntegration;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 把快捷上传选中 / 拖入的路径桥接到上传引擎或分享上传调度器的 sink。
/// </summary>
public sealed class QuickUploadSink : IQuickUploadSink
{
	/// <summary>整批入队的投递委派。</summary>
	private readonly System.Action<IReadOnlyList<string>, string> _enqueue;
	/// <summary>返回当前本地账号是否已登录。</summary>
	private readonly System.Func<bool> _isLoggedIn;
	/// <summary>入队时使用的目标目录 id。</summary>
	private readonly string _rootDirectoryId;

	/// <summary>
	/// 采纳回调：非 null 时在投递后把这批（过滤后的）路径交给调用方。
	/// </summary>
	private readonly System.Action<IReadOnlyList<string>> _onAccepted;
	/// <summary>入队前过滤路径；null=不过滤。</summary>
	private readonly System.Func<IReadOnlyList<string>, IReadOnlyList<string>> _filterPaths;
	/// <summary>
	/// 顶层文件夹上传委派。非 null 时顶层文件夹逐条交给它单独上传，其余路径整批入队；
	/// 为 null 时全部整批入队。
	/// </summary>
	private readonly System.Func<string, string, Task> _uploadFolder;

	/// <summary>默认目标目录 id（根目录）。</summary>
	public const string RootDirectoryId = "0";

	/// <param name="engine">接收整批路径的上传引擎。</param>
	/// <param name="isLoggedIn">当前本地账号登录判定。</param>
	/// <param name="rootDirectoryId">入队目标目录 id。</param>
	/// <param name="onAccepted">采纳回调（详见字段说明）。</param>
	/// <param name="filterPaths">入队前的路径过滤；被全部滤掉则不入队也不采纳。</param>
	public QuickUploadSink(
		UploadEngine engine,
		System.Func<bool> isLoggedIn,
		string rootDirectoryId = RootDirectoryId,
		System.Action<IReadOnlyList<string>> onAccepted = null,
		System.Func<IReadOnlyList<string>, IReadOnlyList<string>> filterPaths = null,
		System.Func<string, string, Task> uploadFolder = null)
		: this(
			(paths, target) => engine.Enqueue(paths, target, null),
			isLoggedIn, rootDirectoryId, onAccepted, filterPaths, uploadFolder)
	{
		// Runs after the chained constructor, but the lambda that captures engine is not called
		// during construction, so a null engine still throws here.
		System.ArgumentNullException.ThrowIfNull(engine);
	}

	/// <param name="dispatcher">分享上传调度器。</param>
	public QuickUploadSink(
		IShareUploadDispatcher dispatcher,
		System.Func<bool> isLoggedIn,
		string rootDirectoryId = RootDirectoryId,
		System.Action<IReadOnlyList<string>> onAccepted = null,
		System.Func<IReadOnlyList<string>, IReadOnlyList<string>> filterPaths = null,
		System.Func<string, string, Task> uploadFolder = null)
		: this(
			(paths, target) => dispatcher.Enqueue(paths, target, null),
			isLoggedIn, rootDirectoryId, onAccepted, filterPaths, uploadFolder)
	{
		// Same as above: the captured dispatcher is only used on Enqueue, so this check is what
		// rejects null.
		System.ArgumentNullException.ThrowIfNull(dispatcher);
	}

	/// <summary>
	/// 私有总构造子：两种形态共用的校验与赋值。
	/// <paramref name="uploadFolder"/> 为顶层文件夹上传任务委派（详见字段说明）。
	/// </summary>
	private QuickUploadSink(
		System.Action<IReadOnlyList<string>, string> enqueue,
		System.Func<bool> isLoggedIn,
		string rootDirectoryId,
		System.Action<IReadOnlyList<string>> onAccepted,
		System.Func<IReadOnlyList<string>, IReadOnlyList<string>> filterPaths,
		System.Func<string, string, Task> uploadFolder)
	{
		System.ArgumentNullException.ThrowIfNull(enqueue);
		System.ArgumentNullException.ThrowIfNull(isLoggedIn);
		_enqueue = enqueue;
		_isLoggedIn = isLoggedIn;
		// Not validated; whatever id is passed is sent with every enqueue and folder upload.
		_rootDirectoryId = rootDirectoryId;
		_onAccepted = onAccepted;
		_filterPaths = filterPaths;
		_uploadFolder = uploadFolder;
	}

	/// <summary>当前是否可接收（即当前账号已登录）。</summary>
	public bool CanAcceptNow => _isLoggedIn();

	/// <inheritdoc />
	public void Enqueue(IReadOnlyList<string> paths)
	{
		// A null list throws; an empty one returns before the filter is called.
		System.ArgumentNullException.ThrowIfNull(paths);
		if (paths.Count == 0)
		{
			return; // 空整批不入队也不采纳
		}

		// A filter that returns null counts as no filtering, so the original paths go through
		// unchanged.
		IReadOnlyList<string> accepted = _filterPaths?.Invoke(paths) ?? paths;
		if (accepted.Count == 0)
		{
			return; // 整批全被滤掉：不入队也不采纳
		}
		// 顶层文件夹分流：解析不出的路径按非文件夹处理，原样进整批。
		List<string> fileSide = new List<string>(accepted.Count);
		// Allocated only when the first folder is found, so with no folders the folder loop below
		// is skipped.
		List<string> folderSide = null;
		if (_uploadFolder is not null)
		{
			foreach (string path in accepted)
			{
				// For a folder, the path added is the one the scanner resolved, not the raw input;
				// files and unresolvable paths keep the raw string.
				if (ResolveTopLevelItem(path) is { } item && item.IsDirectory)
				{
					(folderSide ??= new List<string>()).Add(item.Path);
					continue;
				}
				fileSide.Add(path);
			}
		}
		else
		{
			fileSide.AddRange(accepted);
		}
		if (fileSide.Count > 0)
		{
			// All non-folder paths go in one call, before any folder upload is started.
			_enqueue(fileSide, _rootDirectoryId);
		}
		// 每个顶层文件夹单独派发为一个任务。
		if (folderSide is not null)
		{
			foreach (string folder in folderSide)
			{
				// The returned task is discarded, so Enqueue returns without waiting for folder
				// uploads to finish.
				_ = _uploadFolder(folder, _rootDirectoryId);
			}
		}
		// Receives the whole filtered list, folders included. For example, input [a.txt, dir] with
		// dir a folder gives enqueue([a.txt], "0"), uploadFolder(dir, "0"), then
		// onAccepted([a.txt, dir]).
		_onAccepted?.Invoke(accepted);
	}

	/// <summary>按顶层本体解析一条路径；IO/权限/参数异常时返回 <c>null</c>。</summary>
	private static (string Path, bool IsDirectory)? ResolveTopLevelItem(string path)
	{
		try
		{
			// Only IO, access and argument exceptions become null; any other exception propagates
			// out of Enqueue before the batch is enqueued.
			return Zalbelor.Net.Upload.UploadFolderScanner.ResolveTopLevelItem(path);
		}
		catch (Exception ex)
			when (ex is System.IO.IOException or System.UnauthorizedAccessException or ArgumentException)
		{
			return null;
		}
	}
}
