using Zalbelor.Net.Player.Native;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// <see cref="FFExtPgsHandle"/>에 대한 핸들 전용 <see cref="IExternalSubtitleSession"/>입니다.
/// Avalonia에 의존하지 않아 렌더러의 타이밍 루프만 테스트할 수 있습니다.
/// </summary>
public sealed class FFExtPgsSession : IExternalSubtitleSession
{
    private readonly FFExtPgsHandle _handle;

    private FFExtPgsSession(FFExtPgsHandle handle) => _handle = handle;

    /// <summary>
    /// <paramref name="data"/>를 PGS 스트림으로 파싱한 세션을 만듭니다. 스트림을 로드할 수 없거나
    /// 네이티브 라이브러리를 찾을 수 없으면 null입니다.
    /// </summary>
    public static FFExtPgsSession? TryCreate(byte[] data)
    {
        // Null data throws here, so null is returned only when the native load fails or the
        // library is missing.
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            var handle = FFExtPgsHandle.TryCreate(data);
            return handle is null ? null : new FFExtPgsSession(handle);
        }
        catch (DllNotFoundException)
        {
            return null; // libffext_pgs가 플랫폼에 없음
        }
        catch (EntryPointNotFoundException)
        {
            return null; // 세션 엔트리 포인트 없이 빌드된 구형 라이브러리
        }
    }

    public bool TryRender(long nowMs, out ExternalSubtitleFrame? frame)
    {
        // Width and height come from each native frame because output size can differ between
        // subtitles.
        if (_handle.TryRender(nowMs, out var native) && native is not null)
        {
            frame = new ExternalSubtitleFrame(native.Bgra, native.Width, native.Height);
            return true;
        }

        frame = null;
        return false;
    }

    public void Dispose() => _handle.Dispose();
}
