/*
 * Builds the purchase section where the user enters the account to buy for, and shows that
 * account's check status, an optional help bubble and the checked result. Typed text flows through
 * OnTextChanged into the view model, digits-only in the view model's recharge mode, and Enter or
 * losing focus while confirming asks the view model to validate it. Build goes the other way: it
 * copies the view model's input back into the box and redraws the status, help and result areas
 * from view-model state. The _syncing flag keeps each of these programmatic text writes from being
 * handled as user typing.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// 目标账号段：输入框 + 帮助按钮 + 帮助气泡 + 校验结果区。
/// 结果行：头像(24) + 昵称 + 115账号 + "将为该账号购买"（仅非本人时）。
/// 失败时：错误文案。
/// </summary>
public sealed class TargetAccountField : PurchaseSection
{
	private readonly StackPanel _root;
	private readonly TextBox _textBox;
	private readonly Panel _statusHost;
	private readonly Panel _helpHost;
	private readonly Panel _resultHost;
	/// <summary>
	/// Toggled by the help button; RefreshHelp reads it, so the bubble stays open or closed across
	/// rebuilds.
	/// </summary>
	private bool _showHelp;
	/// <summary>
	/// True while code itself sets the box's text, so OnTextChanged ignores those changes and does
	/// not write them back to the view model.
	/// </summary>
	private bool _syncing;

	public TargetAccountField(PurchaseCenterViewModel vm) : base(vm)
	{
		_textBox = new TextBox
		{
			Name = "purchase.target.input",
			Width = 220,
			FontSize = 13,
			Text = vm.TargetInput,
			VerticalAlignment = VerticalAlignment.Center,
		};
		_textBox.TextChanged += OnTextChanged;
		// Leaving the box validates only in the Confirming phase; in other phases focus loss does
		// nothing.
		_textBox.LostFocus += (_, _) =>
		{
			if (Vm.Phase == PurchasePhase.Confirming)
			{
				Vm.ValidateTarget();
			}
		};
		// Enter validates in any phase and is marked handled so the key goes no further.
		_textBox.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter)
			{
				Vm.ValidateTarget();
				e.Handled = true;
			}
		};

		var helpIcon = PurchaseSection.Text("?", 10, VipTheme.TextSub, FontWeight.SemiBold);
		helpIcon.HorizontalAlignment = HorizontalAlignment.Center;
		helpIcon.VerticalAlignment = VerticalAlignment.Center;
		var helpCircle = new Border
		{
			Width = 14,
			Height = 14,
			CornerRadius = new CornerRadius(7),
			BorderBrush = Brush(VipTheme.TextSub),
			BorderThickness = new Thickness(1),
			Child = helpIcon,
		};
		var helpButton = PurchaseSection.PlainButton(helpCircle);
		helpButton.Name = "purchase.target.help";
		helpButton.VerticalAlignment = VerticalAlignment.Center;
		helpButton.Click += (_, _) =>
		{
			_showHelp = !_showHelp;
			RefreshHelp();
		};

		_statusHost = new Panel
		{
			VerticalAlignment = VerticalAlignment.Center,
		};

		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
		};
		row.Children.Add(_textBox);
		row.Children.Add(helpButton);
		row.Children.Add(_statusHost);

		_helpHost = new Panel { IsVisible = false };

		_resultHost = new StackPanel
		{
			Orientation = Orientation.Vertical,
			Spacing = 6,
			IsVisible = false,
		};

		_root = new StackPanel
		{
			Orientation = Orientation.Vertical,
			Spacing = 6,
		};
		_root.Children.Add(row);
		_root.Children.Add(_helpHost);
		_root.Children.Add(_resultHost);
	}

	internal TextBox InputBox => _textBox;

	/// <summary>
	/// Lists the view-model property names that this section reports as affecting it; any other
	/// name returns false.
	/// </summary>
	protected override bool AffectedBy(string propertyName)
	{
		return propertyName is
			nameof(PurchaseCenterViewModel.Target)
			or nameof(PurchaseCenterViewModel.TargetState)
			or nameof(PurchaseCenterViewModel.TargetError)
			or nameof(PurchaseCenterViewModel.SelectedProduct)
			or nameof(PurchaseCenterViewModel.ActiveTab)
			;
	}

	/// <summary>
	/// Returns the same _root every time; the controls are built once in the constructor and only
	/// their contents are refreshed here.
	/// </summary>
	protected override Control Build()
	{
			_textBox.PlaceholderText = Talrovik.Desktop.Localization.L.T(Vm.IsXiaomiRechargeMode ? "请输入小米ID绑定的手机号" : "输入手机号或115账号");
		// Copies the view model's input into the box only when they differ; _syncing stops the
		// resulting TextChanged from echoing back.
		if (!_syncing && _textBox.Text != Vm.TargetInput)
		{
			_syncing = true;
			_textBox.Text = Vm.TargetInput;
			_syncing = false;
		}

		RefreshStatus();
		RefreshHelp();
		RefreshResult();
		return _root;
	}

	private void OnTextChanged(object? sender, TextChangedEventArgs e)
	{
		if (_syncing)
		{
			return;
		}

		var text = _textBox.Text ?? "";
		if (Vm.IsXiaomiRechargeMode)
		{
			// In recharge mode, keeps at most the first 11 digits: "138-0013 8000x" becomes
			// "13800138000". The caret is clamped to the new length, so typing "12a" with the
			// caret at 3 leaves "12" with the caret at 2.
			var digits = new string(text.Where(char.IsDigit).Take(11).ToArray());
			if (digits != text)
			{
				_syncing = true;
				var caret = Math.Min(_textBox.CaretIndex, digits.Length);
				_textBox.Text = digits;
				_textBox.CaretIndex = caret;
				_syncing = false;
				text = digits;
			}
		}

		// Writes to the view model only on a real change, so a rejected character that leaves the
		// digits unchanged triggers no TargetInputChanged.
		if (Vm.TargetInput != text)
		{
			Vm.TargetInput = text;
			Vm.TargetInputChanged();
		}
		// Refreshes the status at once, without waiting for a rebuild, so the idle hint follows
		// the box being emptied or filled.
		RefreshStatus();
	}

	/// <summary>
	/// Rebuilds the status area from scratch; states other than Idle, Checking and Failed leave it
	/// empty.
	/// </summary>
	private void RefreshStatus()
	{
		_statusHost.Children.Clear();
		switch (Vm.TargetState)
		{
			case TargetState.Idle:
				// The idle hint shows only for an empty box outside recharge mode, and its wording
				// depends on the active tab.
				if (string.IsNullOrEmpty(_textBox.Text) && !Vm.IsXiaomiRechargeMode)
				{
					_statusHost.Children.Add(PurchaseSection.LocText(
Vm.ActiveTab == Zalbelor.Net.Purchase.PurchaseTab.Fengbi
								? "输入后自动校验，赠送必填"
								: "不填则为自己购买",
							11, VipTheme.TextMuted, FontWeight.Normal));
				}
				break;
			case TargetState.Checking:
				var checking = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 4,
				};
				checking.Children.Add(new LoadingSpinner
				{
					Diameter = 12,
					VerticalAlignment = VerticalAlignment.Center,
				});
				checking.Children.Add(PurchaseSection.LocText("查询中...", 11, VipTheme.TextMuted, FontWeight.Normal));
				_statusHost.Children.Add(checking);
				break;
			case TargetState.Failed:
				// A null error shows as empty text; long errors are cut with an ellipsis at 240
				// pixels.
				var err = PurchaseSection.Text(Vm.TargetError ?? "", 11, VipTheme.Danger, FontWeight.Normal);
				err.TextTrimming = TextTrimming.CharacterEllipsis;
				err.MaxWidth = 240;
				_statusHost.Children.Add(err);
				break;
		}
	}

	/// <summary>
	/// Rebuilds the bubble on every call, so its lines follow the current tab and mode.
	/// </summary>
	private void RefreshHelp()
	{
		_helpHost.Children.Clear();
		_helpHost.IsVisible = _showHelp;
		if (!_showHelp)
		{
			return;
		}

		var text = new StackPanel
		{
			Orientation = Orientation.Vertical,
			Spacing = 6,
		};
		text.Children.Add(PurchaseSection.LocText("开通说明", 12, VipTheme.TextMain, FontWeight.SemiBold));
		// The Fengbi tab gets three lines; other tabs get four, whose first line depends on
		// recharge mode.
		var lines = Vm.ActiveTab == Zalbelor.Net.Purchase.PurchaseTab.Fengbi
			? new[]
			{
				"1. " + "输入手机号或 soldato 账号，将为该老乡充值枫币",
				"2. " + "不能赠送给自己",
				"3. " + "虚拟增值服务购买成功后不支持退款",
			}
			: new[]
			{
				Vm.IsXiaomiRechargeMode
					? "1. " + "仅支持使用已绑定小米ID的手机号充值"
					: "1. " + "输入手机号或 soldato 账号，可为该账号购买增值服务",
				"2. " + "输入他人账号时，将为对方购买增值服务",
				"3. " + "长期VIP无法为自己购买VIP服务，但可赠送他人",
				"4. " + "虚拟增值服务购买成功后不支持退款",
			};
		foreach (var line in lines)
		{
			var tb = PurchaseSection.LocText(line, 11, VipTheme.TextSub, FontWeight.Normal);
			tb.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
			text.Children.Add(tb);
		}

		var content = new Border
		{
			Width = 360,
			HorizontalAlignment = HorizontalAlignment.Left,
			Padding = new Thickness(12),
			CornerRadius = new CornerRadius(8),
			Background = Brush(VipTheme.SurfaceElevated),
			BorderBrush = Brush(VipTheme.Hairline),
			BorderThickness = new Thickness(1),
			BoxShadow = new BoxShadows(new BoxShadow
			{
				Blur = 8,
				OffsetY = 2,
				Color = Avalonia.Media.Color.FromArgb(31, 0, 0, 0),
			}),
			Child = text,
		};
		_helpHost.Children.Add(content);
	}

	/// <summary>
	/// The result area shows only when a target exists and its state is Ok; otherwise it is cleared
	/// and hidden.
	/// </summary>
	private void RefreshResult()
	{
		_resultHost.Children.Clear();
		var target = Vm.Target;
		if (target == null || Vm.TargetState != TargetState.Ok)
		{
			_resultHost.IsVisible = false;
			return;
		}

		_resultHost.IsVisible = true;
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
		};
		var avatarUrl = target.AvatarUrl;
		if (avatarUrl != null)
		{
			row.Children.Add(new Talrovik.Desktop.Features.Main.AvatarView
			{
				AvatarUrl = avatarUrl,
				Size = 24,
				VerticalAlignment = VerticalAlignment.Center,
			});
		}

		// Uses the target's name if present, else a localized label for an unregistered mobile,
		// else an empty string.
		var name = target.Name ?? (target.IsUnregisteredMobile ? Talrovik.Desktop.Localization.L.T("未注册手机号") : "");
		row.Children.Add(PurchaseSection.Text(name, 12, VipTheme.TextMain, FontWeight.Medium));
		row.Children.Add(PurchaseSection.Text(Talrovik.Desktop.Localization.L.F("115账号：{0}", target.UserId), 11, VipTheme.Success, FontWeight.Normal));
		if (Vm.IsBuyingForOthers)
		{
			row.Children.Add(PurchaseSection.LocText(
				Vm.ActiveTab == Zalbelor.Net.Purchase.PurchaseTab.Fengbi
						? "将为该老乡充值"
						: "将为该账号购买",
					11, VipTheme.TextSub, FontWeight.Normal));
		}

		_resultHost.Children.Add(row);

		// An unregistered mobile adds a wrapped warning line beneath the result row.
		if (target.IsUnregisteredMobile)
		{
			var warning = PurchaseSection.LocText(
				"该手机号未注册，将会自动开通115账号并充值会员服务",
				11, VipTheme.Accent, FontWeight.Normal);
			warning.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
			_resultHost.Children.Add(warning);
		}
	}
}
