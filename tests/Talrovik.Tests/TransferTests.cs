using System.Security.Cryptography;
using Talrovik.Desktop.Features.Transfer;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The transfer list over the real engines against the stub server.</summary>
public class TransferTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("transfer-view").FullName;

    public TransferTests() => _ = StubServer.Url;

    public void Dispose() => Directory.Delete(_dir, true);

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 400, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task UploadThenDownloadShowInTheListAndTheDownloadIsByteIdentical()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var crypto = CryptoServices.Create();
        var source = Path.Combine(_dir, "list.bin");
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(1 << 20));
        using var up = new UploadEngine(new UploadService(client, crypto.TokenProvider, crypto.Ec115, crypto.SigProvider) { AppId = 100 }, Path.Combine(_dir, "up"));
        using var down = new DownloadEngine(new DownloadService(client, crypto.M115, crypto.Ec115), Path.Combine(_dir, "down")) { MaxConcurrent = 2, IntegrityCheckEnabled = true };
        using var vm = new TransferViewModel(new DownloadEngineFacade(down), new UploadEngineFacade(up), action => action());

        up.Enqueue([source], "0", null);
        await Until(() => vm.UploadItems is [{ Group: TransferGroup.Completed }]);
        var pickCode = up.Tasks[0].PickCode!;
        down.Enqueue(pickCode, "list.bin", 1 << 20, Path.Combine(_dir, "out"), expectedSha1: Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(source))));
        await Until(() => vm.DownloadItems is [{ Group: TransferGroup.Completed }]);

        Assert.Equal(0, vm.ActiveTotal);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(vm.DownloadItems[0].RevealPath!));
        vm.ClearCompletedCommand.Execute(null);
        await Until(() => vm.DownloadItems.Count == 0);
    }
}
