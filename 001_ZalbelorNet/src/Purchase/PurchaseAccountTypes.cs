namespace Zalbelor.Net.Purchase;

/// <summary>The account a purchase is made for (paying for another account); an unregistered mobile has no user yet.</summary>
public sealed record TargetAccount(string UserId, string? Name, Uri? AvatarUrl, int VipKind, bool IsUnregisteredMobile);

/// <summary>
/// The storage space a long-term VIP purchase gives in exchange for the account's VIP time: what the remaining time
/// converts to and what the time already used converts to. The server counts the space in GB.
/// </summary>
public sealed record VipGiveSpaceInfo(
    int UnusedTime,
    int UnusedMonths,
    string UnusedTimeText,
    double UnusedGiveSpaceGb,
    int UsedMonths,
    double UsedGiveSpaceGb)
{
    public bool HasConversion => UnusedGiveSpaceGb > 0 || UsedGiveSpaceGb > 0;
    public double UnusedGiveSpaceTb => ToTb(UnusedGiveSpaceGb);
    public double UsedGiveSpaceTb => ToTb(UsedGiveSpaceGb);
    public double TotalGiveSpaceTb => ToTb(UnusedGiveSpaceGb + UsedGiveSpaceGb);

    /// <summary>How the remaining VIP time reads: the server's own text, whole months, or less than a day.</summary>
    public UnusedDuration UnusedDurationDisplay =>
        UnusedTimeText.Length > 0 ? new UnusedDuration.Text(UnusedTimeText)
        : UnusedMonths > 0 ? new UnusedDuration.Months(UnusedMonths)
        : new UnusedDuration.LessThanOneDay();

    private static double ToTb(double gb) => Math.Round(gb / 1024, 2);

    public abstract record UnusedDuration
    {
        private UnusedDuration() { }
        public sealed record LessThanOneDay : UnusedDuration;
        public sealed record Text(string Value) : UnusedDuration;
        public sealed record Months(int Count) : UnusedDuration;
    }
}
