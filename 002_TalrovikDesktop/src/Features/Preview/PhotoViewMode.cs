using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Zalbelor.Net.Files;
using Zalbelor.Net.Transfer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// Photo zoom mode: fit to the window or original size.
/// </summary>
public enum PhotoViewMode
{
    /// <summary>
    /// Fit scales the photo to the window; Original shows it at 1:1.
    /// </summary>
    Fit,
    Original,
}
