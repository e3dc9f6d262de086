/*
 * Starts the desktop app under a single-instance rule. Main sets up error logging, parses the
 * launch command and tries to take the instance guard. If another instance already holds the
 * guard, the command is forwarded to it and this process exits. Otherwise the guard and the launch
 * message are kept in static properties while the Avalonia classic desktop lifetime runs, and the
 * guard is released when it ends. BuildAvaloniaApp sets up the builder: Linux input-method and X11
 * options, fonts, and optional Windows software rendering.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.Platform.SingleInstance;

namespace Talrovik.Desktop;

internal static class Program
{
    /// <summary>
    /// Holds a value only while the app runs. It is null if the guard could not be created, and it
    /// is cleared again after the desktop lifetime returns.
    /// </summary>
    internal static ISingleInstanceGuard? InstanceGuard { get; private set; }

    // 首实例入口命令(默认 Activate)。
    internal static IpcMessage LaunchMessage { get; private set; } = IpcMessage.Activate;

    [STAThread]
    public static int Main(string[] args)
    {
        StdErrorFileLog.EnsureRedirected();
        CrashLog.Install();
        SystemNotifierFactory.EnsureAppUserModelId(null);

        // 单实例仲裁:先解析启动命令,再尝试独占实例。
        var launch = LaunchCommandLine.Parse(args);
        SingleInstanceGuard? guard;
        bool owned;
        try
        {
            guard = SingleInstanceGuard.CreateDefault();
            owned = guard.TryAcquire();
        }
        catch (Exception)
        {
            // 无法建立单实例守卫时视同获得所有权继续,保持本机可启动。
            guard = null;
            owned = true;
        }
        if (guard is not null && !owned)
        {
            // 已有首实例在运行:转发启动意图后退出;转发失败也退出当前进程,不静默双实例。
            bool forwarded;
            // Waits synchronously because Main is not async and the UI loop has not started yet.
            try { forwarded = guard.ForwardAsync(launch).GetAwaiter().GetResult(); }
            catch (Exception) { forwarded = false; }
            guard.Dispose();
            // The process exit code shows whether forwarding worked: 0 if forwarded, 1 if not.
            return forwarded ? 0 : 1;
        }

        // Quit 语义:当前没有运行中的实例可通知,直接退出。
        if (launch.Kind == IpcMessageKind.Quit)
        {
            guard?.Dispose();
            return 0;
        }

        // Both values are set before the app starts, so code running inside the Avalonia lifetime
        // can read them.
        InstanceGuard = guard;
        LaunchMessage = launch;
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Runs in finally so the guard is released even if the app lifetime throws.
            guard?.Dispose();
            InstanceGuard = null;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // 必要时强制走 XIM,须在 Avalonia 初始化前设置环境变量。
        bool forcedXim = LinuxInputMethod.ForceXimIfNeeded();

        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(LinuxRendering.X11Options(forcedXim ? true : null))
            // 平台服务建好后恢复借用的输入法环境变量,再应用 Fcitx 显示提示。
            .AfterPlatformServicesSetup(_ =>
            {
                LinuxInputMethod.RestoreBorrowedEnvironment();
                LinuxInputMethod.ApplyFcitxDisplayHint();
            })
            .WithInterFont()
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);

        // 环境变量要求时,Windows 上改用软件渲染。
        if (OperatingSystem.IsWindows()
            && string.Equals(Environment.GetEnvironmentVariable("L115_WIN32_RENDER"), "software",
                StringComparison.OrdinalIgnoreCase))
        {
            // The environment variable is compared case-insensitively, so "Software" also selects
            // this mode.
            builder = builder.With(new Win32PlatformOptions
            {
                RenderingMode = [Win32RenderingMode.Software]
            });
        }

        var fontOptions = LinuxFontMappings.CreateOptions();
        // CreateOptions may return null, and then the builder is returned unchanged.
        return fontOptions is null ? builder : builder.With(fontOptions);
    }
}
