/*
 * Picks the coupon a purchase can use, and formats purchase text and money amounts. Coupon.Best
 * first rejects products that take no coupons. It then keeps only the coupons that pass IsUsable
 * and returns the one with the largest CashMoney, or null if none pass. PurchaseText turns HTML
 * fragments into plain text or into a list of guide lines, using shared precompiled regexes.
 * PurchaseMoney parses amounts in the invariant culture and rounds half away from zero to two
 * places before formatting.
 */
using System.Text.RegularExpressions;
using System.Globalization;

namespace Zalbelor.Net.Purchase;

public sealed record Coupon(
    string Id,
    string Name,
    decimal CashMoney,
    decimal MinSpend,
    DateTime? ValidEnd,
    bool IsExpired,
    bool IsLocked,
    string Description,
    IReadOnlyList<string> AllowedProductIds)
{
    /// <summary>
    /// A product with IsFengbi or IsAutoRenew set, or with the id "11", takes no coupon, so Best
    /// returns null for it.
    /// </summary>
    public static bool ProductAllowsCoupon(PurchaseProduct product) => !product.IsFengbi && !product.IsAutoRenew && product.Id != "11";

    public bool IsUsable(PurchaseProduct product, decimal gross)
    {
        if (IsExpired || IsLocked)
        {
            return false;
        }

        // A gross of zero or less skips the minimum-spend check. For example, with MinSpend 50, a
        // gross of 0 passes, 30 fails and 50 passes.
        if (gross > 0 && gross < MinSpend)
        {
            return false;
        }

        // An empty list means the coupon has no product restriction.
        if (AllowedProductIds.Count == 0)
        {
            return true;
        }

        // Any entry beginning with "all" (ordinal, so case-sensitive) opens the coupon to every
        // product.
        if (AllowedProductIds.Any(id => id.StartsWith("all", StringComparison.Ordinal)))
        {
            return true;
        }

        return AllowedProductIds.Contains(product.Id, StringComparer.Ordinal);
    }

    public static Coupon? Best(IEnumerable<Coupon> coupons, PurchaseProduct product, decimal gross)
    {
        if (!ProductAllowsCoupon(product))
        {
            return null;
        }

        // MaxBy returns null on an empty sequence, and on a tie in CashMoney it keeps the first
        // coupon in input order.
        return coupons.Where(c => c.IsUsable(product, gross)).MaxBy(c => c.CashMoney);
    }
}

public static class PurchaseText
{
    /// <summary>Strips HTML to plain text. Keeps <c>&lt;br/&gt;</c> as a space (compact lines) unless <paramref name="preservingLineBreaks"/>.</summary>
    public static string StripHtmlTags(string s, bool preservingLineBreaks = false)
    {
        // Breaks must become separators before AnyTag runs, because AnyTag would drop them along
        // with the other tags. Entities are decoded last, so an encoded "&lt;b&gt;" survives as
        // literal text instead of being stripped.
        var withBreaks = BrTag.Replace(s, preservingLineBreaks ? "\n" : " ");
        var decodedTags = AnyTag.Replace(withBreaks, "");
        var withNewlines = preservingLineBreaks ? NewlinePadding.Replace(decodedTags, "\n") : NewlineRun.Replace(decodedTags, " ");
        return withNewlines
            .Replace("&nbsp;", " ", StringComparison.Ordinal)
            .Replace("&amp;", "&", StringComparison.Ordinal)
            .Replace("&lt;", "<", StringComparison.Ordinal)
            .Replace("&gt;", ">", StringComparison.Ordinal)
            .Replace("&quot;", "\"", StringComparison.Ordinal)
            .Replace("&#39;", "'", StringComparison.Ordinal)
            .Trim();
    }

    public static IReadOnlyList<string> GuideItems(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return [];
        }

        // BrSplit also removes whitespace and &nbsp; after each break. Each line is then stripped
        // on its own, and blank lines drop out.
        return BrSplit.Replace(s, "\n")
            .Split('\n')
            .Select(line => NonEmpty(StripHtmlTags(line)))
            .Where(line => line is not null)
            .Select(line => line!)
            .ToList();
    }

    public static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static readonly Regex BrTag = new("<br\\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyTag = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex NewlineRun = new("\\s*\\n\\s*", RegexOptions.Compiled);
    private static readonly Regex NewlinePadding = new(@"[ \t]*\n[ \t]*", RegexOptions.Compiled);
    private static readonly Regex BrSplit = new("<br\\s*/?>(?:\\s|&nbsp;)*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

public static class PurchaseMoney
{
    public static decimal? Parse(string? money)
    {
        var raw = money?.Trim();
        // NumberStyles.Float accepts a leading sign, a decimal point and an exponent, but not
        // thousands separators, so "1,000" gives null.
        return string.IsNullOrEmpty(raw) ? null : decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string MoneyString(decimal value) => Round2(value).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, 12.50 gives "12.5" and 3.005 gives "3.01".
    /// </summary>
    public static string CompactString(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);

    public static string WebPriceString(decimal value)
    {
        if (value < 10_000)
        {
            return CompactString(value);
        }

        // For example, 12345 becomes 1.2345, which gives "1.2万", and 99999 becomes 9.9999, which
        // rounds to "10.0万".
        return Math.Round(value / 10_000, 1, MidpointRounding.AwayFromZero).ToString("0.0", CultureInfo.InvariantCulture) + "万";
    }
}
