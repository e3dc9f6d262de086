/*
 * Four enums for payment method, order polling outcome, bank kind and secure-payment prompts, each
 * with implicit values.
 */
namespace Zalbelor.Net.Purchase;

public enum PaymentMethodKind { WechatQr, Alipay, Bank, Fengbi, BalanceFull }

public enum OrderPollState { Waiting, Paid, ChargeFailed, Expired, NotFound, Cancelled, Failed }

public enum BankKind { OnlineBank, CreditCard }

public enum SafepayErrorKind { PasswordRequired, MobileCodeRequired }
