using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// 长期用户升级规则：决定长期用户不能购买哪些云盘商品。
/// </summary>
/// <remarks>
/// 活动解锁开关 <see cref="ActivityUnlocked"/> 打开时长期限购整体失效，
/// 所有长期用户也能购买任何商品。默认 <c>false</c>。
/// </remarks>
public static class LongTermUpgradeRule
{
    /// <summary>
    /// 活动开关：打开后所有长期用户都可购买任何云盘商品。
    /// </summary>
    /// <remarks>
    /// <see cref="CannotBuy"/> 在为 <c>true</c> 时短路返回 <c>false</c>。
    /// </remarks>
    public static bool ActivityUnlocked { get; set; }

    /// <summary>
    /// 长期用户的买家标记集合。
    /// </summary>
    public static readonly IReadOnlySet<int> LongTermMarks =
        new HashSet<int> { 1_048_575, 10_239, 10_235, 10_231 };

    /// <summary>
    /// 始终允许购买的商品 ID 集合。
    /// </summary>
    public static readonly IReadOnlySet<string> AlwaysAllowed =
        new HashSet<string>(StringComparer.Ordinal)
    {
        "24112101",
    };

    /// <summary>
    /// 判断用户是否不可购买某云盘商品。
    /// </summary>
    /// <param name="product">待判断的商品（云盘 Tab）。</param>
    /// <param name="buyerMark">当前账号的买家标记值。</param>
    /// <param name="catalog">当前商品目录快照。</param>
    /// <returns><c>true</c> 表示用户不能购买；<c>false</c> 可购买。</returns>
    /// <remarks>
    /// 长期用户只能购买按 <c>buyerMark</c> 列出的商品及白名单商品。
    /// </remarks>
    public static bool CannotBuy(PurchaseProduct product, int buyerMark, PurchaseCatalog catalog)
    {
        // Only product is null-checked; catalog is never read here, so null passes. Order matters:
        // marks outside LongTermMarks return false before the activity switch or tab is consulted,
        // so non-long-term accounts are never restricted.
        ArgumentNullException.ThrowIfNull(product);

        // 1) 非长期用户：不启用任何限购
        if (!LongTermMarks.Contains(buyerMark))
            return false;

        // 2) 活动开关：所有长期用户都可购买
        if (ActivityUnlocked)
            return false;

        // 3) 非云盘 Tab 不参与规则
        if (product.Tab != PurchaseTab.Cloud)
            return false;

        // 4) 白名单：永久允许购买
        if (AlwaysAllowed.Contains(product.Id))
            return false;

        // 5) 按买家标记列出允许购买的商品，其余均不可购买
        var allowedIds = buyerMark switch
        {
            10235 => new[] { "24072401", "24072402" },
            10231 => new[] { "24072401", "24072402", "25071101" },
            10239 => new[] { "24072401" },
            _     => Array.Empty<string>(),
        };

        // A mark in LongTermMarks with no case above, such as 1_048_575, gets an empty list, so
        // every cloud product except AlwaysAllowed is refused. Matching is exact and
        // case-sensitive: "24072401" allowed for 10239 still blocks "25071101".
        return Array.IndexOf(allowedIds, product.Id) < 0;
    }
}
