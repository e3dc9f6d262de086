using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Player;

/// <summary>快捷键总览项：按键列表与描述。</summary>
internal sealed record ShortcutHelpItem(IReadOnlyList<string> Keys, string Label);
