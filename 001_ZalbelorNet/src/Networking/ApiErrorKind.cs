/*
 * Categories of API failure, including cancellation, with implicit values starting at zero.
 */
namespace Zalbelor.Net.Networking;

public enum ApiErrorKind
{
    NotLoggedIn,
    Server,
    Http,
    Decoding,
    Network,
    // 请求被取消（宿主取消/关闭可见图片请求）。
    Cancelled
}
