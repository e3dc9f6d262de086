/*
 * Supplies views for page view models, building each one once through ViewLocator and returning
 * that same control for the same view-model instance until Clear empties the map.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Talrovik.Desktop.Features.Main;

// 缓存页面视图，以便重复切换选项卡时重用现有的视图。
// 一旦某个选项卡的内容加载过，返回时就直接复用。
internal sealed class MainDetailViewTemplate : IDataTemplate
{
    private readonly ViewLocator _locator = new();
    /// <summary>
    /// Keys compare by reference, so two equal but distinct view models each get their own view.
    /// </summary>
    private readonly Dictionary<object, Control?> _views = new(ReferenceEqualityComparer.Instance);

    public Control? Build(object? param)
    {
        if (param is null)
        {
            return null;
        }

        if (_views.TryGetValue(param, out var existing))
        {
            return existing;
        }

        var created = _locator.Build(param);
        if (created is not null)
        {
            created.DataContext = param;
        }

        // A null result is stored as well, so a view model the locator cannot build is not retried
        // before Clear.
        _views[param] = created;
        return created;
    }

    public bool Match(object? data) => _locator.Match(data);

    public void Clear()
    {
        _views.Clear();
    }
}
