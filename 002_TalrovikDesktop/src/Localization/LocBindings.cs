using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Talrovik.Desktop.Localization;

/// <summary>
/// Binds control text to the catalog so it follows language switches. The string overloads take a
/// catalog key (the Simplified-Chinese source text); the function overloads are re-run at every switch.
/// </summary>
public static class LocBindings
{
    /// <summary>A binding whose value is <paramref name="text"/>() and which updates at every refresh of <see cref="L10n"/>.</summary>
    public static BindingBase Binding(Func<string> text) => new Binding(nameof(L10n.Version))
    {
        Source = L10n.Instance,
        Mode = BindingMode.OneWay,
        Converter = new FuncValueConverter<int, string>(_ => text()),
    };

    public static T Bind<T>(T target, AvaloniaProperty property, Func<string> text) where T : AvaloniaObject
    {
        target.Bind(property, Binding(text));
        return target;
    }

    public static T Bind<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        => Bind(target, property, () => L.T(key));

    /// <summary>Any property of any object (a run's text, an empty state's title).</summary>
    public static T LocBind<T>(this T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        => Bind(target, property, key);

    /// <summary>The text of a text block, the content of a button, the header of a menu item.</summary>
    public static T LocText<T>(this T target, string key) where T : AvaloniaObject
        => Bind(target, TextProperty(target), () => L.T(key));

    public static T LocText<T>(this T target, Func<string> text) where T : AvaloniaObject
        => Bind(target, TextProperty(target), text);

    /// <summary>Localizes the text the control already holds (used as the key).</summary>
    public static T Loc<T>(this T target) where T : AvaloniaObject
    {
        var property = TextProperty(target);
        return target.GetValue(property) is string { Length: > 0 } key ? LocText(target, key) : target;
    }

    public static T LocTip<T>(this T target, string key) where T : Control
        => Bind(target, ToolTip.TipProperty, () => L.T(key));

    public static T LocTip<T>(this T target, Func<string> text) where T : Control
        => Bind(target, ToolTip.TipProperty, text);

    public static T LocContent<T>(this T target, string key) where T : ContentControl
        => Bind(target, ContentControl.ContentProperty, () => L.T(key));

    public static T LocContent<T>(this T target, Func<string> text) where T : ContentControl
        => Bind(target, ContentControl.ContentProperty, text);

    public static T LocTitle<T>(this T window, string key) where T : Window
        => Bind(window, Window.TitleProperty, () => L.T(key));

    public static T LocTitle<T>(this T window, Func<string> text) where T : Window
        => Bind(window, Window.TitleProperty, text);

    public static T LocWatermark<T>(this T box, string key) where T : TextBox
        => Bind(box, TextBox.PlaceholderTextProperty, () => L.T(key));

    /// <summary>Localizes the placeholder (watermark) text the box already holds.</summary>
    public static T LocW<T>(this T box) where T : TextBox
    {
        var key = box.PlaceholderText;
        return string.IsNullOrEmpty(key) ? box : Bind(box, TextBox.PlaceholderTextProperty, () => L.T(key));
    }

    private static AvaloniaProperty TextProperty(AvaloniaObject target) => target switch
    {
        TextBlock => TextBlock.TextProperty,
        Run => Run.TextProperty,
        TextBox => TextBox.PlaceholderTextProperty,
        Window => Window.TitleProperty,
        ContentControl => ContentControl.ContentProperty,
        HeaderedSelectingItemsControl => HeaderedSelectingItemsControl.HeaderProperty,
        HeaderedItemsControl => HeaderedItemsControl.HeaderProperty,
        _ => throw new ArgumentException($"{target.GetType().Name} has no localizable text.", nameof(target)),
    };
}
