/*
 * Plans byte ranges for a segmented download. Allocate starts each new segment just past the
 * highest end reached so far. BlockSize sizes it so it lasts about TargetSeconds at the given
 * speed, without letting the segment count pass MaxBlocks. Salvage picks the active block with the
 * most bytes still to receive and proposes splitting it at the midpoint of that remainder. Callers
 * supply the per-index salvage counts.
 */
namespace Zalbelor.Net.Transfer;

public static class DownloadBlockPlanner
{
    public const long MinBlock=4194304,MaxBlock=268435456,ColdStartBlock=33554432,SalvageMinRemaining=8388608;
    public const int MaxBlocks=1024,MaxSalvagePerBlock=2;
    public const double TargetSeconds=4;

    public static long BlockSize(long? speed,long remaining,int blocksUsed)
    {
        if(remaining<=0)return 0;
        var optimal=speed is > 0 ?(long)Math.Clamp(speed.Value*TargetSeconds,MinBlock,MaxBlock):ColdStartBlock;
        var even=Math.Max(1,MaxBlocks-blocksUsed);
        // Each remaining slot must hold its share, so the size rises; with 1023 blocks used, even
        // is 1 and the whole remainder becomes one block.
        optimal=Math.Max(optimal,(remaining+even-1)/even);
        // Remainders under two blocks are taken whole, so no small tail is left; 50 MiB remaining
        // with a 32 MiB optimum gives 50 MiB.
        return remaining>=optimal*2?optimal:remaining;
    }

    public static long NextOffset(IReadOnlyList<DownloadSegment> segments,long total)
    {
        ArgumentNullException.ThrowIfNull(segments);
        long offset=0;
        // Segments with End before Start count as empty and do not move the offset.
        foreach(var segment in segments)if(segment.End>=segment.Start)offset=Math.Max(offset,segment.End+1);
        return Math.Min(offset,total);
    }

    public readonly record struct ActiveBlock(DownloadSegment Segment,long Received,long? Speed=null);

    public static (int Index,long Offset)? Salvage(IReadOnlyList<ActiveBlock> active,IReadOnlyDictionary<int,int> salvageCounts,long? replacementSpeed=null,double responseSeconds=0.25)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(salvageCounts);
        (int Index,long Offset)? best=null;var bestRemaining=0L;
        foreach(var block in active)
        {
            var seg=block.Segment;if(seg.End<seg.Start)continue;
            if(salvageCounts.TryGetValue(seg.Index,out var count)&&count>=MaxSalvagePerBlock)continue;
            var start=seg.Start+block.Received;var remaining=seg.End-start+1;if(remaining<=SalvageMinRemaining)continue;
            if(block.Speed is > 0 and var speed&&replacementSpeed is > 0)
            {
                var remainingSeconds=(double)remaining/speed;
                // A replacement can save at most half, since it only takes the second half of the
                // remainder.
                var replacementSeconds=Math.Max(remainingSeconds/2,Math.Max(0,responseSeconds)+remaining/2.0/replacementSpeed.Value);
                // Splitting is skipped unless it saves more than the response delay, and at least
                // a quarter second.
                if(remainingSeconds-replacementSeconds<=Math.Max(.25,responseSeconds))continue;
            }
            if(best is null||remaining>bestRemaining){bestRemaining=remaining;best=(seg.Index,start+remaining/2);}
        }
        return best;
    }

    public static DownloadSegment? Allocate(IReadOnlyList<DownloadSegment> segments,long total,long? speed,int availableSlots=1)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if(total<=0||segments.Count>=MaxBlocks)return null;
        var offset=NextOffset(segments,total);
        if(offset>=total)return null;
        var size=BlockSize(speed,total-offset,segments.Count);
        if(size<=0)return null;
        var slots=Math.Clamp(availableSlots,1,MaxBlocks-segments.Count);
        var undownloaded=total-offset;
        // When several slots are free, the remainder is spread evenly across them, provided each
        // share is at least MinBlock.
        if(slots>1&&undownloaded>=MinBlock*slots&&(double)undownloaded/slots<size)size=(undownloaded+slots-1)/slots;
        var index=segments.Count==0?0:segments.Max(segment=>segment.Index)+1;
        // End is inclusive and clipped to the last byte.
        return new DownloadSegment{Index=index,Start=offset,End=Math.Min(offset+size,total)-1,Received=0};
    }
}
