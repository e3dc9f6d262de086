/*
 * Holds an immutable success flag paired with a message value.
 */
namespace Zalbelor.Net.Purchase;


public readonly record struct CashierResultPage(bool Success, string Message);
