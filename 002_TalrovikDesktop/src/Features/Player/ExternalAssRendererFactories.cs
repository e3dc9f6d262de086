namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// <see cref="ExternalAssRendererFactory"/> 구현입니다.
/// 비디오 캔버스 크기를 받아 렌더러를 만듭니다. 만들어진 렌더러는 타이머와 네이티브 세션을 가지므로
/// 호출자가 반드시 <see cref="IExternalSubtitleRenderer.StopRendering"/>을 호출해야 합니다.
/// </summary>
public static class ExternalAssRendererFactories
{
    /// <summary>
    /// 네이티브 렌더러가 없을 때 사용합니다. 항상 null을 반환하며, 호출자는 텍스트 자막 경로로 폴백합니다.
    /// </summary>
    public static ExternalAssRendererFactory TextFallback { get; } = (_, _, _) => null;

    /// <summary>아무것도 그리지 않는 <see cref="NoOpExternalAssRenderer"/>를 반환합니다. 테스트 전용입니다.</summary>
    public static ExternalAssRendererFactory NoOp { get; } = (_, _, _) => new NoOpExternalAssRenderer();

    /// <summary>
    /// ASS/SSA 본문을 네이티브 <see cref="FFExtAssSession"/>으로 렌더링합니다. 포맷이 ASS/SSA가 아니거나
    /// 네이티브 라이브러리가 없으면 <see cref="TextFallback"/>과 같이 null을 반환해 호출자가 텍스트 경로로 돌아갑니다.
    /// </summary>
    public static ExternalAssRendererFactory Libass { get; } = (content, type, videoSize) =>
    {
        // Matching ignores case, so "ASS" or "Ssa" pass; any other type returns null before any
        // native work.
        var format = type.ToLowerInvariant();
        if (format is not ("ass" or "ssa"))
        {
            return null; // SRT/VTT는 텍스트 경로가 처리합니다.
        }

        // The session fixes its canvas at creation, e.g. a 3840×2160 video renders on 1920×1080.
        var (width, height) = ExternalSubtitleBitmapRenderer.CanvasSize(videoSize);
        var session = FFExtAssSession.TryCreate(content, width, height);
        // The renderer owns the session and starts its timer at once; StopRendering releases both.
        return session is null ? null : new ExternalSubtitleBitmapRenderer(session);
    };
}
