/*
 * Runs an external program with no shell and redirected output, waiting up to a timeout of five
 * seconds unless one is given. Output is read asynchronously during the wait. On timeout, the
 * process tree is killed and the pending reads are observed. A failed start, a timeout, or a start
 * exception all yield exit code -1 with empty output instead of an exception. Otherwise the result
 * holds the exit code and trimmed stdout.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 透過 <see cref="System.Diagnostics.Process"/> 執行外部指令。
/// </summary>
public sealed class ProcessExternalCommandRunner : IExternalCommandRunner
{
	private readonly TimeSpan _timeout;

	public ProcessExternalCommandRunner(TimeSpan? timeout = null)
	{
		_timeout = timeout ?? TimeSpan.FromSeconds(5);
	}

	/// <summary>執行指令；啟動失敗或逾時一律回傳結束碼 -1 的結果，不拋出例外。</summary>
	public ExternalCommandResult Run(string fileName, IReadOnlyList<string> arguments)
	{
		ArgumentException.ThrowIfNullOrEmpty(fileName);
		ArgumentNullException.ThrowIfNull(arguments);
		ProcessStartInfo info = new(fileName)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true
		};
		foreach (string arg in arguments)
		{
			// ArgumentList passes each argument separately, so spaces and quotes need no escaping.
			info.ArgumentList.Add(arg);
		}

		try
		{
			using Process? process = Process.Start(info);
			if (process is null)
			{
				return new ExternalCommandResult(-1, string.Empty);
			}
			// 啟動後立即讀取 stdout／stderr；否則管道緩衝區滿時，等待結束可能死結。
			Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
			Task<string> stderrTask = process.StandardError.ReadToEndAsync();
			// The default timeout converts to 5000 milliseconds.
			if (!process.WaitForExit((int)_timeout.TotalMilliseconds))
			{
				process.Kill(entireProcessTree: true);
				// The one-second wait gives the killed process time to exit before the result is
				// returned.
				process.WaitForExit(1000);
				ObserveFault(stdoutTask);
				ObserveFault(stderrTask);
				return new ExternalCommandResult(-1, string.Empty);
			}
			string stdout = stdoutTask.GetAwaiter().GetResult();
			// Stderr is drained and discarded; only stdout is returned.
			stderrTask.GetAwaiter().GetResult();
			return new ExternalCommandResult(process.ExitCode, stdout.Trim());
		}
		catch (System.ComponentModel.Win32Exception)
		{
			return new ExternalCommandResult(-1, string.Empty);
		}
		catch (InvalidOperationException)
		{
			return new ExternalCommandResult(-1, string.Empty);
		}
	}

	/// <summary>觀察讀取工作的例外，避免未觀察的例外。</summary>
	private static void ObserveFault(Task<string> task)
	{
		if (task.IsCompleted)
		{
			_ = task.Exception;
			return;
		}
		_ = task.ContinueWith(
			static completed => completed.Exception,
			CancellationToken.None,
			TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default);
	}
}
