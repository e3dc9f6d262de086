/*
 * Wraps the platform folder picker so that cancellation, an empty selection and any managed
 * exception all come back as null. PickDirectoryAsync first gets the storage provider, guarding
 * even that lookup, then passes a closure to PickDirectoryCoreAsync. The closure resolves the
 * suggested start folder and opens the picker. Failures are written to the crash log at the step
 * where they occur, and the token is only checked before and after the picker, never passed into
 * it.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Talrovik.Desktop.Platform;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>原生目录选择的访问防线。</summary>
internal static class FolderPickerGuard
{
	/// <summary>
	/// 用系统目录选择器取一个文件夹的绝对路径；取消 / 未选 / 选择器抛异常都是 <c>null</c>，
	/// 选择器抛出的托管异常就地写入崩溃日志（不冒泡）。
	/// </summary>
	/// <param name="top">承载选择器的窗口。</param>
	/// <param name="startDirectory">
	/// 选择器的初始目录（本机绝对路径）。为空、目录已不存在、或解析不出对应文件夹时
	/// 落回系统默认位置。
	/// </param>
	public static Task<string> PickDirectoryAsync(
		TopLevel top, string startDirectory, string title,
		System.Threading.CancellationToken ct = default)
	{
		IStorageProvider storage;
		try
		{
			// A null window gives a null provider, which becomes a null result below.
			storage = top?.StorageProvider;
		}
		// 取存储提供者本身也可能抛异常：连这步也得兜住。
		catch (Exception ex)
		{
			CrashLog.Record("取存储提供者", ex);
			return Task.FromResult<string>(null);
		}
		if (storage is null)
		{
			return Task.FromResult<string>(null);
		}
		// The closure runs only after the core has checked the token, so start-folder resolution
		// is skipped when cancellation was already requested.
		return PickDirectoryCoreAsync(async () =>
		{
			FolderPickerOpenOptions options = new FolderPickerOpenOptions
			{
				AllowMultiple = false,
				Title = title,
				SuggestedStartLocation = await TryResolveStartAsync(storage, startDirectory).ConfigureAwait(true)
			};
			// ConfigureAwait(true) resumes on the captured context, which the picker call and its
			// result handling stay on.
			var picked = await storage.OpenFolderPickerAsync(options).ConfigureAwait(true);
			// 取首项的本机路径
			return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
		}, ct);
	}

	/// <summary>目录选择的防线骨架：取消 / 未选 / 托管异常都折叠成 <c>null</c>，异常就地写日志。</summary>
	internal static async Task<string> PickDirectoryCoreAsync(
		System.Func<Task<string>> pick, System.Threading.CancellationToken ct = default)
	{
		System.ArgumentNullException.ThrowIfNull(pick);
		if (ct.IsCancellationRequested)
		{
			return null;
		}
		string local;
		try
		{
			local = await pick().ConfigureAwait(true);
		}
		// 选择器抛出的任何托管异常都写日志后按未选择处理。
		catch (Exception ex)
		{
			CrashLog.Record("目录选择器", ex);
			return null;
		}
		// Cancelling while the picker is open does not close it; whatever the user picks
		// afterwards is discarded here.
		if (ct.IsCancellationRequested)
		{
			return null; // 取消后到的结果也丢弃
		}
		// 空串（选择但取不到本机路径）与未选同样按"没选"处理，调用方不必再区分。
		return string.IsNullOrEmpty(local) ? null : local;
	}

	/// <summary>把本机路径解析成选择器的初始目录。</summary>
	/// <remarks>
	/// 解析不出就返回 <c>null</c>（让选择器用系统默认位置）。<c>Exists</c> 是磁盘检查，放
	/// 线程池。
	/// </remarks>
	/// <param name="startDirectory">初始目录（本机绝对路径）；可为空。</param>
	private static async Task<IStorageFolder> TryResolveStartAsync(IStorageProvider storage, string startDirectory)
	{
		// Null or empty means no suggestion, and the picker opens at its default location.
		if (string.IsNullOrEmpty(startDirectory))
		{
			return null;
		}
		try
		{
			// Checking that the directory exists first means a deleted folder yields null rather
			// than a provider lookup on a missing path.
			if (!await Task.Run(() => System.IO.Directory.Exists(startDirectory)).ConfigureAwait(true))
			{
				return null;
			}
			return await storage.TryGetFolderFromPathAsync(startDirectory).ConfigureAwait(true);
		}
		// 解析失败就回落系统默认目录，选择照常继续。
		catch (Exception ex)
		{
			CrashLog.Record("目录选择器初始目录", ex);
			return null;
		}
	}
}
