/*
 * Shows a destination-folder picker for quick upload as an overlay sheet inside the owner window,
 * not as a separate window. Open builds a picker view model and view, wraps the view in a
 * fixed-size centered frame on a scrim, adds it to the window's overlay panel and keeps the host,
 * sheet and view model. Close removes the sheet and disposes the view model, and Dispose only
 * calls Close. Picking a folder saves it to settings under the current session's user id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>请求打开快捷上传目标选择器的消息。</summary>
public sealed record FloatingUploadTargetPickRequestedMessage;

/// <summary>悬浮按钮快捷上传的自定义目标选择器宿主。</summary>
/// <remarks>
/// 选择器挂在主进程窗体的 overlay 宿主上（<see cref="AppOverlay.FindHost(Window)"/>，
/// 找不到时回落到名为 <c>AppOverlayHost</c> 的 Panel），不另开窗口。
/// </remarks>
public sealed class FloatingUploadTargetPicker : System.IDisposable
{
	// 蒙层：40% 不透明的黑色。
	private static readonly IBrush Scrim = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0), 1d);

	private readonly AppServices _services;
	private readonly System.Func<Window> _owner;
	/// <summary>
	/// These three are set together at the end of Open and cleared together in Close; a non-null
	/// _sheet is what IsOpen reports.
	/// </summary>
	private Panel _host;
	private Border _sheet;
	private FolderPickerViewModel _viewModel;

	/// <summary>装配一个挂在主进程窗体 overlay 层的目标选择器。</summary>
	/// <param name="owner">主进程窗体访问器：选择器挂到它的 overlay 宿主上。</param>
	public FloatingUploadTargetPicker(AppServices services, System.Func<Window> owner)
	{
		System.ArgumentNullException.ThrowIfNull(services);
		System.ArgumentNullException.ThrowIfNull(owner);
		_services = services;
		_owner = owner;
	}

	/// <summary>选择器是否正在显示。</summary>
	public bool IsOpen => _sheet != null;

	/// <summary>打开目标文件夹选择器（已开则只激活宿主窗口）。</summary>
	public void Open()
	{
		// A second Open while the sheet is shown never stacks another sheet; it only brings the
		// owner window forward.
		if (_sheet != null)
		{
			_owner()?.Activate();
			return;
		}
		Panel host = ResolveHost();
		// With no owner window or no overlay panel, Open does nothing and IsOpen stays false.
		if (host is null)
		{
			return;
		}
		// Read once per Open; null when there is no session, and the same value goes to the view
		// model and to the save in OnPick.
		long? userId = _services.SessionStore.Session?.UserId;
		FolderPickerViewModel vm = new FolderPickerViewModel(
			new FileService(_services.ApiClient),
			new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal),
			onReveal: null,
			onWake: null,
			new FolderPickerPreferences(new SettingsRecentTargetStorage(_services.Settings)),
			userId);
		FolderPickerView view = new FolderPickerView
		{
			PickerMode = FolderPickerView.Mode.Select,
			DataContext = vm,
			OnDismiss = Close,
			OnPick = id => FloatingUploadTarget.Save(
				_services.Settings, userId,
				FloatingUploadTarget.FromPicker(id, vm.Path))
		};

		Border frame = new Border
		{
			Width = 560,
			Height = 540,
			CornerRadius = new CornerRadius(12),
			ClipToBounds = true,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Child = view
		};
		// The surface brush is looked up for the host's current theme variant; if it is absent or
		// not a brush, the frame keeps no background and the scrim shows through its corners.
		if (host.TryFindResource("X115.Surface", host.ActualThemeVariant, out object bg)
			&& bg is IBrush bgBrush)
		{
			frame.Background = bgBrush;
		}

		// The sheet fills the host panel and its ZIndex of 100 places it above host children with
		// a lower ZIndex.
		Border sheet = new Border
		{
			Background = Scrim,
			ZIndex = 100,
			Child = frame
		};
		// The fields are assigned only after the sheet is in the panel, so a failed Open leaves
		// IsOpen false.
		host.Children.Add(sheet);
		_host = host;
		_sheet = sheet;
		_viewModel = vm;
	}

	/// <summary>关闭选择器并释放其视图模型。</summary>
	public void Close()
	{
		if (_sheet is Border sheet)
		{
			_host?.Children.Remove(sheet);
		}
		_sheet = null;
		_host = null;
		// Disposed after the sheet leaves the panel, so the view is already detached when its view
		// model goes away.
		_viewModel?.Dispose();
		_viewModel = null;
	}

	public void Dispose() => Close();

	private Panel ResolveHost()
	{
		Window owner = _owner();
		if (owner is null)
		{
			return null;
		}
		// The overlay helper is tried first; the named panel is only a fallback, and null from
		// both makes Open a no-op.
		return AppOverlay.FindHost(owner) ?? owner.FindControl<Panel>("AppOverlayHost");
	}

}
