/*
 * Puts the panel's value converters into its resources before its XAML is loaded, so they already
 * exist when the markup is read. It also builds item templates that show each item as the text one
 * of those converters produces.
 */
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Talrovik.Management;
using Talrovik.Platform.Caching;

namespace Talrovik.Desktop.Features.Settings;

public partial class GeneralPanel : UserControl
{
    /// <summary>
    /// AddResources runs before Load, so the converter keys are present while the markup is
    /// processed.
    /// </summary>
    private static void InitializeComponent(GeneralPanel arg)
    {
        AddResources(arg);
        AvaloniaXamlLoader.Load(arg);
    }

    private static void AddResources(GeneralPanel panel)
    {
        panel.Resources["CloseActionRadioConverter"] = new CloseActionRadioConverter();
        panel.Resources["CacheClearButtonTextConverter"] = new CacheClearButtonTextConverter();
        panel.Resources["LanguageNameConverter"] = new LanguageNameConverter();
        panel.Resources["PagingModeNameConverter"] = new PagingModeNameConverter();
        panel.Resources["FolderNameClickActionConverter"] = new FolderNameClickActionConverter();
        panel.Resources["PageSizeNameConverter"] = new PageSizeNameConverter();
        panel.Resources["VideoCacheLimitLabelConverter"] = new VideoCacheLimitLabelConverter();
        panel.Resources["AccountTextConverter"] = new AccountTextConverter();
    }

    private IDataTemplate CreateConvertedTextTemplate(string converterKey)
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var textBlock = new TextBlock();
            // The binding has no path, so it binds to the TextBlock's data context (the item being
            // shown). If the key is missing or is not a converter, the cast gives null and the
            // item is bound unconverted.
            textBlock.Bind(TextBlock.TextProperty, new Binding
            {
                Converter = this.FindResource(converterKey) as IValueConverter
            });
            return textBlock;
        });
    }

    /// <summary>
    /// Each read of these properties builds a new template instance.
    /// </summary>
    private IDataTemplate LanguageNameTemplate => CreateConvertedTextTemplate("LanguageNameConverter");

    private IDataTemplate FolderNameClickActionTemplate => CreateConvertedTextTemplate("FolderNameClickActionConverter");

    private IDataTemplate PagingModeNameTemplate => CreateConvertedTextTemplate("PagingModeNameConverter");

    private IDataTemplate PageSizeNameTemplate => CreateConvertedTextTemplate("PageSizeNameConverter");

    private IDataTemplate VideoCacheLimitLabelTemplate => CreateConvertedTextTemplate("VideoCacheLimitLabelConverter");
}
