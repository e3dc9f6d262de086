namespace Zalbelor.Net.CloudDownload;

/// <summary>Status filter of task_lists, sent as the int <c>stat</c>; <see cref="All"/> sends none.</summary>
public enum CloudTaskStat
{
    All = 0,
    Downloading = 1,
    Finished = 2,
    Failed = 3,
}

/// <summary>What task_clear removes, sent as the int <c>flag</c>; the WithFiles ones also delete the saved files.</summary>
public enum CloudClearFlag
{
    Finished = 0,
    All = 1,
    Failed = 2,
    Downloading = 3,
    FinishedWithFiles = 4,
    AllWithFiles = 5,
}
