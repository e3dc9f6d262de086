using System;
using System.Collections.Generic;

namespace Zalbelor.Net.Contacts;

/// <summary>联系人条目。</summary>
public sealed record Contact(string Id, string Name, Uri AvatarUrl, bool IsVip, string Gid = "0");

/// <summary>联系人分页:条目与总数。</summary>
public sealed record ContactPage(IReadOnlyList<Contact> Items, int Total);

/// <summary>好友分组。</summary>
public sealed record FriendGroup(string Id, string Name, int Count, bool IsSystem);
