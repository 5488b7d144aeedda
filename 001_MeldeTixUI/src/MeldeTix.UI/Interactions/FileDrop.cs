/*
 * Turns any control into a file-drop target through attached properties: setting Enabled to true
 * turns on AllowDrop and subscribes four drag handlers, and any other value undoes both. While
 * files hover, the enter and over handlers check every path against the extension list and size
 * limit and toggle the "drag-over" and "drag-reject" style classes so styles can show the state.
 * On drop the classes are cleared, the paths are cut to the first one unless MultiFile is set, and
 * each file is checked again. Each failure raises FileRejected with a reason, and the passing
 * files go out together in one FileDropped event, both bubbling to ancestors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTix.UI.Controls;

namespace MeldeTix.UI.Interactions;

/// <summary>
/// Attached property that enables drag-and-drop file import on any Control.
/// </summary>
public static class FileDrop
{
    /// <summary>
    /// Only a change of this value attaches or detaches the drag handlers, through the class
    /// handler registered in the static constructor.
    /// </summary>
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Enabled", typeof(FileDrop), false);

    /// <summary>
    /// Entries are separated by commas, semicolons or spaces and may be written with or without a
    /// leading dot; an empty or whitespace value means no filter.
    /// </summary>
    public static readonly AttachedProperty<string> AcceptedExtensionsProperty =
        AvaloniaProperty.RegisterAttached<Control, string>("AcceptedExtensions", typeof(FileDrop), string.Empty);

    /// <summary>
    /// Limit in bytes; zero or a negative value turns the size check off.
    /// </summary>
    public static readonly AttachedProperty<long> MaxFileSizeProperty =
        AvaloniaProperty.RegisterAttached<Control, long>("MaxFileSize", typeof(FileDrop), 0);

    public static readonly AttachedProperty<bool> MultiFileProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("MultiFile", typeof(FileDrop), false);

    public static readonly RoutedEvent<FileDropEventArgs> FileDroppedEvent =
        RoutedEvent.Register<Control, FileDropEventArgs>("FileDropped", RoutingStrategies.Bubble);

    public static readonly RoutedEvent<FileRejectEventArgs> FileRejectedEvent =
        RoutedEvent.Register<Control, FileRejectEventArgs>("FileRejected", RoutingStrategies.Bubble);

    public static bool GetEnabled(Control control) => control.GetValue(EnabledProperty);
    public static void SetEnabled(Control control, bool value) => control.SetValue(EnabledProperty, value);

    public static string GetAcceptedExtensions(Control control) => control.GetValue(AcceptedExtensionsProperty);
    public static void SetAcceptedExtensions(Control control, string value) => control.SetValue(AcceptedExtensionsProperty, value);

    public static long GetMaxFileSize(Control control) => control.GetValue(MaxFileSizeProperty);
    public static void SetMaxFileSize(Control control, long value) => control.SetValue(MaxFileSizeProperty, value);

    public static bool GetMultiFile(Control control) => control.GetValue(MultiFileProperty);
    public static void SetMultiFile(Control control, bool value) => control.SetValue(MultiFileProperty, value);

    public static void AddFileDroppedHandler(Control control, EventHandler<FileDropEventArgs> handler)
        => control.AddHandler(FileDroppedEvent, handler);

    public static void RemoveFileDroppedHandler(Control control, EventHandler<FileDropEventArgs> handler)
        => control.RemoveHandler(FileDroppedEvent, handler);

    public static void AddFileRejectedHandler(Control control, EventHandler<FileRejectEventArgs> handler)
        => control.AddHandler(FileRejectedEvent, handler);

    public static void RemoveFileRejectedHandler(Control control, EventHandler<FileRejectEventArgs> handler)
        => control.RemoveHandler(FileRejectedEvent, handler);

    /// <summary>
    /// One class handler covers every Control, so the property works on any control without
    /// subclassing it.
    /// </summary>
    static FileDrop()
    {
        EnabledProperty.Changed.AddClassHandler<Control>(OnEnabledChanged);
    }

    private static void OnEnabledChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Any value other than true, including a reset to the default false, takes the else branch
        // and removes the handlers and drop permission.
        if (e.NewValue is bool enabled && enabled)
        {
            DragDrop.SetAllowDrop(control, true);
            control.AddHandler(DragDrop.DragEnterEvent, OnDragEnter);
            control.AddHandler(DragDrop.DragOverEvent, OnDragOver);
            control.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
            control.AddHandler(DragDrop.DropEvent, OnDrop);
        }
        else
        {
            DragDrop.SetAllowDrop(control, false);
            control.RemoveHandler(DragDrop.DragEnterEvent, OnDragEnter);
            control.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
            control.RemoveHandler(DragDrop.DragLeaveEvent, OnDragLeave);
            control.RemoveHandler(DragDrop.DropEvent, OnDrop);
        }
    }

    private static void OnDragEnter(object? sender, DragEventArgs e)
    {
        UpdateDragState(sender, e);
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        UpdateDragState(sender, e);
    }

    private static void OnDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is Control control)
        {
            control.Classes.Set("drag-over", false);
            control.Classes.Set("drag-reject", false);
        }
    }

    /// <summary>
    /// Runs on every DragOver as well as DragEnter, so the extension list is parsed and each file's
    /// size read again each time the pointer moves.
    /// </summary>
    private static void UpdateDragState(object? sender, DragEventArgs e)
    {
        if (sender is not Control control) return;

        var files = ExtractFilePaths(e.Data);
        // Data without files yields an empty list; the event is left unhandled so it keeps
        // bubbling to ancestors.
        if (files.Count == 0)
        {
            e.DragEffects = DragDropEffects.None;
            control.Classes.Set("drag-over", false);
            control.Classes.Set("drag-reject", false);
            return;
        }

        var accepted = GetAcceptedExtensions(control);
        var maxSize = GetMaxFileSize(control);
        // Every hovered file is checked here, even when MultiFile is false, so dragging a.pdf and
        // b.exe with "pdf" accepted shows the reject state although a drop would keep only a.pdf.
        var allGood = files.All(f => IsExtensionAccepted(f, accepted) && IsSizeAccepted(f, maxSize));

        e.DragEffects = allGood ? DragDropEffects.Copy : DragDropEffects.None;
        control.Classes.Set("drag-over", true);
        control.Classes.Set("drag-reject", !allGood && files.Count > 0);
        e.Handled = true;
    }

    private static void OnDrop(object? sender, DragEventArgs e)
    {
        if (sender is not Control control) return;

        control.Classes.Set("drag-over", false);
        control.Classes.Set("drag-reject", false);

        var files = ExtractFilePaths(e.Data);
        if (files.Count == 0) return;

        // Check multi-file allowance
        var multiFile = GetMultiFile(control);
        if (!multiFile && files.Count > 1)
        {
            // The extra paths are discarded without any FileRejected event.
            files = [files[0]];
        }

        ProcessFiles(control, files);
        e.Handled = true;
    }

    private static void ProcessFiles(Control control, List<string> files)
    {
        var accepted = GetAcceptedExtensions(control);
        var maxSize = GetMaxFileSize(control);

        var valid = new List<string>();
        // Extension is checked before size, so a file failing both gets one rejection that names
        // only the extension.
        foreach (var file in files)
        {
            // Check extension
            if (!IsExtensionAccepted(file, accepted))
            {
                control.RaiseEvent(new FileRejectEventArgs(
                    FileRejectedEvent, control, file,
                    $"Extension not allowed (accepted: {accepted})"));
                continue;
            }

            // Check size
            if (!IsSizeAccepted(file, maxSize))
            {
                // The size in the message uses integer division, so a limit of 1,500,000 bytes
                // reads "1 MB" and any limit under 1,048,576 bytes reads "0 MB".
                control.RaiseEvent(new FileRejectEventArgs(
                    FileRejectedEvent, control, file,
                    $"File exceeds max size ({maxSize / 1024 / 1024} MB)"));
                continue;
            }

            valid.Add(file);
        }

        // When every file fails, only FileRejected events are raised and no FileDropped event
        // follows.
        if (valid.Count > 0)
        {
            control.RaiseEvent(new FileDropEventArgs(FileDroppedEvent, control, valid));
        }
    }

    private static bool IsExtensionAccepted(string path, string acceptedCsv)
    {
        if (string.IsNullOrWhiteSpace(acceptedCsv))
            return true; // No filter = accept all

        var extensions = ParseExtensions(acceptedCsv);
        // A file named "report.PDF" gives ".pdf", which matches a list such as "pdf; .png"; for
        // "a.tar.gz" only ".gz" is compared.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return extensions.Contains(ext);
    }

    private static bool IsSizeAccepted(string path, long maxSize)
    {
        if (maxSize <= 0) return true; // No limit

        try
        {
            var info = new FileInfo(path);
            return info.Length <= maxSize;
        }
        catch
        {
            // A missing file or an access error counts as too large, so the file is rejected.
            return false; // Can't read file
        }
    }

    private static HashSet<string> ParseExtensions(string csv)
    {
        // For "pdf, .PNG;jpg" the set is {".pdf", ".png", ".jpg"}, which lets IsExtensionAccepted
        // compare against lowercase, dotted entries.
        return csv.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToLowerInvariant())
            .Select(s => s.StartsWith('.') ? s : "." + s)
            .ToHashSet();
    }

    private static List<string> ExtractFilePaths(IDataObject data)
    {
        var result = new List<string>();

        var files = data.GetFiles();
        // A data object without files gives an empty list, which callers treat as not a file drag.
        if (files == null) return result;

        foreach (var item in files)
        {
            try
            {
                // IStorageItem.Path returns a Uri
                var localPath = item.Path.LocalPath;
                // Items whose Path has no usable local path, or where reading it throws, are
                // skipped, so the list can be shorter than what was dropped.
                if (!string.IsNullOrEmpty(localPath))
                    result.Add(localPath);
            }
            catch
            {
                // Skip unreadable files
            }
        }

        return result;
    }
}
