/*
 * Shows Avalonia open, save and folder dialogs and returns the chosen items as native file-system
 * paths rather than storage objects. Each Window overload passes its title to
 * Tracking.AppLogger.Log, opens the dialog through the window's StorageProvider and turns each
 * returned item's URI into a local path. Each Control overload first finds the control's hosting
 * Window and delegates to the Window overload. When no window is found it returns null or an empty
 * list without showing a dialog. The file dialogs share one filter list, built from the caller's
 * optional filter followed by All Files.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Helpers;

/// <summary>
/// File and folder pickers backed by Avalonia's IStorageProvider, with title,
/// file-type filter and suggested file name options.
/// </summary>
public static class FilePicker
{
    /// <summary>
    /// Each filter property is expression-bodied, so every read builds a fresh FilePickerFileType
    /// with its own pattern array rather than handing out a shared instance.
    /// </summary>
    public static FilePickerFileType AllFiles => new("All Files") { Patterns = new[] { "*.*" } };
    public static FilePickerFileType ImageFilter => new("Images")
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp" }
    };
    public static FilePickerFileType CsvFilter => new("CSV Files") { Patterns = new[] { "*.csv" } };
    public static FilePickerFileType JsonFilter => new("JSON Files") { Patterns = new[] { "*.json" } };
    public static FilePickerFileType XmlFilter => new("XML Files") { Patterns = new[] { "*.xml" } };
    public static FilePickerFileType TextFilter => new("Text Files") { Patterns = new[] { "*.txt" } };
    public static FilePickerFileType ExcelFilter => new("Excel Files") { Patterns = new[] { "*.xlsx", "*.xls" } };
    public static FilePickerFileType PdfFilter => new("PDF Files") { Patterns = new[] { "*.pdf" } };
    public static FilePickerFileType ProjectFilter => new("MeldeTix Data") { Patterns = new[] { "*.fpproj" } };

    /// <summary>
    /// The patterns array is stored as given, so each entry needs the "*.ext" form the other
    /// filters use.
    /// </summary>
    public static FilePickerFileType Filter(string name, params string[] patterns) =>
        new(name) { Patterns = patterns };

    /// <summary>Single file open. Returns the native path, or null on cancel.</summary>
    public static async Task<string?> OpenFileAsync(Window window, string title = "Open File",
        FilePickerFileType? filter = null)
    {
        Tracking.AppLogger.Log($"[FILE] {title}");
        var results = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = BuildFilterList(filter),
        });
        // With AllowMultiple false, only the first item matters; an empty result list means the
        // user cancelled, which maps to null, and Path.LocalPath converts the item's file URI into
        // a native path.
        return results.Count > 0 ? results[0].Path.LocalPath : null;
    }

    public static async Task<string?> OpenFileAsync(Control control, string title = "Open File",
        FilePickerFileType? filter = null)
    {
        var window = GetWindow(control);
        // If the control is not inside a Window's visual tree, no dialog opens and the caller gets
        // null, the same as a cancel.
        return window != null ? await OpenFileAsync(window, title, filter) : null;
    }

    /// <summary>Multi-file open. Returns the native paths (empty on cancel).</summary>
    public static async Task<List<string>> OpenFilesAsync(Window window, string title = "Open Files",
        FilePickerFileType? filter = null)
    {
        Tracking.AppLogger.Log($"[FILE] {title}");
        var results = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = BuildFilterList(filter),
        });
        // A cancelled dialog returns no items, so the caller gets an empty list rather than null.
        return results.Select(f => f.Path.LocalPath).ToList();
    }

    public static async Task<List<string>> OpenFilesAsync(Control control, string title = "Open Files",
        FilePickerFileType? filter = null)
    {
        var window = GetWindow(control);
        // A missing window yields a new empty list, matching the cancel result, so callers can
        // iterate without a null check.
        return window != null ? await OpenFilesAsync(window, title, filter) : new List<string>();
    }

    public static async Task<string?> SaveFileAsync(Window window, string title = "Save File",
        string? defaultExtension = null, FilePickerFileType? filter = null, string? suggestedFileName = null)
    {
        Tracking.AppLogger.Log($"[FILE] {title}");
        var result = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            DefaultExtension = defaultExtension,
            FileTypeChoices = BuildFilterList(filter),
            SuggestedFileName = suggestedFileName,
        });
        // SaveFilePickerAsync gives null on cancel; the null-conditional access carries that null
        // through instead of throwing.
        return result?.Path.LocalPath;
    }

    public static async Task<string?> SaveFileAsync(Control control, string title = "Save File",
        string? defaultExtension = null, FilePickerFileType? filter = null, string? suggestedFileName = null)
    {
        var window = GetWindow(control);
        return window != null
            ? await SaveFileAsync(window, title, defaultExtension, filter, suggestedFileName)
            : null;
    }

    /// <summary>Folder picker. Use <see cref="OpenFoldersAsync(Window, string)"/> for multi-selection.</summary>
    public static async Task<string?> OpenFolderAsync(Window window, string title = "Select Folder")
    {
        Tracking.AppLogger.Log($"[FILE] {title}");
        var results = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        // Same shape as the single-file case: an empty folder list becomes null, otherwise the
        // first folder's local path.
        return results.Count > 0 ? results[0].Path.LocalPath : null;
    }

    public static async Task<string?> OpenFolderAsync(Control control, string title = "Select Folder")
    {
        var window = GetWindow(control);
        return window != null ? await OpenFolderAsync(window, title) : null;
    }

    /// <summary>Folder picker returning all selected folders (empty on cancel).</summary>
    public static async Task<List<string>> OpenFoldersAsync(Window window, string title = "Select Folders")
    {
        Tracking.AppLogger.Log($"[FILE] {title}");
        var results = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
        });
        return results.Select(f => f.Path.LocalPath).ToList();
    }

    public static async Task<List<string>> OpenFoldersAsync(Control control, string title = "Select Folders")
    {
        var window = GetWindow(control);
        return window != null ? await OpenFoldersAsync(window, title) : new List<string>();
    }

    /// <summary>
    /// Returns null when the control has no Window among its visual ancestors, for example before
    /// it is attached; every Control overload checks for this.
    /// </summary>
    private static Window? GetWindow(Control control) =>
        control.FindAncestorOfType<Window>();

    /// <summary>
    /// The caller's filter comes first and All Files is always appended; for example, CsvFilter
    /// gives [CSV Files, All Files], while null gives only [All Files].
    /// </summary>
    private static List<FilePickerFileType> BuildFilterList(FilePickerFileType? filter)
    {
        var list = new List<FilePickerFileType>();
        if (filter != null) list.Add(filter);
        list.Add(AllFiles);
        return list;
    }
}
