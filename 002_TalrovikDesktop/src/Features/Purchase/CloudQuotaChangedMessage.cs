namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// 表示云空间配额已发生明显变化，需要上层页面刷新「我的等级」展示。
/// </summary>
public sealed record CloudQuotaChangedMessage;
