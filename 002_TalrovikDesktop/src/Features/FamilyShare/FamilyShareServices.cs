/*
 * Declares what the share feature depends on. Events report finished upload tasks and settled
 * upload directories by string id, and two dispatchers queue downloads (through a
 * DownloadResolver) and uploads of local file paths.
 */
using System;
using System.Collections.Generic;
using static Zalbelor.Net.Transfer.DownloadEngine;

namespace Talrovik.Desktop.Features.FamilyShare;

public interface IUploadCompletionEvents
{
    event Action<string> UploadTaskCompleted;

    event Action<string> UploadDirectorySettled;
}

public interface IShareDownloadDispatcher
{
    void Enqueue(
        DownloadResolver resolver,
        string id,
        string fileName,
        long fileSize,
        string destinationDirectory);
}

public interface IShareUploadDispatcher
{
    void Enqueue(
        IReadOnlyList<string> filePaths,
        string targetDirectoryId,
        string shareId);
}
