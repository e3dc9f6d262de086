namespace Zalbelor.Net.Crypto;

/// <summary>
/// <c>ec115_encode</c> 的输出：密文 + KecToken（解密时用来还原密钥）。
/// <para>
/// 位置参数 record。确定性纯数据。
/// </para>
/// </summary>
/// <param name="Body">密文字节（上行 <c>data</c> 字段 / 响应 body 就是它）。</param>
/// <param name="KecToken">密钥标记（与 body 一起下发，解密用）。</param>
public sealed record Ec115Encoded(byte[] Body, string KecToken);
