/*
 * Enumerates the preview kinds a file can get: image, video, audio, PDF, text and book, with
 * Unsupported for anything else.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>Kind of preview shown for a file.</summary>
public enum PreviewKind
{
    Image,
    Video,
    Audio,
    Pdf,
    Text,
    Book,
    Unsupported,
}
