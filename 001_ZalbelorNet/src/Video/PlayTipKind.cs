namespace Zalbelor.Net.Video;

/// <summary>云端播放 status=="1" 时 play_title 文案的语义分类。</summary>
public enum PlayTipKind
{
    /// <summary>"暂时无法发起此类播放"——需开通会员。</summary>
    Upgrade,
    /// <summary>"此视频暂时无法播放"——源文件不可播。</summary>
    Unavailable,
    /// <summary>"开通会员，解锁×画质"——目标画质不可用/未解锁。</summary>
    QualityUnavailable
}
