using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>设置页的单选按钮；外观沿用主题的 RadioButton。</summary>
public class MacRadioButton : RadioButton
{
    protected override Type StyleKeyOverride => typeof(RadioButton);
}
