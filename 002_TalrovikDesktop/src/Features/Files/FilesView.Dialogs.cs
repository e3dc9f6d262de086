/*
 * Builds the files page's modal sheets, flyouts and windows, and wires this view to outside
 * notifications. Most dialogs follow one pattern: a view or panel gets callbacks, is shown through
 * ShowSheet, and each callback calls CloseSheet before it hands the result to the FilesViewModel.
 * Upload and new-document flows check for an injected delegate or service first, and stop with a
 * toast or silently when it is absent. Several fields hold subscriptions between calls: the
 * cloud-add sheet and host view models, the menu messenger and the background-extract coordinator.
 * Each Attach method stores what it subscribed to so that the matching Detach method can release
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Cloud;
using Talrovik.Desktop.Features.LocalPicker;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Shows a one-field text sheet. On confirm it trims the text; an empty result is ignored. For
    /// example "  docs  " becomes "docs", and "   " leaves the sheet open. When onAdvanced is
    /// given, the heading gets a link button on its right that calls onAdvanced without closing the
    /// sheet. An empty suffix adds nothing after the clear button.
    /// </summary>
    private void ShowTextInput(
        string title,
        string initial,
        string placeholder,
        string confirmTitle,
        string suffix,
        Action<string> onConfirm,
        Action? onAdvanced = null)
    {
        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(24) };
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("X115.TextMain"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Without an advanced action the heading goes straight into the panel; otherwise it shares
        // a two-column grid with the link button.
        if (onAdvanced == null)
        {
            panel.Children.Add(heading);
        }
        else
        {
            var titleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            titleRow.Children.Add(heading);

            var advanced = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            advanced.Children.Add(new TextBlock
            {
                Text = L.T("高级模式"),
                FontSize = 12,
                Foreground = Brush("X115.Brand"),
                VerticalAlignment = VerticalAlignment.Center
            });
            advanced.Children.Add(new ClientIcon
            {
                Asset = ClientIconAsset.ArrowRight,
                Size = 10,
                Foreground = Brush("X115.Brand"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var advancedButton = PlainButton(advanced, null);
            Grid.SetColumn(advancedButton, 1);
            advancedButton.Click += (_, _) => onAdvanced();
            titleRow.Children.Add(advancedButton);
            panel.Children.Add(titleRow);
        }

        var fieldRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // AcceptsReturn is false, so Enter inserts no newline and is left to the KeyDown handler
        // below. Wrapping lets long names grow the box up to MaxHeight 26 * 4.5 = 117 before
        // content is clipped.
        TextBox box = new()
        {
            Text = initial,
            PlaceholderText = placeholder,
            FontSize = CrumbFontSize,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Top,
            VerticalContentAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            MaxHeight = 26 * 4.5,
            ClipToBounds = true,
            Foreground = Brush("X115.TextMain"),
            CaretBrush = Brush("X115.TextMain"),
            SelectionBrush = Brush("X115F.TextSelectionBg"),
            SelectionForegroundBrush = Brush("X115F.TextSelectionFg")
        };

        // Registered on the surrounding row rather than on the box itself, so the tunnelling
        // handler sees presses on the box and on its inner parts.
        EnableMouseReselectionFromFullSelection(fieldRow, box);

        Grid.SetColumn(box, 0);
        fieldRow.Children.Add(box);
        // Hidden while the field is empty, because OnFieldTextChanged sets IsVisible from the text
        // length.
        Button clear = PlainButton(BuildXMark(12, "X115.Meta"), L.T("清空"));
        clear.Width = 20;
        clear.Height = 20;
        clear.VerticalAlignment = VerticalAlignment.Top;
        clear.Margin = new Thickness(8, 0, 0, 0);
        clear.Click += (_, _) =>
        {
            // Setting Text raises TextProperty, which hides this button again and disables
            // confirm; focus returns to the box for retyping.
            box.Text = string.Empty;
            box.Focus();
        };
        Grid.SetColumn(clear, 1);
        fieldRow.Children.Add(clear);

        // Only a non-empty suffix gets the third column. BuildNewMenu passes string.Empty here, so
        // the folder dialog has no suffix.
        if (suffix.Length > 0)
        {
            TextBlock suffixText = Text(suffix, CrumbFontSize, "X115.Meta");
            suffixText.Margin = new Thickness(8, 0, 0, 0);
            suffixText.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(suffixText, 2);
            fieldRow.Children.Add(suffixText);
        }

        panel.Children.Add(new Border
        {
            MinHeight = 36,
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(8),
            Background = Brush("X115.SearchBg"),
            BorderBrush = Brush("X115.InputBorder"),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = fieldRow
        });

        var buttonRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 };
        var cancel = BuildDialogButton(L.T("取消"), "X115.SearchBg", "X115.TextMain");
        cancel.Click += (_, _) => CloseSheet();
        Grid.SetColumn(cancel, 0);
        buttonRow.Children.Add(cancel);
        Button confirm = BuildDialogButton(confirmTitle, "X115.Brand", foregroundKey: null);
        Grid.SetColumn(confirm, 1);
        buttonRow.Children.Add(confirm);
        panel.Children.Add(buttonRow);

        // Re-checks the trimmed text even though confirm is disabled for blank input. The sheet
        // closes before onConfirm runs, as it does on the Enter path.
        confirm.Click += (_, _) =>
        {
            string value = box.Text?.Trim() ?? "";
            if (value.Length == 0) return;
            CloseSheet();
            onConfirm(value);
        };

        // The clear button uses the raw length and confirm uses the trimmed length. With "  ",
        // clear is visible and confirm is disabled.
        void OnFieldTextChanged()
        {
            string text = box.Text ?? string.Empty;
            clear.IsVisible = text.Length > 0;
            confirm.IsEnabled = text.Trim().Length > 0;
        }

        box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) OnFieldTextChanged();
        };
        // Run once here so the initial text sets the starting state before any edit.
        OnFieldTextChanged();
        // Enter on blank text is left unhandled and does nothing. Escape closes the sheet without
        // calling onConfirm.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                string value = box.Text?.Trim() ?? "";
                if (value.Length > 0)
                {
                    CloseSheet();
                    onConfirm(value);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                CloseSheet();
                e.Handled = true;
            }
        };

        // Focus and SelectAll come after ShowSheet. The initial text therefore opens fully
        // selected, which is the state EnableMouseReselectionFromFullSelection reacts to.
        ShowSheet(panel, 480);
        box.Focus();
        box.SelectAll();
    }

    /// <summary>
    /// When the box's whole text is selected and a left button press lands on the box or one of its
    /// visual descendants, the selection collapses before the TextBox handles the press. It uses
    /// the tunnel phase with handledEventsToo, so it still runs if a child marks the event handled.
    /// </summary>
    private static void EnableMouseReselectionFromFullSelection(
        InputElement inputScope,
        TextBox box)
    {
        inputScope.AddHandler(
            InputElement.PointerPressedEvent,
            (_, args) =>
            {
                // Presses from other sources, or with any button change other than a left press,
                // leave the selection alone.
                if (args.Source is not Visual source
                    || (source != box && !source.GetVisualAncestors().Contains(box))
                    || args.GetCurrentPoint(box).Properties.PointerUpdateKind
                        != PointerUpdateKind.LeftButtonPressed)
                {
                    return;
                }
                string? text = box.Text;
                // Min/Max accept selections made in either direction. Empty text or a partial
                // selection returns without change.
                if (text is not { Length: > 0 }
                    || Math.Min(box.SelectionStart, box.SelectionEnd) != 0
                    || Math.Max(box.SelectionStart, box.SelectionEnd) != text.Length)
                {
                    return;
                }
                // SelectionEnd may be the start of a backwards selection. For "report" selected
                // from 6 to 0, the caret lands at 0.
                int caret = box.SelectionEnd;
                box.SelectionStart = caret;
                box.SelectionEnd = caret;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>
    /// With a null foregroundKey the label is white, which suits the brand-coloured confirm button.
    /// The fixed 36 height and Stretch alignment let two buttons split a "*,*" grid evenly.
    /// </summary>
    private Button BuildDialogButton(string title, string backgroundKey, string? foregroundKey = null)
    {
        return new Button
        {
            Content = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                Foreground = foregroundKey is null
                    ? Brushes.White
                    : Brush(foregroundKey),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            Background = Brush(backgroundKey),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
    }

    // 「上传」按钮 —— 打开本地文件选择器，选中的源经 FilesEnvironment.UploadFiles 交给传输管道（Files 不持有传输引用）。
    private async Task PickAndUploadAsync(FilesViewModel vm, Visual? origin)
    {
        // Without an injected upload delegate this shows an error toast and opens no picker.
        if (vm.Environment.UploadFiles == null)
        {
            vm.ShowToast("上传引擎尚未接入（由组合根注入 FilesEnvironment.UploadFiles）", isError: true);
            return;
        }
        // The picker needs an owner Window. In any other top level this returns silently.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        LocalFilePickerWindow picker = new(new LocalFilePickerViewModel(SystemLocalFileSystem.Instance, LocalPickerMode.FilesAndFolders,
            null, true, AppServices.Instance?.Settings));
        // A null or empty result is treated as cancel, and nothing is uploaded.
        IReadOnlyList<string>? paths = await picker.ShowDialog<IReadOnlyList<string>>(owner);
        if (paths is { Count: > 0 })
        {
            if (origin is not null)
            {
                // Pins the fly origin at the centre of the origin in its own coordinates. An 80×32
                // button gives (40, 16).
                vm.Environment.PinTransferFlyOrigin?.Invoke(origin, new Point(origin.Bounds.Width / 2, origin.Bounds.Height / 2));
            }
            await SubmitUploadAsync(vm, paths).ConfigureAwait(true);
        }
    }

    // 先经 UploadIntake 准入检查，只把放行的子集交给 FilesEnvironment.UploadFiles。
    private static async Task SubmitUploadAsync(FilesViewModel vm, IReadOnlyList<string> paths)
    {
        // The delegate is read again here because this method is static and is called with only
        // the view model and paths.
        var upload = vm.Environment.UploadFiles;
        if (upload is null || paths.Count == 0) return;
        // Admission may drop some or all paths and reports through the view model's toast.
        IReadOnlyList<string> admitted = await BuildUploadIntake()
            .AdmitAsync(paths, vm.ShowToast).ConfigureAwait(true);
        if (admitted.Count == 0) return;
        // CurrentDirectoryId is read after the admission await, so the target is the folder open
        // when admission finishes.
        upload(admitted, vm.CurrentDirectoryId, vm.ShowToast);
    }

    /// 创建本页上传准入检查；过滤设置每次调用时重读，设置页的改动当次生效。
    private static UploadIntake BuildUploadIntake()
    {
        // With no AppServices instance, every hook is null, and only the background-inspection
        // flag is set.
        AppServices services = AppServices.Instance;
        return new UploadIntake
        {
            UploadSizeGuide = services is null ? null : services.UploadSizeGuide,
            EnsureSpace = services is null ? null : services.EnsureSpaceAsync,
            PresentGuide = services is null ? null : services.ShowMembershipGuide,
            FilterSetting = services is null
                ? null
                : () => services.Settings.GetString("uploadFilter", ".DS_Store,Thumbs.db,Desktop.ini"),
            InspectFileSystemInBackground = true,
        };
    }

    // 「新建」菜单
    private MenuFlyout BuildNewMenu(FilesViewModel vm)
    {
        var f = new MenuFlyout();
        // Folder creation reuses ShowTextInput with no initial text and no suffix. The Task
        // returned by CreateFolderAsync is discarded by the Action<string> callback.
        f.Items.Add(MenuEntry(L.T("新建文件夹"), ClientIconAsset.Folder, () =>
            ShowTextInput(L.T("新建文件夹"), string.Empty, L.T("请输入文件夹名称"), L.T("创建"), string.Empty,
                name => vm.CreateFolderAsync(name))));
        f.Items.Add(new Separator());
        // Each entry creates a blank cloud document of its type through NewDocumentAsync.
        f.Items.Add(MenuEntryFileType(L.T("Word 文档"), "docx", () => NewDocumentAsync(vm, BlankDocType.Word)));
        f.Items.Add(MenuEntryFileType(L.T("Excel 表格"), "xlsx", () => NewDocumentAsync(vm, BlankDocType.Excel)));
        f.Items.Add(MenuEntryFileType(L.T("PPT 演示"), "pptx", () => NewDocumentAsync(vm, BlankDocType.Ppt)));
        return f;
    }

    // 「新建 Word/Excel/PPT」—— 云端建空白文档，再在内嵌编辑器中打开。
    private async Task NewDocumentAsync(FilesViewModel vm, BlankDocType type)
    {
        // Returns silently when no AppServices instance exists.
        AppServices? services = AppServices.Instance;
        if (services is null) return;
        // 在线文档编辑仅限会员
        if (services.CurrentUser is null) await services.RefreshUserProfileAsync().ConfigureAwait(true);
        // The profile is refreshed only when no user is loaded, so that IsVip reflects the
        // refreshed state. Non-members get the membership guide and no document is created.
        if (!services.IsVip)
        {
            services.ShowMembershipGuide(MembershipGuideConfig.OnlineDocument);
            return;
        }
        (string Id, string PickCode, string Ext, string Name)? item = await vm.CreateDocumentAsync(type).ConfigureAwait(true);
        // A null result means creation failed, and nothing opens.
        if (item is not { } s) return;
        // Built locally from the returned tuple rather than reloaded, with the current directory
        // as parent and Size 0 for a new blank file.
        FileItem file = new()
        {
            Id = s.Id, ParentId = vm.CurrentDirectoryId, Name = s.Name, IsFolder = false, Size = 0,
            Ext = s.Ext, PickCode = s.PickCode
        };
        Uri? editUrl = Docs.DocEditorUrls.Editor(file.PickCode, file.Ext);
        // A null editor URL stops here without a message.
        if (editUrl is null) return;
        // The editor window gets download and share callbacks that route back through this page's
        // environment and share dialog.
        Docs.DocEditorWindow.Present(services, file, L.T("文档编辑"), editUrl,
            f => vm.Environment.Download?.Invoke(f),
            f => ShowShareDialog(vm, [f]),
            TopLevel.GetTopLevel(this) as Window);
    }

    // 云下载「添加任务」弹窗：弹窗视图模型绑定宿主 CloudDownloadViewModel。
    private void ShowCloudAddSheet(FilesViewModel vm)
    {
        // Without a host cloud-download model this shows an error toast and opens nothing.
        CloudDownloadViewModel? host = vm.Environment.CloudModel;
        if (host is null)
        {
            vm.ShowToast("云下载尚未接入", isError: true);
            return;
        }
        // Both view models are stored in fields so that the two handlers can tell their own sender
        // from others.
        var sheetVm = new AddCloudTaskSheetViewModel(host, null);
        sheetVm.PropertyChanged += OnCloudAddSheetPropertyChanged;
        _cloudAddSheetVm = sheetVm;
        host.PropertyChanged += OnCloudAddHostPropertyChanged;
        _cloudAddHostVm = host;
        // Called on the host before the sheet view is created and shown.
        host.PrepareExternalAddSheet();
        var view = new AddCloudTaskSheetView { DataContext = sheetVm };
        ShowSheet(view, 620);
    }

    // 宿主进入 BT 选择时关闭弹窗并跳转到云下载页。
    private void OnCloudAddHostPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores notifications from any host other than the one this sheet was opened with.
        if (sender is not CloudDownloadViewModel host || host != _cloudAddHostVm) return;
        // A null property name means all properties changed, so it is treated like a BtSelect
        // change.
        if (e.PropertyName is not (null or nameof(CloudDownloadViewModel.BtSelect))) return;
        if (host.BtSelect is null) return;
        // openPage is read before CloseSheet and invoked after it, so the page switch follows the
        // sheet closing.
        Action? openPage = (DataContext as FilesViewModel)?.Environment.OpenCloudDownloadPage;
        CloseSheet();
        openPage?.Invoke();
    }

    /// <summary>
    /// Closes the sheet only when Dismissed is reported and the stored sheet view model reads true.
    /// </summary>
    private void OnCloudAddSheetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AddCloudTaskSheetViewModel.Dismissed) || _cloudAddSheetVm?.Dismissed != true)
        {
            return;
        }
        CloseSheet();
    }

    // 「排序筛选」弹层
    private X115Flyout BuildSortFilterFlyout(FilesViewModel vm)
    {
        // The panel gets a snapshot of HiddenModeOn taken when the flyout is built. Each callback
        // hides the flyout before opening its sheet or overlay.
        var flyout = new X115Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        flyout.Content = new SortFilterPanelView
        {
            DataContext = vm,
            HiddenModeOn = vm.HiddenModeOn,
            OnRequestEnterHiddenMode = () =>
            {
                flyout.Hide();
                ShowSecurityVerifySheet(vm);
            },
            OnExitHiddenMode = () =>
            {
                flyout.Hide();
                ConfirmExitHiddenMode(vm);
            },
            OnShowShortcutHelp = () =>
            {
                flyout.Hide();
                ShowShortcutHelp();
            }
        };
        return flyout;
    }

    /// <summary>
    /// Both outcomes reset RequestExtFilterDialog, and applying the chosen extension runs without
    /// being awaited.
    /// </summary>
    private void ShowSuffixFilterSheet(FilesViewModel vm)
    {
        var dialog = new SuffixFilterDialogView
        {
            Initial = vm.ExtFilter,
            OnConfirm = ext =>
            {
                CloseSheet();
                vm.RequestExtFilterDialog = false;
                _ = vm.ApplyExtFilterAsync(ext);
            },
            OnCancel = () =>
            {
                CloseSheet();
                vm.RequestExtFilterDialog = false;
            }
        };
        ShowSheet(dialog, WideConfirmCardWidth);
    }

    /// <summary>
    /// Both outcomes clear MoveConflictPrompt. Cancel resolves nothing, and confirm resolves the
    /// same prompt with the chosen policy without awaiting.
    /// </summary>
    private void ShowMoveConflictSheet(FilesViewModel vm, MoveConflictPrompt prompt)
    {
        var dialog = new MoveConflictView
        {
            Prompt = prompt,
            OnConfirm = policy =>
            {
                CloseSheet();
                vm.MoveConflictPrompt = null;
                _ = vm.ResolveMoveConflictsAsync(prompt, policy);
            },
            OnCancel = () =>
            {
                CloseSheet();
                vm.MoveConflictPrompt = null;
            }
        };
        ShowSheet(dialog, 440);
    }

    // 进入隐藏模式前的安全密钥验证
    private void ShowSecurityVerifySheet(FilesViewModel vm)
    {
        // Verify returns null on success. On failure it returns vm.LastVerifyError, or a default
        // message when that is null, for the view to show.
        var dialog = new SecurityVerifyView
        {
            SafetyNotes = HiddenModeSafetyNotes,
            Verify = async code =>
            {
                bool verified = await vm.VerifyAndEnterHiddenModeAsync(code).ConfigureAwait(true);
                return verified ? null : vm.LastVerifyError ?? L.T("安全密钥不正确");
            },
            OnForgot = () =>
                vm.ShowToast(L.T("请前往 115生活网页版，在「设置 → 账号安全」中重置安全密钥。"), isError: false),
            OnClose = () =>
            {
                // Closing resets NeedEnterHiddenPassword, whether or not verification succeeded.
                CloseSheet();
                vm.NeedEnterHiddenPassword = false;
            }
        };
        ShowSheet(dialog, 420);
    }

    private void ShowShortcutHelp()
    {
        // The panel is shown as an overlay rather than a sheet, dismisses itself through
        // CloseOverlay and takes focus once shown.
        var help = new FileShortcutHelpPanelView { OnDismiss = CloseOverlay };
        ShowOverlay(help);
        help.Focus();
    }

    private void ShowRemarkEditor(FilesViewModel vm, FileItem item)
    {
        // OnSave reports success at once while SetRemarkAsync runs unobserved.
        RemarkEditorWindow editor = RemarkEditorWindow.Present(TopLevel.GetTopLevel(this) as Window, new RemarkEditorOptions
        {
            OnSave = html =>
            {
                _ = vm.SetRemarkAsync(item, html);
                return true;
            }
        });
        // The editor opens first, and the stored remark is loaded afterwards and pushed in with
        // SetContent.
        _ = LoadRemarkIntoAsync(vm, item, editor);
    }

    private static async Task LoadRemarkIntoAsync(FilesViewModel vm, FileItem item, RemarkEditorWindow window)
    {
        string remark = await vm.LoadRemarkAsync(item).ConfigureAwait(true);
        window.SetContent(remark);
    }

    // 应用菜单的文件操作经 Messenger 分发到本页
    private void AttachMenuActions()
    {
        // With no view model or messenger, nothing is registered and _menuMessenger stays as it
        // was.
        IMessenger? messenger = Vm?.Environment.Messenger;
        if (messenger is null) return;
        _menuMessenger = messenger;
        // The static handler receives the view as the recipient and captures nothing; registration
        // is keyed on this view.
        messenger.Register<FilesView, AppMenuFilesActionMessage>(this, static (view, m) => view.HandleMenuAction(m.Command));
    }

    private void DetachMenuActions()
    {
        // Unregisters from the stored messenger rather than the current one, so it matches the
        // registration made in AttachMenuActions.
        _menuMessenger?.Unregister<AppMenuFilesActionMessage>(this);
        _menuMessenger = null;
    }

    private void HandleMenuAction(AppMenuCommand command)
    {
        // Commands are dropped when this view is not handling global commands or when the router
        // says the command needs no view.
        if (!HandlesGlobalCommands || !AppMenuFilesActionRouter.RequiresView(command)) return;
        if (AppMenuFilesActionRouter.Map(command) is not { } action) return;
        Execute(action, false);
    }

    /// <summary>
    /// Pending CompletedToast and PendingArchiveReopen values are replayed right after subscribing,
    /// so values set before attach are still handled.
    /// </summary>
    private void AttachBackgroundExtract()
    {
        AppServices? services = AppServices.Instance;
        if (services is null) return;
        _backgroundExtract = services.BackgroundExtract;
        _backgroundExtract.PropertyChanged += OnBackgroundExtractChanged;
        if (_backgroundExtract.CompletedToast != null)
        {
            OnBackgroundExtractChanged(_backgroundExtract, new PropertyChangedEventArgs("CompletedToast"));
        }
        if (_backgroundExtract.PendingArchiveReopen != null)
        {
            OnBackgroundExtractChanged(_backgroundExtract, new PropertyChangedEventArgs("PendingArchiveReopen"));
        }
    }

    private void DetachBackgroundExtract()
    {
        // Only the coordinator stored by AttachBackgroundExtract is unsubscribed; a second call
        // does nothing.
        if (_backgroundExtract is { } coordinator)
        {
            coordinator.PropertyChanged -= OnBackgroundExtractChanged;
            _backgroundExtract = null;
        }
    }

    private void OnBackgroundExtractChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Needs both a coordinator and a view model; otherwise the notification is ignored.
        if (_backgroundExtract is not { } coordinator || Vm is not { } vm) return;
        switch (e.PropertyName)
        {
            case "Current":
                RebuildStatus();
                break;
            case "CompletedToast":
                if (coordinator.CompletedToast is { } toast)
                {
                    vm.ShowToast(toast, isError: false);
                    // The toast is cleared after showing, so each message is shown once.
                    coordinator.CompletedToast = null;
                }
                break;
            case "PendingArchiveReopen":
                if (coordinator.PendingArchiveReopen is { } archive)
                {
                    // Cleared before the preview opens, so a later notification for this property
                    // finds null and does nothing.
                    coordinator.PendingArchiveReopen = null;
                    ShowArchivePreview(vm, archive);
                }
                break;
        }
    }
}
