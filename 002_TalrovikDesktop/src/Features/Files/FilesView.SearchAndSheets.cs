  /*
   * Builds the file browser's search-history popup and its modal surfaces: sheets, overlays and
   * confirmation dialogs. It also has small helpers for video watch progress and durations.
   * Pressing the search capsule focuses the search box and opens the history popup. While the
   * popup is open, a LayoutUpdated subscription keeps it positioned under the capsule, and closing
   * it unsubscribes and empties the host. The _searchHistoryOpen flag is the single source of open
   * state, so every open, refresh, position and close call checks it first. Sheets, overlays and
   * dialogs each own one host panel, whose children are replaced on show and cleared on close.
   */
  using System;
  using System.Globalization;
  using System.Linq;
  using Avalonia;
  using Avalonia.Controls;
  using Avalonia.Controls.Primitives;
  using Avalonia.Input;
  using Avalonia.Interactivity;
  using Avalonia.Layout;
  using Avalonia.Media;
  using Avalonia.Media.Imaging;
  using Avalonia.VisualTree;
  using Talrovik.Desktop.Features.Cloud;
  using Talrovik.Desktop.Features.Preview;
  using Talrovik.Desktop.Localization;
  using Zalbelor.Net.Files;
  using Talrovik.Desktop.UI;

  namespace Talrovik.Desktop.Features.Files;

  public partial class FilesView : UserControl
  {
      /// <summary>
      /// Folders and non-video items give null, and items marked as played to the end give 100.
      /// Anything else gives an integer percentage of watched seconds over duration, clamped to
      /// 1..100. For example, 30 of 3600 seconds is 30*100/3600 = 0 by integer division, which is
      /// raised to 1. 4000 of 3600 seconds is 111, which is capped at 100.
      /// </summary>
      internal static int? WatchPercentOf(FileItem item)
      {
          if (item.IsFolder || PreviewKindClassifier.Of(item) != PreviewKind.Video) return null;
          if (item.IsPlayedEnd) return 100;
          // Without a positive duration and some watched time there is no progress to show, and
          // this also prevents a division by zero below.
          if (item.PlayDuration is not { } total || total <= 0 || item.WatchedSeconds <= 0) return null;
          return Math.Min(100, Math.Max(1, item.WatchedSeconds * 100 / total));
      }

      /// <summary>
      /// A folder's duration comes from the view model's FolderDurations map, keyed by item id, and
      /// a missing entry gives null. A file uses its own PlayDuration.
      /// </summary>
      private static int? DurationSecondsOf(FilesViewModel vm, FileItem item) => item.IsFolder
          ? (vm.FolderDurations.TryGetValue(item.Id, out var seconds) ? (int?)seconds : null)
          : item.PlayDuration;

      /// <summary>
      /// Draws two diagonals in an 8x8 path space, scaled uniformly to the requested size. The
      /// stroke colour is looked up by theme key through Brush.
      /// </summary>
      private Avalonia.Controls.Shapes.Path BuildXMark(double size, string colorKey) => new()
      {
          Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"),
          Stroke = Brush(colorKey),
          StrokeThickness = 1.4,
          StrokeLineCap = PenLineCap.Round,
          Width = size,
          Height = size,
          Stretch = Stretch.Uniform,
          VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
          HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
      };

      /// <summary>
      /// An item without a pick code only gets an error toast. Otherwise the player is opened
      /// through AppServices with the view model's current sort. If AppServices.Instance is null,
      /// nothing happens and no message is shown.
      /// </summary>
      internal static void OpenDisc(FilesViewModel vm, FileItem item)
      {
          if (string.IsNullOrEmpty(item.PickCode))
          {
              vm.ShowToast(L.T("缺少提取码"), isError: true);
              return;
          }
          AppServices.Instance?.Windows.OpenVideoPlayer(new ReplayablePlaybackSource<FileItem>(item), 0, null, vm.Sort, null, null, null);
      }

      private void AttachSearchCapsule(Border capsule)
      {
          _searchCapsule = capsule;
          // Tunnel routing lets the capsule see the press before its inner children, such as the
          // text box, get it. Presses already marked handled higher up are ignored.
          capsule.AddHandler(InputElement.PointerPressedEvent, OnSearchCapsulePressed,
              RoutingStrategies.Tunnel, handledEventsToo: false);
      }

      private void OnSearchCapsulePressed(object? sender, PointerPressedEventArgs args)
      {
          var vm = Vm;
          if (vm is null) return;
          // A press on the clear button, or on anything inside it, is left alone so that clearing
          // the text does not reopen the history.
          if (_searchClearButton is { } clear
              && args.Source is Visual visual
              && (ReferenceEquals(visual, clear)
                  || visual.GetVisualAncestors().Contains(clear)))
              return;
          // History is not offered while a sheet, dialog or overlay covers the view.
          if (SheetHost.IsVisible || DialogHost.IsVisible || OverlayHost.IsVisible) return;

          _searchBox?.Focus();
          // Focus is always moved to the search box, but the popup opens only when there is at
          // least one saved keyword.
          if (vm.SearchHistory.Count > 0) OpenSearchHistory();
      }

      private void OnRootPointerPressed(object? sender, PointerPressedEventArgs args)
      {
          // Closes the popup on any press outside both the popup and the capsule. Presses on the
          // capsule are left to OnSearchCapsulePressed. Because && binds tighter than ||, the last
          // test reads as "capsule is set and contains the press".
          if (!_searchHistoryOpen ||
              args.Source is not Visual visual ||
              IsWithin(visual, SearchHistoryHost) ||
              _searchCapsule is { } capsule && IsWithin(visual, capsule))
              return;
          CloseSearchHistory();
      }

      private static bool IsWithin(Visual candidate, Visual container) =>
          ReferenceEquals(candidate, container) || candidate.GetVisualAncestors().Contains(container);

      private void OpenSearchHistory()
      {
          // This guard stops a second LayoutUpdated subscription, which would position the popup
          // twice per layout pass and need two unsubscriptions to remove.
          if (_searchHistoryOpen) return;
          _searchHistoryOpen = true;
          LayoutUpdated += OnSearchHistoryLayoutUpdated;
          RefreshSearchHistory();
      }

      private void CloseSearchHistory()
      {
          // This guard makes sure the handler is removed only once, even when Close is called
          // repeatedly.
          if (!_searchHistoryOpen) return;
          _searchHistoryOpen = false;
          LayoutUpdated -= OnSearchHistoryLayoutUpdated;
          SearchHistoryHost.Children.Clear();
          SearchHistoryHost.IsVisible = false;
      }

      private void OnSearchHistoryLayoutUpdated(object? sender, System.EventArgs e) =>
          PositionSearchHistory();

      private void RefreshSearchHistory()
      {
          // Rebuilds the panel from the current history, and does nothing while the popup is
          // closed. If the history has become empty, for example after the last tag is removed,
          // the popup closes instead.
          if (!_searchHistoryOpen) return;
          var vm = Vm;
          if (vm is null || vm.SearchHistory.Count == 0)
          {
              CloseSearchHistory();
              return;
          }

          SearchHistoryHost.Children.Clear();
          SearchHistoryHost.Children.Add(BuildSearchHistoryPanel(vm));
          SearchHistoryHost.IsVisible = true;
          PositionSearchHistory();
      }

      private void PositionSearchHistory()
      {
          // Gives up silently unless the popup is open, the capsule is attached, a panel exists,
          // and the capsule can be translated into RootPanel coordinates.
          if (!_searchHistoryOpen || _searchCapsule is not { } capsule ||
              SearchHistoryHost.Children.Count == 0 || SearchHistoryHost.Children[0] is not { } panel ||
              capsule.TranslatePoint(new Point(0, 0), RootPanel) is not { } origin)
              return;

          const double width = 300;
          // Centres the 300-wide panel under the capsule, then keeps it 8 px from each edge.
          // Example: a capsule at x=20 that is 200 wide gives left = 20 + (200-300)/2 = -30, which
          // clamps to 8. On a root 1000 wide, the right limit is 692. On a root narrower than 316,
          // the Max keeps rightLimit at 8 so that Clamp's minimum never exceeds its maximum.
          var left = origin.X + (capsule.Bounds.Width - width) / 2;
          var rightLimit = Math.Max(8, RootPanel.Bounds.Width - width - 8);
          var clampedLeft = Math.Clamp(left, 8, rightLimit);
          var top = origin.Y + 38;
          var margin = new Thickness(clampedLeft, top, 0, 0);
          // Assigning only on change stops this LayoutUpdated handler from invalidating layout
          // again on every pass.
          if (panel.Margin != margin) panel.Margin = margin;
      }

      /// <summary>
      /// Builds a header holding a title and a clear-all button, then one wrapping tag per keyword
      /// in history order. Its 300 width matches the constant in PositionSearchHistory.
      /// </summary>
      private Border BuildSearchHistoryPanel(FilesViewModel vm)
      {
          var panel = new StackPanel { Width = 300 };

          var header = new Grid
          {
              ColumnDefinitions = new ColumnDefinitions("*,Auto"),
              Margin = new Thickness(14, 12, 14, 8),
          };
          header.Children.Add(Text("搜索历史", 12, "X115.TextSub", FontWeight.Medium).Loc());
          var clearButton = PlainButton(new StackPanel
          {
              Orientation = Orientation.Horizontal,
              Spacing = 3,
              VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
              Children =
              {
                  Icon(ClientIconAsset.Delete, 14, "X115.Meta"),
                  Text("清空", 12, "X115.Meta", FontWeight.Normal).Loc(),
              },
          }, L.T("清空全部搜索历史"));
          // Clear-all goes through a confirmation instead of clearing at once.
          clearButton.Click += (_, _) => ConfirmClearSearchHistory(vm);
          Grid.SetColumn(clearButton, 1);
          header.Children.Add(clearButton);
          panel.Children.Add(header);

          var tags = new WrapPanel
          {
              Orientation = Orientation.Horizontal,
              Margin = new Thickness(14, 0, 14, 14),
          };
          foreach (var keyword in vm.SearchHistory) tags.Children.Add(BuildSearchHistoryTag(vm, keyword));
          panel.Children.Add(tags);

          return new Border
          {
              Width = 300,
              Background = Brush("X115.SurfaceElevated"),
              BorderBrush = Brush("X115.Hairline"),
              BorderThickness = new Thickness(1),
              CornerRadius = new CornerRadius(12),
              BoxShadow = BoxShadows.Parse("0 6 14 0 #2E000000"),
              HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
              VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
              Child = panel,
          };
      }

      /// <summary>
      /// Uses the inline layout, with Cancel beside the single clear action. Confirming clears the
      /// view model's history and closes the popup.
      /// </summary>
      private void ConfirmClearSearchHistory(FilesViewModel vm) => ShowInlineConfirm(
          L.T("清空搜索历史？"),
          L.T("全部历史搜索词都会被移除，且不可恢复。"),
          (L.T("清空"), true, () =>
          {
              vm.ClearSearchHistory();
              CloseSearchHistory();
          }),
          ConfirmCardWidth);

      /// <summary>
      /// Each tag is a keyword button with a remove button stacked on it at the top right in the
      /// same Panel. The remove button appears only while the pointer is over the tag. The
      /// transparent background makes the whole tag area hit-testable, so enter and exit fire
      /// reliably.
      /// </summary>
      private Panel BuildSearchHistoryTag(FilesViewModel vm, string keyword)
      {
          var label = new TextBlock
          {
              Text = TruncateHistoryKeyword(keyword),
              MaxWidth = 244,
              TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
              FontSize = 12,
              Foreground = Brush("X115.TextMain"),
              VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
          };
          var capsule = new Border
          {
              Background = Brush("X115.SearchBg"),
              CornerRadius = new CornerRadius(999),
              Padding = new Thickness(12, 6),
              Child = label,
          };
          var open = PlainButton(capsule, keyword);
          open.Margin = new Thickness(0, 5, 5, 0);
          open.Click += (_, _) =>
          {
              // The popup closes before the search starts, and the returned task is not awaited.
              CloseSearchHistory();
              _ = vm.SearchHistoryKeywordAsync(keyword);
          };

          var remove = PlainButton(BuildHistoryRemoveGlyph(), L.T("删除这条搜索历史"));
          remove.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
          remove.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
          remove.IsVisible = false;
          remove.Click += (_, _) =>
          {
              // After a removal the whole panel is rebuilt, and removing the last keyword closes
              // the popup through RefreshSearchHistory.
              vm.RemoveHistory(keyword);
              RefreshSearchHistory();
          };

          var root = new Panel { Background = Brushes.Transparent };
          root.Margin = new Thickness(0, 0, 3, 3);
          root.Children.Add(open);
          root.Children.Add(remove);
          root.PointerEntered += (_, _) =>
          {
              capsule.Background = Brush("X115.BtnHoverBg");
              remove.IsVisible = true;
          };
          root.PointerExited += (_, _) =>
          {
              capsule.Background = Brush("X115.SearchBg");
              remove.IsVisible = false;
          };
          return root;
      }

      private Border BuildHistoryRemoveGlyph() => new()
      {
          Width = 14,
          Height = 14,
          CornerRadius = new CornerRadius(7),
          Background = Brush("X115.SurfaceElevated"),
          BorderBrush = Brush("X115.Hairline"),
          BorderThickness = new Thickness(1),
          Child = BuildXMark(6, "X115.Meta"),
      };

      /// <summary>
      /// Counts text elements rather than chars, so surrogate pairs and combining sequences are
      /// never split. For a 12-element keyword, reaching the 11th element with count at 10 cuts at
      /// that element's start and appends an ellipsis. A keyword of ten elements or fewer,
      /// including an empty one, is returned unchanged.
      /// </summary>
      private static string TruncateHistoryKeyword(string keyword)
      {
          var elements = StringInfo.GetTextElementEnumerator(keyword);
          var count = 0;
          while (elements.MoveNext())
          {
              if (count == 10)
                  return keyword[..elements.ElementIndex] + "…";
              count++;
          }
          return keyword;
      }

      /// <summary>
      /// A new array is built on each access, so the texts go through L.T each time they are read.
      /// </summary>
      private static string[] HiddenModeSafetyNotes => new[]
      {
          L.T("验证通过后将进入隐藏模式，加密文件重新显示"),
          L.T("密钥仅本地加密后用于校验，不会明文上传"),
      };

      /// <summary>
      /// Replaces any sheet already shown. The card has a fixed size, 560 by 520 by default, and is
      /// then capped to the host's current bounds.
      /// </summary>
      private void ShowSheet(Control content, double width = 560, double height = 520)
      {
          var card = new Border
          {
              Width = width,
              Height = height,
              CornerRadius = new CornerRadius(12),
              Background = Brush("X115.Surface"),
              ClipToBounds = true,
              HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
              VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
              Child = content,
          };
          SheetHost.Children.Clear();
          SheetHost.Children.Add(card);
          SheetHost.IsVisible = true;
          ClampSheetToHost();
      }

      private void ClampSheetToHost()
      {
          // MaxWidth and MaxHeight override the fixed Width and Height when the host is smaller. A
          // zero host size, as before the first layout, leaves the card uncapped.
          if (SheetHost.Children.Count == 0 || SheetHost.Children[0] is not Layoutable card) return;
          var hostSize = SheetHost.Bounds;
          card.MaxWidth = hostSize.Width > 0 ? hostSize.Width : double.PositiveInfinity;
          card.MaxHeight = hostSize.Height > 0 ? hostSize.Height : double.PositiveInfinity;
      }

      private void OnSheetHostPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
      {
          // Re-caps the card whenever the host's bounds change while a sheet is visible.
          if (args.Property == BoundsProperty && SheetHost.IsVisible) ClampSheetToHost();
      }

      private void CloseSheet()
      {
          // Detaches the cloud-add handlers and drops both view model references before the sheet
          // content is removed.
          if (_cloudAddSheetVm is not null)
          {
              _cloudAddSheetVm.PropertyChanged -= OnCloudAddSheetPropertyChanged;
              _cloudAddSheetVm = null;
          }
          if (_cloudAddHostVm is not null)
          {
              _cloudAddHostVm.PropertyChanged -= OnCloudAddHostPropertyChanged;
              _cloudAddHostVm = null;
          }
          SheetHost.Children.Clear();
          SheetHost.IsVisible = false;
      }

      private void ShowOverlay(Control content)
      {
          OverlayHost.Children.Clear();
          OverlayHost.Children.Add(content);
          OverlayHost.IsVisible = true;
      }

      private void CloseOverlay()
      {
          OverlayHost.Children.Clear();
          OverlayHost.IsVisible = false;
      }

      /// <summary>
      /// Stacked layout: one full-width button per action, in the order given, with Cancel last.
      /// </summary>
      private void ShowConfirm(string title, string message, params (string text, bool danger, Action onClick)[] actions) =>
          ShowConfirmCore(title, message, inlineButtons: false, actions, cardWidth: ConfirmCardWidth);

      /// <summary>
      /// Inline layout: Cancel in the left column and the single given action in the right column.
      /// </summary>
      private void ShowInlineConfirm(string title, string message, (string text, bool danger, Action onClick) action,
          double cardWidth = ConfirmCardWidth) =>
          ShowConfirmCore(title, message, inlineButtons: true, new[] { action }, cardWidth);

      private void ShowConfirmCore(string title, string message, bool inlineButtons,
          (string text, bool danger, Action onClick)[] actions, double cardWidth = ConfirmCardWidth, string? detail = null)
      {
          // The first CreateButton call gets the "primary" class and every later call gets
          // "secondary". The order of the calls below therefore decides which button is primary.
          bool isFirstAction = true;

          Button CreateButton(string text, bool danger, Action onClick)
          {
              bool isPrimary = isFirstAction;
              isFirstAction = false;

              var textBlock = Text(text, 13, InvertTextKey, FontWeight.Medium).Loc();

              // Each button closes the dialog before running its action. An action that opens a
              // new confirmation therefore shows it after the clear, rather than having it
              // cleared.
              return new Button
              {
                  Content = textBlock,
                  Height = 40,
                  HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                  CornerRadius = new CornerRadius(8),
                  Classes = { isPrimary ? "primary" : "secondary" }
              }.With(b => b.Click += (_, _) => { CloseDialog(); onClick(); });
          }

          var content = new StackPanel
          {
              Width = cardWidth,
              Margin = new Thickness(20),
              Spacing = 12
          };

          content.Children.Add(new TextBlock
          {
              Text = title,
              FontSize = 15,
              FontWeight = FontWeight.SemiBold,
              Foreground = Brush("X115.TextMain"),
              TextWrapping = TextWrapping.Wrap
          });

          // Message and detail lines are added only when non-empty, so a null or empty value adds
          // no blank row.
          if (!string.IsNullOrEmpty(message))
          {
              content.Children.Add(new TextBlock
              {
                  Text = message,
                  FontSize = 12,
                  Foreground = Brush("X115.TextSub"),
                  TextWrapping = TextWrapping.Wrap
              });
          }

          if (!string.IsNullOrEmpty(detail))
          {
              content.Children.Add(new TextBlock
              {
                  Text = detail,
                  FontSize = 12,
                  Foreground = Brush("X115.TextMuted"),
                  TextWrapping = TextWrapping.Wrap
              });
          }

          if (inlineButtons)
          {
              // 双按钮并排。
              var grid = new Grid
              {
                  Margin = new Thickness(0, 4, 0, 0),
                  ColumnDefinitions = new ColumnDefinitions("*,*"),
                  ColumnSpacing = 8
              };

              var cancel = CreateButton(L.T("取消"), false, () => CloseDialog());
              Grid.SetColumn(cancel, 0);
              grid.Children.Add(cancel);

              // Only the first action is used in inline mode, and any further entries in the array
              // are ignored.
              var a = actions[0];
              var primary = CreateButton(a.text, a.danger, a.onClick);
              Grid.SetColumn(primary, 1);
              grid.Children.Add(primary);

              content.Children.Add(grid);
          }
          else
          {
              var stack = new StackPanel
              {
                  Margin = new Thickness(0, 4, 0, 0),
                  Spacing = 8
              };

              foreach (var a in actions)
              {
                  stack.Children.Add(CreateButton(a.text, a.danger, a.onClick));
              }

              stack.Children.Add(CreateButton(L.T("取消"), false, () => CloseDialog()));
              content.Children.Add(stack);
          }

          // Only one dialog exists at a time, and a new one replaces whatever was showing.
          DialogHost.Children.Clear();

          DialogHost.Children.Add(new Border
          {
              Background = Brush("X115.Surface"),
              CornerRadius = new CornerRadius(12),
              Padding = new Thickness(20),
              HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
              VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
              Child = content
          });

          DialogHost.IsVisible = true;
      }

      private void CloseDialog()
      {
          DialogHost.Children.Clear();
          DialogHost.IsVisible = false;
      }
  }
