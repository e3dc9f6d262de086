namespace Talrovik.Desktop.Platform;

/// <summary>
/// fcitx5 候选词排列方式，多行文本输入弹窗遵循输入法的同一选项，不另开一套排列方式。
/// 无法确定（无输入法、未选定）时保持 <see cref="NotSet"/>，调用方据此退回窗口宽高比等默认判断。
/// </summary>
internal enum FcitxCandidateLayout
{
    /// <summary>未确定，由调用方决定。</summary>
    NotSet,
    /// <summary>竖排（上下）。</summary>
    Vertical,
    /// <summary>横排（左右）。</summary>
    Horizontal
}
