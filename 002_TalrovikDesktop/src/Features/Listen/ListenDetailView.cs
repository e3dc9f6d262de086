using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Talrovik.Desktop.Features.Player;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Listen;
using K = Talrovik.Desktop.Features.Listen.ListenViewKit;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 听单/所藏详情（<see cref="ListenDetailViewModel"/>）：封面与信息、播放、添加文件与子集、编辑、收藏、分享给老乡、删除；
/// 文件可排序，点一下即播放，右键移除或上移下移；子集右键解除关联。
/// </summary>
public sealed class ListenDetailView : UserControl
{
    private readonly ListenDetailViewModel _vm;
    private readonly ListenShelfView _shelf;
    private readonly ScrollViewer _scroll = new();

    public ListenDetailView(ListenDetailViewModel vm, ListenShelfView shelf)
    {
        _vm = vm;
        _shelf = shelf;
        vm.PropertyChanged += (_, _) => Build();
        Build();
    }

    private void Build()
    {
        var vm = _vm;
        var d = vm.Detail;
        var body = new StackPanel { Spacing = 6 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        head.Children.Add(new Border
        {
            Width = 160, Height = 160, CornerRadius = new CornerRadius(8), ClipToBounds = true, IsVisible = vm.ShowCover,
            Child = new CachedThumbImage { Source = vm.HeaderCoverUrl, Placeholder = MediaDefaultThumbnail.Create(MediaDefaultThumbnailKind.Listen, MediaDefaultThumbnailAspect.SmallSquare1By1, 160, 160) },
        });
        var info = new StackPanel { Spacing = 4, MaxWidth = 560 };
        info.Children.Add(K.Label(this, d?.Description ?? "", 13, "X115.TextSub"));
        if (d != null)
        {
            info.Children.Add(K.Label(this, string.Join(" / ", d.Types.Select(t => t.Name)), 12, "X115.TextMuted"));
            info.Children.Add(K.Label(this, string.Join("  ", d.Ratings.Select(r => $"{(Enum.IsDefined((ListenRatingPlatform)r.PlatformId) ? ((ListenRatingPlatform)r.PlatformId).Name() : r.PlatformName)} {r.Rating.ToString(CultureInfo.InvariantCulture)}")), 12, "X115.TextMuted"));
            info.Children.Add(K.Label(this, string.Join("  ", d.RelatedPeople.Select(p => $"{vm.RoleName(p)} {p.Value}")), 12, "X115.TextMuted"));
            info.Children.Add(K.Label(this, string.Join("  ", new[] { d.Country, d.Language, d.ReleaseDate, d.DurationText }.Where(x => !string.IsNullOrEmpty(x))), 12, "X115.TextMuted"));
        }
        head.Children.Add(info);
        body.Children.Add(head);
        var actions = new WrapPanel { Margin = new Thickness(0, 8) };
        actions.Children.Add(K.Action(this, "听", () => { if (K.AudioPlayer is { } p) vm.PlayAll(p); }, true));
        actions.Children.Add(K.Action(this, "添加文件", () => _shelf.ShowPicker(ListenFilePickerViewModel.PickerMode.AudioMulti, null,
            files => _ = vm.AddFilesAsync(files.Select(f => f.Id).ToList()), this)));
        actions.Children.Add(K.Action(this, "添加子集", () => _shelf.ShowRelatePicker(vm.MultimediaId, ids => _ = vm.AddChildrenAsync(ids), this)));
        actions.Children.Add(K.Action(this, "编辑", () => _shelf.ShowEdit(vm)));
        actions.Children.Add(K.Action(this, vm.IsCollection ? "取消收藏" : "收藏", () => _ = vm.ToggleCollectionAsync()));
        actions.Children.Add(K.Action(this, vm.ShowCover ? "隐藏封面" : "显示封面", () => _ = vm.ToggleShowCoverAsync()));
        actions.Children.Add(K.Action(this, "生成封面", () => _ = vm.GenerateCoverAsync()));
        actions.Children.Add(K.Action(this, "分享给老乡", () => _shelf.Show(new PlayerDetailShareConfirmView
        {
            VerticalAlignment = VerticalAlignment.Center, OnCancel = () => _shelf.Show(this),
            OnConfirm = related => _shelf.Show(new ContactPickerSheetView
            {
                Service = vm.ContactService, Title = "选择分享的老乡", ConfirmTitle = "分享", OnCancel = () => _shelf.Show(this),
                OnConfirm = contacts => { _shelf.Show(this); _ = vm.SendDetailToFellowsAsync(contacts, related); },
            }),
        })));
        actions.Children.Add(K.Action(this, "删除", () => _ = vm.DeleteDetailAsync(_shelf.BackToShelf)));
        body.Children.Add(actions);
        body.Children.Add(K.Error(this, vm.ErrorMessage ?? vm.ActionError));
        body.Children.Add(K.Label(this, vm.InfoMessage ?? "", 12, "X115.Brand"));
        body.Children.Add(K.Label(this, L.F("共 {0} 个文件", vm.Files.Count), 13, "X115.TextSub"));
        var sorts = new WrapPanel();
        foreach (var s in Enum.GetValues<ListenFileSort>())
            sorts.Children.Add(K.Action(this, (s switch { ListenFileSort.UploadTime => "上传时间", ListenFileSort.FileName => "文件名", ListenFileSort.FileSize => "文件大小", ListenFileSort.RelatedTime => "关联时间", _ => "自定义" })
                + (s == vm.Sort ? vm.Asc ? " ↑" : " ↓" : ""), () => vm.ApplySort(s, s == vm.Sort ? !vm.Asc : vm.Asc), s == vm.Sort));
        body.Children.Add(sorts);
        foreach (var file in vm.Files)
        {
            var row = K.Row(this, file.FileName, file.DurationText, () => { if (K.AudioPlayer is { } p) vm.Play(file, p); });
            K.WithLocContextMenu(row, (() => L.T("上移"), false, () => _ = vm.MoveAsync(file, -1)), (() => L.T("下移"), false, () => _ = vm.MoveAsync(file, 1)),
                (() => L.T("从听单移除"), true, () => _ = vm.RemoveAsync(file)));
            body.Children.Add(row);
        }
        foreach (var child in vm.Children)
        {
            var row = K.Row(this, child.DisplayTitle, L.T("子集"), () => _shelf.ShowDetail(child.MultimediaId, child.DisplayTitle, child.CoverUrl, false));
            K.WithLocContextMenu(row, (() => L.T("解除关联"), true, () => _ = vm.RemoveChildAsync(child)));
            body.Children.Add(row);
        }
        Content = K.Page(this, d?.Title ?? vm.InitialTitle, _shelf.BackToShelf, _scroll, body);
    }
}
