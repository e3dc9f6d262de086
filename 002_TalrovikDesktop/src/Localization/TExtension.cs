using Avalonia.Data;

namespace Talrovik.Desktop.Localization;

/// <summary>
/// <c>{loc:T '源文本'}</c>: the text of the key in the current language, following language switches.
/// </summary>
public sealed class TExtension
{
    public TExtension()
    {
    }

    public TExtension(string key) => Key = key;

    public string Key { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
    {
        var key = Key;
        return LocBindings.Binding(() => L.T(key));
    }
}
