using System.Collections.Concurrent;
using System.Net.Sockets;
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Platform.Notifications.Linux;

/// <summary>
/// 透過 XDG <c>org.freedesktop.Notifications</c> D-Bus 介面送出真正的系統通知。
/// 支援的桌面（GNOME / KDE / XFCE / 主流 wlroots / Trinity）都實作此規格。
/// <para>
/// 呼叫以 fire-and-forget 方式送出：本 client 不等待應答。
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxDBusNotifier : ISystemNotifier, ISystemNotificationAuthority
{
	private const string BusName = "org.freedesktop.Notifications";
	private const string ObjectPath = "/org/freedesktop/Notifications";
	private const string InterfaceName = "org.freedesktop.Notifications";

	/// <summary>signature: <c>susssasa{sv}i</c>（app_name, replaces_id, app_icon, summary,
	/// body, actions, hints, expire_timeout）。</summary>
	private const string NotifySignature = "susssasa{sv}i";

	private const string AppName = "115生活";

	/// <summary>對應 <c>talrovik.desktop</c> 的名稱；同時作為通知圖示與 desktop-entry hint。</summary>
	private const string DesktopEntry = "talrovik";
	private readonly TimeSpan _timeout;

	/// <summary>這個 session 是否能送 D-Bus 通知。探測一次即快取；送訊失敗後標為不可用。</summary>
	private bool? _available;
	/// <summary>
	/// Guards _available, which is written by the first probe and by the failure path, and ShowCore
	/// runs on pool threads.
	/// </summary>
	private readonly Lock _gate = new();

	public LinuxDBusNotifier(TimeSpan? timeout = null)
	{
		_timeout = timeout ?? TimeSpan.FromSeconds(2);
	}

	public bool IsAvailable
	{
		get
		{
			// The probe runs inside the lock, so concurrent first callers connect only once. Later
			// calls return the cached value without I/O.
			using (_gate.EnterScope())
			{
				if (_available is { } hit)
				{
					return hit;
				}
				bool value = Probe();
				_available = value;
				return value;
			}
		}
	}

	public Task ShowAsync(SystemNotification notification, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(notification);
		// An already-cancelled token yields a completed task, not a cancelled one, so callers see
		// no exception.
		if (ct.IsCancellationRequested)
		{
			return Task.CompletedTask;
		}

		// fire-and-forget：在背景送出，不讓呼叫端被 socket I/O 卡住。
		return Task.Run(() => ShowCore(notification), ct);
	}

	private void ShowCore(SystemNotification notification)
	{
		// The first probe happens here, on the pool thread, not on the caller's thread.
		if (!IsAvailable)
		{
			return;
		}
		try
		{
			using DBusSessionBus bus = DBusSessionBus.Connect(_timeout);
			bus.SendMethodCall(
				ObjectPath,
				InterfaceName,
				"Notify",
				BusName,
				NotifySignature,
				w => WriteNotifyBody(w, notification));
		}
		catch (Exception ex) when (ex is DBusUnavailableException
			or SocketException
			or IOException
			or ObjectDisposedException)
		{
			// session／通知服務在送訊途中失效：快取為不可用，之後不再嘗試、也不拋出例外。
			using (_gate.EnterScope())
			{
				_available = false;
			}
		}
	}

	/// <summary>
	/// These are fixed values. This class never queries the notification service for them.
	/// </summary>
	public Task<SystemNotificationSettings> GetSettingsAsync(CancellationToken ct = default) =>
		Task.FromResult(new SystemNotificationSettings(
			SystemNotificationAuthorization.Authorized,
			AlertEnabled: true,
			SoundEnabled: true));

	public Task<bool> RequestAuthorizationAsync(CancellationToken ct = default) =>
		Task.FromResult(true);

	public void OpenSystemNotificationSettings()
	{
		// XDG 規格沒有標準化的「開啟通知設定」介面，故不做任何事。
	}

	/// <summary>依 freedesktop Notifications 規格編碼 <c>Notify</c> 的訊息主體；
	/// 引數順序與訊息簽名 <c>susssasa{sv}i</c> 完全對應。</summary>
	internal static void WriteNotifyBody(DBusMessageWriter w, SystemNotification n)
	{
		w.WriteString(AppName);   // app_name
		w.WriteUInt32(0);         // replaces_id：0 = 另起一則，不覆蓋既有通知
		w.WriteString(DesktopEntry); // app_icon：XDG icon theme 的名稱
		w.WriteString(n.Title);
		w.WriteString(n.Body);
		// The first argument is the element alignment D-Bus requires: 4 for string elements, 8 for
		// dict entries.
		w.WriteArray(4, _ => { });// actions：不提供互動按鈕，送空陣列
		w.WriteArray(8, aw =>     // hints
		{
			aw.WriteDictEntry("desktop-entry", "s", vw => vw.WriteString(DesktopEntry));
			// Exactly one of sound-name or suppress-sound is always sent.
			if (n.PlaySound)
			{
				// 使用 sound theme 的既有名稱。
				aw.WriteDictEntry("sound-name", "s", vw => vw.WriteString("message-new-instance"));
			}
			else
			{
				aw.WriteDictEntry("suppress-sound", "b", vw => vw.WriteBoolean(true));
			}
		});
		w.WriteInt32(-1);         // expire_timeout：-1 = 讓通知服務用預設逾時
	}

	private bool Probe()
	{
		try
		{
			using DBusSessionBus bus = DBusSessionBus.Connect(_timeout);
			// Success means only that the session bus is reachable. Nothing here checks that a
			// service owns BusName.
			return true;
		}
		catch (Exception ex) when (ex is DBusUnavailableException or SocketException or IOException)
		{
			// 沒有 session 或 session 無法連線。
			return false;
		}
	}
}
