/*
 * Rebuilds a login window's agreement prompt on each localization refresh, holding the window only
 * weakly so this refresher alone does not keep it alive.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Zalbelor;
using QRCoder;

namespace Talrovik.Desktop.Features.Login;

public partial class LoginWindow : Window
{
private sealed class AgreementPromptRefresher : ILocRefreshable
{
private readonly WeakReference<LoginWindow> _owner;

public AgreementPromptRefresher(LoginWindow owner)
{
_owner = new WeakReference<LoginWindow>(owner);
}

public bool Refresh()
{
// Returns false once the window has been collected, and then rebuilds nothing.
if (!_owner.TryGetTarget(out var owner)) return false;
owner.BuildAgreementPrompt();
return true;
}
}
}
