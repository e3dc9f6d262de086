/*
 * Explicit integer codes, so values must not shift; no member takes 5, and Unknown is -1.
 */
namespace Zalbelor.Net.Extract;

/// <summary>解压 / 在线解压等后端复用的状态码。</summary>
public enum UnzipStatus
{
    NotPushed = 0,
    Unzipping = 1,   // 归档当前处理中。
    Failed = 2,
    PushFailed = 3,
    Success = 4,
    NeedPassword = 6,
    Unsupported = 7,
    Unknown = -1
}
