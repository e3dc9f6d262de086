using Zalbelor.Net.Files;


namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 音频播放能力：打开当前曲目并带上所在歌单。
/// </summary>
public interface IListenAudioPlayer
{
    // 打开当前曲目，playlist = 所在歌单。
    void Open(FileItem item, IReadOnlyList<FileItem> playlist);
}

/// <summary>
/// 首字母拼音接缝：把文件名首字归到拼音首字母。
/// </summary>
public interface IPinyinInitialProvider
{
    // 取汉字串的首字母；不识别时返回 null。
    string? Initial(string value);
}

/// <summary>
/// 最近播放持久化缝。
/// </summary>
public interface IListenRecentsStore
{
    // 读某键的最近记录条目串。
    IReadOnlyList<string> Read(string key);

    // 写某键的最近记录条目串。
    void Write(string key, IReadOnlyList<string> values);
}
