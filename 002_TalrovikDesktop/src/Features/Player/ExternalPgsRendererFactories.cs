namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// <see cref="ExternalPgsRendererFactory"/> 구현입니다.
/// 네이티브 PGS 렌더러를 사용할 수 있을 때만 비트맵 PGS 트랙에 연결하세요.
/// 스트림을 네이티브 <see cref="FFExtPgsSession"/>으로 파싱하는
/// <see cref="Native"/>(네이티브 라이브러리가 빌드된 경우에만 사용 가능)가 있습니다.
/// </summary>
public static class ExternalPgsRendererFactories
{
    /// <summary>
    /// PGS 스트림 바이트를 네이티브 세션과 <see cref="ExternalSubtitleBitmapRenderer"/>로
    /// 렌더링하며, 세션을 만들 수 없으면 null입니다.
    /// </summary>
    public static ExternalPgsRendererFactory Native { get; } = data =>
    {
        // Null data throws ArgumentNullException, while a load failure or missing library yields
        // null.
        var session = FFExtPgsSession.TryCreate(data);
        return session is null ? null : new ExternalSubtitleBitmapRenderer(session);
    };
}
