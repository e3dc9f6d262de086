namespace Talrovik.Desktop.Features.Player;

/// <summary>외부 자막 단일 시각의 BGRA 프레임입니다. 출력 픽셀 크기는 자막마다 다를 수 있어 프레임마다 담습니다.</summary>
public sealed record ExternalSubtitleFrame(byte[] Bgra, int Width, int Height);
