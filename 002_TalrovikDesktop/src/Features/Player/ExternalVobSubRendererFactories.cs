namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// <see cref="ExternalVobSubRendererFactory"/> 구현입니다. 네이티브 VobSub 렌더러를 사용할 수 있을 때만
/// 비트맵 VobSub 트랙에 연결하세요. 파싱과 비트맵 디코딩은 네이티브 <see cref="FFExtVobSubSession"/>이 담당하며,
/// .sub 본문과 선택적 .idx를 함께 받습니다.
/// </summary>
public static class ExternalVobSubRendererFactories
{
    /// <summary>
    /// .sub 본문과 선택적 .idx를 네이티브 세션과
    /// <see cref="ExternalSubtitleBitmapRenderer"/>로 렌더링하며, 세션을 만들 수 없으면 null입니다.
    /// </summary>
    public static ExternalVobSubRendererFactory Native { get; } = (sub, idx) =>
    {
        // A null sub throws, idx may be null, and a missing native library yields null.
        var session = FFExtVobSubSession.TryCreate(sub, idx);
        return session is null ? null : new ExternalSubtitleBitmapRenderer(session);
    };
}
