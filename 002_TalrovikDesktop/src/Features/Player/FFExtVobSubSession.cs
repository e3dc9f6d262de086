using Zalbelor.Net.Player.Native;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// <see cref="FFExtVobSubHandle"/>에 대한 핸들 전용 <see cref="IExternalSubtitleSession"/>입니다.
/// Avalonia에 의존하지 않아 렌더러의 타이밍 루프만 테스트할 수 있습니다.
/// </summary>
public sealed class FFExtVobSubSession : IExternalSubtitleSession
{
    private readonly FFExtVobSubHandle _handle;

    private FFExtVobSubSession(FFExtVobSubHandle handle) => _handle = handle;

    /// <summary>.sub 본문과 선택적 .idx를 로드한 세션을 만듭니다. 네이티브 라이브러리가 없으면 null입니다.</summary>
    public static FFExtVobSubSession? TryCreate(byte[] sub, byte[]? idx)
    {
        // Only the .sub body must be non-null; idx may be null and is passed on as is.
        ArgumentNullException.ThrowIfNull(sub);
        try
        {
            var handle = FFExtVobSubHandle.TryCreate(sub, idx);
            return handle is null ? null : new FFExtVobSubSession(handle);
        }
        catch (DllNotFoundException)
        {
            return null; // libffext_vobsub가 플랫폼에 없음
        }
        catch (EntryPointNotFoundException)
        {
            return null; // 세션 엔트리 포인트 없이 빌드된 구형 라이브러리
        }
    }

    public bool TryRender(long nowMs, out ExternalSubtitleFrame? frame)
    {
        // A false result or a null native frame reports no frame, and the renderer then skips
        // OnImage for this tick.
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
