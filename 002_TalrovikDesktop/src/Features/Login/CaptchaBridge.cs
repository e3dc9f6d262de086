/*
 * Decides when login must fall back to a captcha, builds the captcha page address, supplies
 * scripts for that page, and reads the JSON messages the page posts back to the host. Every
 * message reader goes through TryParsePayload, which accepts either a JSON object or a JSON string
 * that wraps one. The page script first posts a ready message carrying the popup height and then
 * layout messages when the height changes. ExtractLayoutHeight accepts both kinds, IsReadyMessage
 * only the first, and ExtractToken reads the final verification result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Talrovik.Desktop.Platform.Web;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// Pure helpers behind the captcha fallback: trigger-code detection, the feedback channel
/// wiring, and extraction of the verification token from what the captcha page sends back
/// through window.webkit.messageHandlers.captchaResult.
/// </summary>
public static class CaptchaBridge
{
    /// <summary>
    /// ShouldPresent matches a response code against this set exactly. A code not listed here never
    /// opens the captcha.
    /// </summary>
    public static readonly IReadOnlySet<int> TriggerCodes = new HashSet<int>
    {
        20026,
        40103000,
        40101064,
    };

    /// <summary>
    /// Defines window.webkit.messageHandlers.captchaResult on top of
    /// window.chrome.webview.postMessage, so a page written for the WebKit handler still reaches
    /// the host. Values that are not strings are passed through JSON.stringify, so the host always
    /// receives text.
    /// </summary>
    public const string CaptchaResultShim =
        "window.webkit = { messageHandlers: { captchaResult: " +
        "{ postMessage: m => window.chrome.webview.postMessage(" +
        "typeof m === 'string' ? m : JSON.stringify(m)) } } };";

    private const string ReadyMessageType = "talrovik-captcha-ready";
    private const string LayoutMessageType = "talrovik-captcha-layout";

    /// <summary>
    /// The WebKit handler channel already exposes captchaResult, so it gets null and no shim. Every
    /// other channel gets CaptchaResultShim.
    /// </summary>
    public static string ShimFor(WebMessageChannel channel)
        => channel == WebMessageChannel.WebKitMessageHandler ? null : CaptchaResultShim;

    public static bool ShouldPresent(int code) => TriggerCodes.Contains(code);

    /// <summary>
    /// clientType is appended unchanged as the value of the client query parameter.
    /// </summary>
    public static Uri BuildCaptchaUrl(string clientType) =>
        new("https://captchaapi.115.com/?ac=ali_captcha&client=" + clientType);

    /// <summary>
    /// Returns true only for a JSON object whose string "type" equals the ready type under ordinal
    /// comparison. Layout messages, other types and unparseable text return false.
    /// </summary>
    public static bool IsReadyMessage(string messageBody)
        => TryParsePayload(messageBody) is { } payload
        && payload.TryGetProperty("type", out var type)
        && type.ValueKind == JsonValueKind.String
        && string.Equals(type.GetString(), ReadyMessageType, StringComparison.Ordinal);

    public static double? ExtractLayoutHeight(string messageBody)
    {
        // A message is rejected if any of these fail: it must be an object, its type must be ready
        // or layout, and its height must be a finite number.
        if (TryParsePayload(messageBody) is not { } payload
            || !payload.TryGetProperty("type", out var type)
            || type.ValueKind != JsonValueKind.String
            || type.GetString() is not (ReadyMessageType or LayoutMessageType)
            || !payload.TryGetProperty("height", out var height)
            || height.ValueKind != JsonValueKind.Number
            || !height.TryGetDouble(out var value)
            || !double.IsFinite(value))
        {
            return null;
        }

        // Keeps the host view between 240 and 640. For example, a reported height of 700 becomes
        // 640, 100 becomes 240, and 380 is returned unchanged.
        return Math.Clamp(value, 240, 640);
    }

    /// <summary>Page-side integration script: styles the captcha popup and reports its
    /// height to the host once the captcha has been triggered.</summary>
    public const string HostIntegrationScript = """
        (() => {
          const readyType = 'talrovik-captcha-ready';
          const layoutType = 'talrovik-captcha-layout';
          const installStyle = () => {
            const style = document.createElement('style');
            style.textContent = `
              #aliyunCaptcha-mask { background: transparent !important; }
              #aliyunCaptcha-window-popup { top: 50% !important; }
              .aliyunCaptcha-top { display: none !important; }
              html, body { background: #fff !important; overflow: hidden !important; }
            `;
            (document.head || document.documentElement).appendChild(style);
          };
          if (document.head) installStyle();
          else document.addEventListener('DOMContentLoaded', installStyle, { once: true });

          const post = payload => {
            const message = JSON.stringify(payload);
            try {
              const handler = window.webkit?.messageHandlers?.captchaResult;
              if (handler) handler.postMessage(message);
              else if (window.chrome?.webview) window.chrome.webview.postMessage(message);
              else return false;
              return true;
            } catch (_) {
              return false;
            }
          };

          let triggered = false;
          let sent = false;
          let lastHeight = 0;
          let observed = null;
          let resizeObserver = null;
          const report = () => {
            if (!triggered) return;
            const popup = document.getElementById('aliyunCaptcha-window-popup');
            if (!popup) return;
            if (resizeObserver && popup !== observed) {
              observed = popup;
              resizeObserver.observe(popup);
            }
            const rect = popup.getBoundingClientRect();
            if (rect.height < 2) return;
            const height = Math.ceil(rect.height) + 32;
            if (!sent) {
              sent = post({ type: readyType, height });
              if (sent) lastHeight = height;
              return;
            }
            if (Math.abs(height - lastHeight) < 4) return;
            lastHeight = height;
            post({ type: layoutType, height });
          };
          resizeObserver = window.ResizeObserver ? new window.ResizeObserver(report) : null;
          document.addEventListener('click', event => {
            if (event.target?.id !== 'button') return;
            triggered = true;
            setTimeout(report, 0);
          }, true);
          setInterval(report, 500);
        })();
        """;

    /// <summary>The token is only returned when success == true and captchaVerifyParam
    /// is a non-empty string.</summary>
    public static string ExtractToken(string messageBody)
    {
        // Keeps null off JsonDocument.Parse, because the parse helpers below only catch
        // JsonException.
        if (string.IsNullOrEmpty(messageBody))
        {
            return null;
        }
        if (TryParsePayload(messageBody) is not { } payload)
        {
            return null;
        }
        // Only the JSON literal true passes. The string "true", the number 1 or a missing field
        // all yield null.
        if (!payload.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
        {
            return null;
        }
        if (!payload.TryGetProperty("captchaVerifyParam", out var tokenValue)
            || tokenValue.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var token = tokenValue.GetString();
        // An empty token is treated the same as a missing one.
        return string.IsNullOrEmpty(token) ? null : token;
    }

    /// <summary>
    /// Example: {"success":true} parses directly. The quoted form "{\"success\":true}" is first
    /// read as a string, then parsed again as an object. Only one level of wrapping is unwrapped.
    /// </summary>
    private static JsonElement? TryParsePayload(string text)
    {
        if (TryParseObject(text) is { } direct)
        {
            return direct;
        }
        // window.chrome.webview may hand back a JSON string rather than an object.
        var inner = TryParseJsonString(text);
        return inner is null ? null : TryParseObject(inner);
    }

    private static JsonElement? TryParseObject(string text)
    {
        try
        {
            // The document is disposed when this block ends, so the root is cloned to stay valid
            // after that.
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string TryParseJsonString(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // Returns the decoded text of a string root. Any other root kind, or invalid JSON,
            // gives null.
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
