namespace Zalbelor.Net.Networking;

/// <summary>One dispatch point for 115's browser security challenge, per cookie session.</summary>
/// <remarks>
/// Only one verification drive runs at a time; callers that arrive while it is running
/// share its result instead of starting another one.
/// </remarks>
public sealed class SecurityVerificationGate
{
	private readonly Lock _sync = new();

	private Task<bool>? _running;

	/// <summary>
	/// Runs <paramref name="run"/>, which drives the verification and returns whether it
	/// changed the session's cookies. Callers arriving while a drive is running await that
	/// same drive and get its result. A thrown callback resolves as false.
	/// </summary>
	public Task<bool> VerifyAsync(Func<Task<bool>> run)
	{
		ArgumentNullException.ThrowIfNull(run);
		TaskCompletionSource<bool> owner;
		using (_sync.EnterScope())
		{
			var running = _running;
			if (running is not null)
			{
				return running; // the real drive is already dispatching the challenge
			}

			// Continuations run asynchronously so waiting callers don't resume inline on the
			// thread that sets the result.
			owner = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			_running = owner.Task;
		}

		// DriveAsync catches every exception, so the discarded task never faults.
		_ = DriveAsync(owner, run);
		return owner.Task;
	}

	private async Task DriveAsync(TaskCompletionSource<bool> owner, Func<Task<bool>> run)
	{
		bool value;
		try
		{
			value = await run().ConfigureAwait(false);
		}
		catch
		{
			value = false;
		}

		// Cleared before the result is set, so a caller that retries on seeing the result starts a
		// fresh drive instead of rejoining this one.
		using (_sync.EnterScope())
		{
			_running = null;
		}

		owner.TrySetResult(value);
	}
}
