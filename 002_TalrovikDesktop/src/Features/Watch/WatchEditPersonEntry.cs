using System;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// "상병 부터" 운영자 보조 입력의 1건.
/// 카테고리와 이름을 짝지어 보관한다.
/// </summary>
/// <param name="CategoryId">카테고리 ID.</param>
/// <param name="Name">이름.</param>
public sealed record WatchEditPersonEntry(int CategoryId, string Name)
{
    /// <summary>항목별 고유 키. 생성 시 한 번 정해진다.</summary>
    public Guid Id { get; } = Guid.NewGuid();
}
