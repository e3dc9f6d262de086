/*
 * Asks shell32 for the current path of the Downloads known folder on Windows. It returns null when
 * the call fails or the native library or entry point is missing. The shell-allocated buffer is
 * freed with CoTaskMemFree in the finally block once a pointer was returned.
 */
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Platform.KnownFolders;

/// <summary>
/// Windows known folders 的原生定位。透過 shell32 的 <c>SHGetKnownFolderPath</c>
/// 讀取使用者所選的位置（例如 Downloads 改成 E:\ 之後），而非猜 profile 下的
/// 預設子資料夾名稱。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsKnownFolders
{
	/// <summary>Downloads 的固定 KNOWNFOLDERID。</summary>
	private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

	/// <summary>KF_FLAG_DONT_VERIFY：不驗證資料夾是否存在。</summary>
	private const uint DontVerify = 0x00004000;

	/// <summary>Downloads 的絕對路徑；shell32 查詢失敗時回傳 null（呼叫端應回退到 profile 推導）。</summary>
	public static string? DownloadsPath()
	{
		Guid id = DownloadsFolderId;
		IntPtr pszPath = IntPtr.Zero;
		try
		{
			// Any nonzero HRESULT counts as failure, and DontVerify skips checking that the folder
			// exists.
			int hr = SHGetKnownFolderPath(ref id, DontVerify, IntPtr.Zero, out pszPath);
			if (hr != 0)
			{
				return null;
			}
			return pszPath != IntPtr.Zero
				? Marshal.PtrToStringUni(pszPath)
				: null;
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
		{
			return null;
		}
		finally
		{
			// pszPath stays zero when the call throws, so the buffer is freed only when one was
			// returned.
			if (pszPath != IntPtr.Zero)
			{
				CoTaskMemFree(pszPath);
			}
		}
	}

	[DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
	private static extern int SHGetKnownFolderPath(
		ref Guid rfid,
		uint dwFlags,
		IntPtr hToken,
		out IntPtr ppszPath);

	[DllImport("ole32.dll", ExactSpelling = true)]
	private static extern void CoTaskMemFree(IntPtr pv);
}
