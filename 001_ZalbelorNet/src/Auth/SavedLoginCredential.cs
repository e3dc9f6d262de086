/*
 * Stores one remembered login as a JSON record with account, password, auto-login flag and
 * optional userId. SavedLoginStore keeps no cache: each read of Credential loads from storage and
 * deserializes it, Save overwrites the stored value, and Clear removes it, each under the store's
 * lock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Auth;

/// <summary>
/// 已保存的登录凭据：「记住登录」时由存储层落盘。
/// </summary>
public sealed record SavedLoginCredential
{
    /// <summary>手机号或邮箱（用于自动登录）。</summary>
    [JsonPropertyName("account")]
    public required string Account { get; init; }

    /// <summary>登录密码。</summary>
    [JsonPropertyName("password")]
    public required string Password { get; init; }

    [JsonPropertyName("autoLogin")]
    public bool AutoLogin { get; init; }

    /// <summary>保存时关联的 userId（可空）。</summary>
    [JsonPropertyName("userId")]
    public long? UserId { get; init; }

    public SavedLoginCredential()
    {
    }

    /// <summary>
    /// Lets callers build a complete credential through this constructor without an object
    /// initializer for Account and Password.
    /// </summary>
    [SetsRequiredMembers]
    public SavedLoginCredential(string account, string password, bool autoLogin = false, long? userId = null)
    {
        Account = account;
        Password = password;
        AutoLogin = autoLogin;
        UserId = userId;
    }

    /// <summary>判断凭据是否归属某个 userId（null userId 视为归属）。</summary>
    public bool BelongsTo(long userId) => UserId is null || UserId == userId;
}

/// <summary>已保存登录凭据的落库存储：读写 <see cref="SavedLoginCredential"/>。线程安全。</summary>
public sealed class SavedLoginStore
{
    private readonly ISessionStorage _storage;
    private readonly Lock _lock = new();

    public SavedLoginStore(ISessionStorage storage)
    {
        _storage = storage;
    }

    /// <summary>当前已保存的登录凭据；未保存或反序列化失败（损坏/旧格式）返回 null。</summary>
    public SavedLoginCredential? Credential
    {
        get
        {
            using (_lock.EnterScope())
            {
                // Storage is read on every access, so each call deserializes afresh and sees
                // whatever was last saved.
                var data = _storage.Load();
                if (data is null) { return null; }
                try
                {
                    // Stored JSON that is the literal null also yields null.
                    return JsonSerializer.Deserialize<SavedLoginCredential>(data);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }
    }

    /// <summary>保存/更新凭据（覆盖已有）。</summary>
    public void Save(SavedLoginCredential credential)
    {
        using (_lock.EnterScope())
        {
            try
            {
                // Replaces the whole stored value; only serialization errors are swallowed, and
                // storage exceptions propagate.
                var data = JsonSerializer.SerializeToUtf8Bytes(credential);
                _storage.Save(data);
            }
            catch (JsonException)
            {
                // 序列化失败不上抛，避免影响主流程。
            }
        }
    }

    /// <summary>清除已保存的登录凭据（「不记住登录」）。</summary>
    public void Clear()
    {
        using (_lock.EnterScope())
        {
            _storage.Clear();
        }
    }
}
