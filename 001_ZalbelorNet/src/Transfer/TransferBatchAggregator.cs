/*
 * Keeps running done and total byte counts for a batch of transfers, where ungrouped items join by
 * id and grouped items join through their group id. Apply takes a before/after pair: members add
 * only the byte change, while active non-members join with their current bytes. Membership only
 * grows until Reset, which FinishIfIdle calls once the active count is zero.
 */
namespace Zalbelor.Net.Transfer;

/// <summary>批量传输进度聚合：join-once join(member)，leave 仅重置。</summary>
internal sealed class TransferBatchAggregator
{
    private readonly HashSet<string> _memberIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _memberGroupIds = new(StringComparer.Ordinal);

    public TransferBatchProgress Progress { get; private set; }

    public bool IsMember(string id) => _memberIds.Contains(id);

    public bool IsGroupMember(string groupId) => _memberGroupIds.Contains(groupId);

    /// <summary>
    /// A sample counts as a member when its id was joined, or when its group was joined even if its
    /// own id never was.
    /// </summary>
    private bool IsMember(TransferBatchSample sample) =>
        _memberIds.Contains(sample.Id) || (sample.GroupId is { } g && _memberGroupIds.Contains(g));

    public void Apply(
        TransferBatchSample before,
        TransferBatchSample after,
        TransferBatchProgress? groupBefore = null)
    {
        if (IsMember(after))
        {
            // Only the change is added; for example, going from 10/100 to 30/100 adds 20 done and
            // 0 total.
            Progress = new TransferBatchProgress(
                Progress.DoneBytes + after.DoneBytes - before.DoneBytes,
                Progress.TotalBytes + after.TotalBytes - before.TotalBytes);
            return;
        }

        if (after.IsActiveWork)
        {
            if (after.GroupId is { } groupId)
            {
                // Without groupBefore the group's prior bytes fall back to this sample's before
                // values, so the example above joins at 30/100.
                var group = groupBefore ?? new TransferBatchProgress(before.DoneBytes, before.TotalBytes);
                JoinGroup(groupId, new TransferBatchProgress(
                    group.DoneBytes + after.DoneBytes - before.DoneBytes,
                    group.TotalBytes + after.TotalBytes - before.TotalBytes));
            }
            else
            {
                Add(after);
            }
        }
    }

    public void Add(TransferBatchSample sample, TransferBatchProgress? groupBefore = null)
    {
        if (sample.GroupId is { } groupId)
        {
            if (_memberGroupIds.Contains(groupId))
            {
                // Once the group has joined, the sample's full bytes are added whether or not it
                // is active, and its id is not recorded.
                Progress = new TransferBatchProgress(
                    Progress.DoneBytes + sample.DoneBytes,
                    Progress.TotalBytes + sample.TotalBytes);
            }
            else if (sample.IsActiveWork)
            {
                // A missing groupBefore becomes zero, so the group joins with this sample's bytes
                // alone.
                var group = groupBefore.GetValueOrDefault();
                JoinGroup(groupId, new TransferBatchProgress(
                    group.DoneBytes + sample.DoneBytes,
                    group.TotalBytes + sample.TotalBytes));
            }

            return;
        }

        // HashSet.Add returns false for an id already present, so each ungrouped id is counted
        // once; inactive ungrouped samples are ignored.
        if (!sample.IsActiveWork || !_memberIds.Add(sample.Id))
        {
            return;
        }

        Progress = new TransferBatchProgress(
            Progress.DoneBytes + sample.DoneBytes,
            Progress.TotalBytes + sample.TotalBytes);
    }

    private void JoinGroup(string groupId, TransferBatchProgress group)
    {
        _memberGroupIds.Add(groupId);
        Progress = new TransferBatchProgress(
            Progress.DoneBytes + group.DoneBytes,
            Progress.TotalBytes + group.TotalBytes);
    }

    public void Replace(
        HashSet<string> memberIds,
        HashSet<string> memberGroupIds,
        TransferBatchProgress progress)
    {
        ArgumentNullException.ThrowIfNull(memberIds);
        ArgumentNullException.ThrowIfNull(memberGroupIds);
        // UnionWith copies the elements, so the caller's sets stay separate from this state
        // afterwards.
        _memberIds.Clear();
        _memberIds.UnionWith(memberIds);
        _memberGroupIds.Clear();
        _memberGroupIds.UnionWith(memberGroupIds);
        Progress = progress;
    }

    public void FinishIfIdle(int activeWorkTotal)
    {
        if (activeWorkTotal == 0)
        {
            Reset();
        }
    }

    public void Reset()
    {
        _memberIds.Clear();
        _memberGroupIds.Clear();
        // The default progress is zero done and zero total bytes.
        Progress = default;
    }
}
