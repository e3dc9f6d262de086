/*
 * Drives LoginViewModel and related login services against the stub server. It covers password,
 * SMS, QR, two-step, captcha, registration, third-party and loopback web sign-in, plus account
 * switching in AppServices. Each test instance builds a fresh client, in-memory saved-login
 * storage, a history store and a TaskCompletionSource that OnLoggedIn completes. Most tests
 * therefore finish by awaiting that task with a ten-second limit. SMS codes are read back from the
 * stub's admin endpoint.
 */
using System.Text.Json;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Login;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The login window's flows through LoginViewModel against the stub server.</summary>
public class LoginTests
{
    private readonly ApiClient _client = StubServer.Client();
    private readonly InMemorySessionStorage _savedLogin = new();
    private readonly LoginHistoryStore _history = new(new InMemorySessionStorage());
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's continuation off the thread that calls
    /// TrySetResult inside the view model's login path.
    /// </summary>
    private readonly TaskCompletionSource<Session> _loggedIn = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LoginTests()
    {
        _ = StubServer.Url;
        // The poll interval is static, so this 50 ms value applies to every LoginViewModel built
        // afterwards and keeps the QR test quick.
        LoginViewModel.QrPollInterval = TimeSpan.FromMilliseconds(50);
    }

    /// <summary>
    /// agreed defaults to true so most tests skip the terms prompt. TrySetResult lets a second
    /// completion pass without throwing.
    /// </summary>
    private LoginViewModel NewViewModel(bool agreed = true) => new(new LoginEnvironment
    {
        AuthService = new AuthService(_client),
        QrLoginService = new QrLoginService(_client),
        SavedLoginStore = new SavedLoginStore(_savedLogin),
        LoginHistoryStore = _history,
        ClientType = _client.ClientInfo.ClientType,
        OnLoggedIn = s => _loggedIn.TrySetResult(s),
    }) { AgreedToTerms = agreed };

    private static async Task<string> LastSmsCodeAsync(string mobile)
    {
        using var doc = JsonDocument.Parse(await StubServer.AdminAsync(HttpMethod.Get, "/_admin/sms?mobile=" + mobile));
        // Returns the code field of element 0 in the JSON array the admin endpoint returns for
        // that mobile.
        return doc.RootElement[0].GetProperty("code").GetString()!;
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms, about five seconds, then asserts once more so a timeout
        // fails with the condition still false.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task PasswordLoginAfterTheAgreementSavesSessionHistoryAndRememberedLogin()
    {
        var vm = NewViewModel(agreed: false);
        vm.Tab = LoginViewModel.LoginTab.Password;
        (vm.Account, vm.Password, vm.RememberPassword) = ("tester", "test-pass-1", true);

        // With AgreedToTerms false the first attempt stops at the agreement prompt.
        // AgreeAndContinue then carries the login through to _loggedIn.
        await vm.PasswordLoginAsync(null);
        Assert.True(vm.IsAgreementPromptVisible);
        vm.AgreeAndContinue();

        var session = await _loggedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(100001, session.UserId);
        Assert.Same(session, _client.SessionStore.Session);
        Assert.Equal("tester", Assert.Single(_history.Entries).Account);
        // RememberPassword being true is what puts the password into the saved-login store read
        // back here.
        Assert.Equal("test-pass-1", new SavedLoginStore(_savedLogin).Credential?.Password);
    }

    [Fact]
    public async Task WrongPasswordShowsTheServersMessage()
    {
        var vm = NewViewModel();
        (vm.Account, vm.Password) = ("tester", "wrong");

        await vm.PasswordLoginAsync(null);

        // The server's message is shown as sent, while the client's own message in the SMS test
        // goes through L.T.
        Assert.Equal("账号或密码错误", vm.ErrorMessage);
        Assert.False(_loggedIn.Task.IsCompleted);
        Assert.Empty(_history.Entries);
    }

    [Fact]
    public async Task SmsLoginNeedsAMobileAndTheRightCode()
    {
        var vm = NewViewModel();
        // Without a mobile the send is refused with the localized prompt.
        await vm.SendSmsCodeAsync();
        Assert.Equal(L.T("请输入手机号码"), vm.ErrorMessage);

        vm.Mobile = "13800000001";
        await vm.SendSmsCodeAsync();
        // CanSendSmsCode turning false confirms that the send went through.
        Assert.False(vm.CanSendSmsCode);
        var code = await LastSmsCodeAsync("13800000001");
        // Picks a six-digit code that differs from the real one: 000001 if the real code is
        // 000000, otherwise 000000.
        vm.SmsCode = code == "000000" ? "000001" : "000000";
        await vm.SmsLoginAsync();
        Assert.Equal("验证码错误或已过期", vm.ErrorMessage);

        await vm.SendSmsCodeAsync();
        // This time the newest code for the number is typed, and the login must sign in user
        // 100001.
        vm.SmsCode = await LastSmsCodeAsync("13800000001");
        await vm.SmsLoginAsync();
        Assert.Equal(100001, (await _loggedIn.Task.WaitAsync(TimeSpan.FromSeconds(10))).UserId);
    }

    [Fact]
    public async Task QrLoginGoesReadyScannedThenSignsIn()
    {
        var vm = NewViewModel();
        vm.StartQrLogin();
        // StartQrLogin runs in the background, so the test polls Phase instead of awaiting a task.
        await WaitForAsync(() => vm.Phase == LoginViewModel.QrPhase.Ready);
        Assert.NotNull(vm.QrMatrixBgra);
        using var qrs = JsonDocument.Parse(await StubServer.AdminAsync(HttpMethod.Get, "/_admin/qr"));
        // Picks the last token the stub still reports with status 0 and takes its uid for the scan
        // and confirm calls.
        var uid = qrs.RootElement.EnumerateArray().Last(q => q.GetProperty("status").GetInt32() == 0).GetProperty("uid").GetString();

        // The admin scan moves the view model to Scanned. The confirm for tester then ends in a
        // signed-in session.
        await StubServer.AdminAsync(HttpMethod.Post, $"/_admin/qr/scan?uid={uid}");
        await WaitForAsync(() => vm.Phase == LoginViewModel.QrPhase.Scanned);
        await StubServer.AdminAsync(HttpMethod.Post, $"/_admin/qr/confirm?uid={uid}&account=tester");

        Assert.Equal(100001, (await _loggedIn.Task.WaitAsync(TimeSpan.FromSeconds(10))).UserId);
    }

    [Fact]
    public async Task TwoStepSendsTheCodeAfterTheCaptchaAndSignsIn()
    {
        var vm = NewViewModel();
        (vm.Account, vm.Password) = ("tester2", "test-pass-2");

        // For tester2 the password step opens the two-step panel instead of signing in.
        await vm.PasswordLoginAsync(null);
        Assert.True(vm.ShowTwoStep);
        vm.RequestTwoStepCode();
        Assert.True(vm.ShowTwoStepCaptcha);
        // Finishing the captcha starts the code send. CanRequestTwoStepCode going false marks the
        // send, after which the code for 13800000002 can be read.
        vm.TwoStepCaptchaFinished("captcha-token");
        await WaitForAsync(() => !vm.CanRequestTwoStepCode);
        vm.TwoStepCode = await LastSmsCodeAsync("13800000002");
        await vm.SubmitTwoStepAsync();

        Assert.Equal(100002, (await _loggedIn.Task.WaitAsync(TimeSpan.FromSeconds(10))).UserId);
        Assert.False(vm.ShowTwoStep);
    }

    [Fact]
    public async Task RepeatedWrongPasswordsAskForTheCaptchaWhichRetriesTheLogin()
    {
        var vm = NewViewModel();
        (vm.Account, vm.Password) = ("tester4", "wrong");
        // Three wrong passwords in a row still leave the captcha hidden.
        for (var i = 0; i < 3; i++) await vm.PasswordLoginAsync(null);
        Assert.False(vm.ShowCaptcha);

        vm.Password = "test-pass-4";
        // The fourth attempt, now with the right password, is met by the captcha. CaptchaFinished
        // retries the login, which signs in user 100004.
        await vm.PasswordLoginAsync(null);
        Assert.True(vm.ShowCaptcha);
        vm.CaptchaFinished("captcha-token");

        Assert.Equal(100004, (await _loggedIn.Task.WaitAsync(TimeSpan.FromSeconds(10))).UserId);
        Assert.False(vm.ShowCaptcha);
    }

    [Fact]
    public async Task RegisterSignsInTheNewAccount()
    {
        var vm = NewViewModel();
        // The random eight-digit tail after 139 gives an eleven-digit mobile that varies between
        // runs on the shared stub.
        var mobile = "139" + Random.Shared.Next(10_000_000, 99_999_999);
        vm.PresentRegister();
        (vm.RegMobile, vm.RegPassword) = (mobile, "secret-77");

        await vm.SendRegisterCodeAsync();
        vm.RegCode = await LastSmsCodeAsync(mobile);
        await vm.RegisterAsync();

        var session = await _loggedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The new account's id must differ from both seeded test users.
        Assert.DoesNotContain(session.UserId, new long[] { 100001, 100002 });
        // Registration records the new mobile as the first history entry.
        Assert.Equal(mobile, _history.Entries[0].Account);
    }

    [Fact]
    public void RemovingAHistoryEntryAlsoForgetsItsRememberedPassword()
    {
        // Seeds a history entry and a remembered password for the same account before the view
        // model is built, so LoginHistory has an entry at index 0.
        _history.Record(new SavedLoginCredential("tester", "test-pass-1", false, 100001));
        new SavedLoginStore(_savedLogin).Save(new SavedLoginCredential("tester", "test-pass-1"));
        var vm = NewViewModel();

        // Removal first raises a confirmation prompt. Only the confirm command clears the history
        // entry and the saved credential.
        vm.RemoveLoginHistoryCommand.Execute(vm.LoginHistory[0]);
        Assert.True(vm.IsLoginHistoryRemovePromptVisible);
        vm.ConfirmLoginHistoryRemoveCommand.Execute(null);

        Assert.False(vm.HasLoginHistory);
        Assert.Empty(_history.Entries);
        Assert.Null(new SavedLoginStore(_savedLogin).Credential);
    }

    [Fact]
    public async Task ThirdPartyCallbackAsksToBindAMobileThenSignsIn()
    {
        var vm = NewViewModel();
        vm.StartThirdPartyLogin(ThirdPartyProvider.Wechat);
        Assert.True(vm.ShowThirdPartyAuth);
        // Redirects are off, so the authorize response's Location header can be read as the
        // provider callback URL.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Posts to the stub's /_h/ route for the passport host on the app's first own domain, with
        // a random identity on each run.
        using var page = await http.PostAsync(StubServer.Url + $"/_h/passportapi.{InsecureRedirectUpgrade.OwnDomains[0]}/third_party_login/wechat/authorize",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["identity"] = Guid.NewGuid().ToString("N") }));
        var callback = page.Headers.Location!;

        // ThirdPartyOAuth.Credential turns the callback URL into the credential. For this identity
        // the view model asks for a mobile to bind instead of signing in.
        await vm.ThirdPartyAuthFinished(ThirdPartyOAuth.Credential(callback, ThirdPartyProvider.Wechat));
        Assert.True(vm.ShowBindMobile);
        vm.BindMobile = "137" + Random.Shared.Next(10_000_000, 99_999_999);
        await vm.SendBindCodeAsync();
        vm.BindCode = await LastSmsCodeAsync(vm.BindMobile);
        await vm.SubmitBindMobileAsync();

        Assert.DoesNotContain((await _loggedIn.Task.WaitAsync(TimeSpan.FromSeconds(10))).UserId, new long[] { 100001, 100002 });
        Assert.False(vm.ShowBindMobile);
    }

    [Fact]
    public async Task WebLoginIsConfirmedFromTheSignedInDesktopOverLoopback()
    {
        // The desktop client signs in first, because the coordinator's first delegate reports a
        // session only while one is stored.
        await new AuthService(_client).PasswordLoginAsync("tester", "test-pass-1");
        using var web = StubServer.Client();
        // A separate client acts as the web side and fetches the QR token whose uid, time and sign
        // are posted to the bridge.
        var token = await new QrLoginService(web).FetchTokenAsync();
        var webAuth = new WebAuthService(_client);
        var coordinator = new WebLoginAuthCoordinator(() => _client.SessionStore.Session is not null,
            uid => webAuth.ScanAsync(uid), uid => webAuth.ConfirmAsync(uid), uid => webAuth.CancelAsync(uid));
        // post runs the bridge's callbacks inline. StatusProvider supplies the version, user and
        // platform the bridge reports.
        using var bridge = new WebLoginAuthBridge(post: a => a())
        {
            StatusProvider = () => new WebLoginBridge.StatusPayload("1.0.0", new(100001, "tester", null), "Linux"),
        };
        bridge.OnAuthorize = coordinator.ReceiveAuthorize;
        bridge.Start();

        using var http = new HttpClient();
        // The loopback request targets the port the bridge is listening on and carries the token
        // fields as a form.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{bridge.ListeningPort}/authorize")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
                { ["uid"] = token.Uid, ["time"] = token.Time.ToString(), ["sign"] = token.Sign }),
        };
        // The Origin header names the app's first own domain over https.
        request.Headers.Add("Origin", "https://" + InsecureRedirectUpgrade.OwnDomains[0]);
        // The bridge answers 202 Accepted. The coordinator's ConfirmAsync is then expected to
        // return null.
        Assert.Equal(System.Net.HttpStatusCode.Accepted, (await http.SendAsync(request)).StatusCode);
        Assert.Null(await coordinator.ConfirmAsync());

        // Back on the web client, polling reports Confirmed, and finishing the login yields
        // tester's session.
        Assert.Equal(QrStatus.Confirmed, await new QrLoginService(web).PollStatusAsync(token));
        Assert.Equal(100001, Assert.IsType<LoginOutcome.Success>(await new QrLoginService(web).FinishLoginAsync(token)).Session.UserId);
    }

    [Fact]
    public async Task AddedAccountIsSavedAndSwitchingBringsBackTheFirst()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A real AppServices over a temporary directory, with file-backed settings and session
        // storage and inline dispatch.
        var services = new AppServices(new SettingsStore(Path.Combine(dir, "settings.json")),
            new SessionStore(SessionStorageFactory.CreateDefault(Path.Combine(dir, "session"))),
            new ClientInfo("1.0.0", "test-device", "test"), messenger: new CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger(),
            transferStateDirectory: Path.Combine(dir, "transfer"), dispatch: a => a());
        async Task<Session> SignInAsync(string account, string password) =>
            Assert.IsType<LoginOutcome.Success>(await new AuthService(services.ApiClient).PasswordLoginAsync(account, password)).Session;

        services.CompleteLogin(await SignInAsync("tester", "test-pass-1"));
        // BeginAddAccount leaves IsLoggedIn false until the second login completes, while the
        // first account stays among the saved ones.
        services.BeginAddAccount();
        Assert.False(services.IsLoggedIn);
        services.CompleteLogin(await SignInAsync("tester3", "test-pass-3"));
        Assert.Equal(2, services.SavedAccountStore.Accounts.Count);

        // Switching by user id brings tester's session back into the session store.
        await services.SwitchAccountAsync(100001);
        Assert.Equal(100001, services.SessionStore.Session?.UserId);
        Assert.True(services.IsLoggedIn);
    }
}
