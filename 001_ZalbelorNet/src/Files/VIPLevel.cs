namespace Zalbelor.Net.Files;

/// <summary>
/// The values are compared numerically against server levels; Trial and Experience differ only by
/// trial length.
/// </summary>
public enum VIPLevel
{
    Stone = 0,       // 普通
    Trial = 1,       // 体验5天
    Experience = 2,  // 体验8天
    Monthly = 3,     // 月度 VIP
    Annual = 4,      // 年度 VIP
    Advanced = 5,    // 高级会员
    Premium = 6,     // 超前VIP
    Supreme = 7,     // 至尊VIP
    LongTerm = 8,    // 永久VIP
    LongTermAdvanced = 9,
    LongTermSpecial = 10,
    LongTermSuper = 11,
    Normal = Stone,
    Burgeoning = Monthly,
    MonthlyAdvanced = Monthly,
    AnnualAdvanced = Annual,
}
