/*
 * Three-value enum whose implicit values are 0, 1 and 2 in declaration order.
 */
namespace Zalbelor.Net.Crypto;

public enum NativeCryptoState
{
    Unavailable,
    LegacyNoX,
    Available
}
