using Zalbelor.Net.Player.Native;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// <see cref="FFExtAssHandle"/>에 대한 핸들 전용 <see cref="IExternalSubtitleSession"/>입니다.
/// Avalonia에 의존하지 않아 렌더러의 타이밍 루프만 테스트할 수 있습니다.
/// </summary>
public sealed class FFExtAssSession : IExternalSubtitleSession
{
    private readonly FFExtAssHandle _handle;

    private FFExtAssSession(FFExtAssHandle handle) => _handle = handle;

    /// <summary>
    /// 대상 캔버스를 고정한 세션을 만듭니다. <paramref name="content"/>를 로드할 수 없거나 네이티브 라이브러리를
    /// 찾을 수 없으면 null입니다.
    /// </summary>
    public static FFExtAssSession? TryCreate(string content, int frameWidth, int frameHeight)
    {
        // Missing-library and missing-entry-point exceptions become null, so the caller falls back
        // to the text path instead of failing playback.
        try
        {
            var handle = FFExtAssHandle.TryCreate(content, frameWidth, frameHeight);
            return handle is null ? null : new FFExtAssSession(handle);
        }
        catch (DllNotFoundException)
        {
            return null; // 네이티브 라이브러리가 플랫폼에 없음
        }
        catch (EntryPointNotFoundException)
        {
            return null; // 세션 엔트리 포인트 없이 빌드된 구형 라이브러리
        }
    }

    public bool TryRender(long nowMs, out ExternalSubtitleFrame? frame)
    {
        // A false result and a null native frame both mean nothing new to draw, and the renderer
        // then makes no OnImage call this tick.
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
