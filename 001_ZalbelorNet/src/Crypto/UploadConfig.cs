/*
 * Two compile-time constants: an integer application id and a string key.
 */
namespace Zalbelor.Net.Crypto;

public static class UploadConfig
{
    public const int AppId = 0;          // 占位：服务端分配的应用 ID
    public const string AppKey = "";
}
