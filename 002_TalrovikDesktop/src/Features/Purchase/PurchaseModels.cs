using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Purchase;

public interface IPurchaseCashierWindow
{
    void Close();
    /// <summary>
    /// Unlike Close, this defers closing until the payment is settled.
    /// </summary>
    void CloseWhenSettled();
}

public interface IPurchaseHost
{
    void OpenWebPage(string title, Uri url);
    /// <summary>
    /// The form holds string fields sent with the cashier request. The onClosed callback receives
    /// no result, so the outcome has to be learned elsewhere.
    /// </summary>
    IPurchaseCashierWindow OpenCashier(Uri url, IReadOnlyDictionary<string, string> form, Action onClosed);
    void Notify(string title, string body);
}

public enum PurchasePhase
{
    /// <summary>
    /// This is the starting phase, before any plan is chosen.
    /// </summary>
    Browsing,
    /// <summary>Waiting for the user to pick pay/plan.</summary>
    Confirming,
    /// <summary>A confirm request is in flight.</summary>
    Paying,
    /// <summary>Cashier opened / payment confirmed.</summary>
    Paid,
    /// <summary>A request failed.</summary>
    Failed,
}

/// <summary>
/// Failed is a separate state from Idle, so a failed check can be told apart from one that never
/// ran.
/// </summary>
public enum TargetState { Idle, Checking, Ok, Failed }

public enum KeyPromptKind { Balance, Fengbi }
