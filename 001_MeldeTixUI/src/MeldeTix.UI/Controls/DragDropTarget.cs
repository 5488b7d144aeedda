using System.Collections.Generic;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Routed event args carrying the file paths of a drop.
/// </summary>
public class FileDropEventArgs(
    RoutedEvent routedEvent,
    object? source,
    IReadOnlyList<string> files)
    : RoutedEventArgs(routedEvent, source)
{
    /// <summary>
    /// The file paths that were dropped.
    /// </summary>
    public IReadOnlyList<string> Files { get; } = files;
}

/// <summary>
/// Raised when a single file in a drop is rejected.
/// </summary>
public class FileRejectEventArgs(
    RoutedEvent routedEvent,
    object? source,
    string filePath,
    string reason)
    : RoutedEventArgs(routedEvent, source)
{
    /// <summary>
    /// Path of the single file that was rejected.
    /// </summary>
    public string FilePath { get; } = filePath;

    /// <summary>
    /// Reason given for rejecting that file.
    /// </summary>
    public string Reason { get; } = reason;
}
