/*
 * Gives a string's initial by null-checking it and delegating to PinyinInitial.Of, behind
 * IPinyinInitialProvider.
 */
using System;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 组装层注入的中文首字母实现:转拼音取首字母(复用 PinyinInitial)。
/// </summary>
public sealed class DefaultPinyinInitialProvider : IPinyinInitialProvider
{
    public string Initial(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return PinyinInitial.Of(value);
    }
}
