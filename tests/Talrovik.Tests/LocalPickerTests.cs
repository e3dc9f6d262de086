/*
 * Tests LocalFilePickerViewModel and its window against a temporary directory that each test
 * instance creates and Dispose deletes recursively. One test selects everything in the folder and
 * then walks up a level. The other only shows and closes the window before its first load can
 * finish.
 */
using Talrovik.Desktop.Features.LocalPicker;

namespace Talrovik.Tests;

/// <summary>The local file picker's model over this machine's file system.</summary>
public class LocalPickerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("picker").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void OpensAFolderAndPicksItsFilesAndSubfolder()
    {
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "a");
        File.WriteAllText(Path.Combine(_dir, "b.txt"), "b");
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        // FilesAndFolders mode is what lets the subfolder join the two files in the selection.
        using var vm = new LocalFilePickerViewModel(SystemLocalFileSystem.Instance, LocalPickerMode.FilesAndFolders, _dir);

        vm.SelectAll();

        Assert.Equal(_dir, vm.CurrentDirectory);
        Assert.Equal(["a.txt", "b.txt", "sub"], vm.SelectionSnapshot().Select(Path.GetFileName).Order());
        Assert.True(vm.CanConfirm);
        vm.GoUp();
        // GoUp moves to the temporary directory's parent.
        Assert.Equal(Path.GetDirectoryName(_dir), vm.CurrentDirectory);
    }

    [Fact]
    public Task TheWindowOpensBeforeItsFirstLoad() => EbookReaderTests.Session.Dispatch(async () =>
    {
        var window = new LocalFilePickerWindow(new LocalFilePickerViewModel(SystemLocalFileSystem.Instance, LocalPickerMode.FilesOnly, _dir, true));
        window.Show();
        await Task.Yield();
        window.Close();
        return 0;
    }, CancellationToken.None);
}
