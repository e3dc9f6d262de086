namespace Talrovik.Desktop.Features.Player;

/// <summary>아무것도 하지 않는 ASS 렌더러입니다. 테스트에서 사용합니다.</summary>
public sealed class NoOpExternalAssRenderer : IExternalSubtitleRenderer
{
    /// <summary>
    /// Stored but never invoked, so subscribers never receive images.
    /// </summary>
    public Action<object?>? OnImage { get; set; }

    // 아무것도 렌더링하지 않습니다.
    public void UpdateClock(double mediaTime, double rate)
    {
    }

    public void StopRendering()
    {
    }
}
