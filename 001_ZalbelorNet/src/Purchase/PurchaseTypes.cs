namespace Zalbelor.Net.Purchase;

/// <summary>选项卡语义（决定余额字段与支付参数）。</summary>
public enum PurchaseTab { Vip, Space, Odq, Nld, Fengbi }

/// <summary>
/// Unknown absorbs product codes that do not map onto a known type.
/// </summary>
public enum ProductType { Vip, AutoRenew, Space, Odp, Odq, Nld, Fengbi, Coin, Unknown }

public enum PaymentMethodKind { WechatQr, Alipay, Bank, Fengbi, BalanceFull }

/// <summary>
/// Only Waiting is non-terminal; every other state ends polling.
/// </summary>
public enum OrderPollState { Waiting, Paid, ChargeFailed, Expired, NotFound, Cancelled, Failed }

public enum BankKind { OnlineBank, CreditCard }

/// <summary>
/// Each kind names the extra credential the payment needs before it can be retried.
/// </summary>
public enum SafepayErrorKind { PasswordRequired, MobileCodeRequired }
