/*
 * Maps view models to views for Avalonia data templates. Match accepts any ObservableObject, and
 * Build turns the object's full type name into a view type name, then creates that control or a
 * placeholder text block.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop;

public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object param)
    {
        if (param is null) return null;
        // Resolves a view by naming convention: FooViewModel -> FooView.
        var viewName = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // The family-share detail view keeps its own name.
        if (viewName == "Talrovik.Desktop.Features.FamilyShare.FamilyShareDetailView") viewName = "Talrovik.Desktop.Features.FamilyShare.ShareDetailView";
        // Without an assembly-qualified name, Type.GetType searches only the calling assembly and
        // the core library.
        var type = Type.GetType(viewName);
        // A resolved type that is not a Control falls through to the placeholder.
        if (type is not null && typeof(Control).IsAssignableFrom(type))
            return (Control)Activator.CreateInstance(type)!;
        return new TextBlock { Text = "Not Found: " + viewName };
    }

    public bool Match(object? data) => data is ObservableObject;
}
