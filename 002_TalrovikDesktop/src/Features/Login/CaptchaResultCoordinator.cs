/*
 * Reports a captcha outcome to the constructor's callback at most once, whether a token-bearing
 * message or a close arrives first. The shared _finished flag is set before the callback runs, so
 * a close raised from inside that callback is ignored.
 */
using System;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// Keeps captcha completion callbacks from racing the close callback after token delivery.
/// </summary>
public sealed class CaptchaResultCoordinator
{
    private readonly Action<string?> _onResult;
    private bool _finished;

    public CaptchaResultCoordinator(Action<string?> onResult)
    {
        _onResult = onResult;
    }

    public bool HandleMessage(string? messageBody)
    {
        if (_finished) return false;

        var token = CaptchaBridge.ExtractToken(messageBody);
        // Messages without a token leave the coordinator open, so a later message can still
        // deliver one.
        if (token is null)
        {
            return false;
        }

        _finished = true;
        _onResult(token);
        return true;
    }

    public bool HandleClosed()
    {
        if (_finished) return false;

        _finished = true;
        _onResult(null);
        return true;
    }
}
