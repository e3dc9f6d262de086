namespace Zalbelor.Net.Upload;

/// <summary>模块内部使用的源文件失败信号；主流程可由此判定清理和重建。</summary>
public sealed class UploadSourceFileException(string message) : Exception(message)
{
}
