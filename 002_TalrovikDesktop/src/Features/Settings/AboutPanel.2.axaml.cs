/*
 * Builds parts of the about panel's visual tree: a converter instance, a horizontal row panel, and
 * link buttons. InitializeComponent runs lwe when it is set; otherwise it passes lwf a fresh root
 * service provider.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace Talrovik.Desktop.Features.Settings;

public partial class AboutPanel : UserControl
{
    static void InitializeComponent(AboutPanel __avaloniaXaml2InitializeComponentRootInstance)
    {
        if (lwe != null)
        {
            lwe(__avaloniaXaml2InitializeComponentRootInstance);
            return;
        }
        lwf(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), __avaloniaXaml2InitializeComponentRootInstance);
    }

    private class XamlClosure_19
    {
        public static object Build_1(IServiceProvider services)
        {
            return new DeveloperSwitchVisualConverter();
        }

        public static object Build_2(IServiceProvider services)
        {
            var panel = new StackPanel();
            panel.BeginInit();
            // Template priority lets local values set on the panel override these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 16d, BindingPriority.Template);
            panel.EndInit();
            return panel;
        }

        public static object Build_3(IServiceProvider services)
        {
            var button = new Button();
            button.BeginInit();
            button.Classes.Add("AboutLink");
            button.Bind(ContentControl.ContentProperty, new Binding("AboutString"));
            // An empty binding passes the button's whole data context, the current item, as the
            // command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // Searching up to the ItemsControl reaches its DataContext, so OpenUri comes from
            // there rather than from the item.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenUri")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            button.EndInit();
            return button;
        }
    }
}
