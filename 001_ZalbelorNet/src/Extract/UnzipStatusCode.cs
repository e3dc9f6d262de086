namespace Zalbelor.Net.Extract;

/// <summary>
/// Maps the numeric <c>unzip_status</c> codes reported by
/// <c>webapi/files/get_info</c> and <c>webapi/files/get_file_list</c> to
/// the typed <see cref="UnzipStatus"/> enum.
/// </summary>
public static class UnzipStatusCode {
  /// <summary>Maps the wire code (0/1/2/3/4/6/7/&lt;other&gt;) to <see cref="UnzipStatus"/>.</summary>
  public static UnzipStatus FromCode(int code) => code switch {
    0 => UnzipStatus.NotPushed,
    1 => UnzipStatus.Unzipping,
    2 => UnzipStatus.Failed,
    3 => UnzipStatus.PushFailed,
    4 => UnzipStatus.Success,
    6 => UnzipStatus.NeedPassword,
    7 => UnzipStatus.Unsupported,
    _ => UnzipStatus.Unknown
  };

  /// <summary>True iff the archive is still being processed by the cloud side.</summary>
  public static bool IsPending(this UnzipStatus status) =>
      status is UnzipStatus.NotPushed or UnzipStatus.Unzipping;
}
