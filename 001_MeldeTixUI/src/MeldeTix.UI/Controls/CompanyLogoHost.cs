using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

/// <summary>One logo in a list: its id, name and thumbnail.</summary>
public sealed class WorkgroupLogoRow : IDisposable
{
    /// <summary>Loads a logo's thumbnail once. A missing or unreadable file simply shows no
    /// thumbnail.</summary>
    public WorkgroupLogoRow(NamedLogo logo)
    {
        Id = logo.Id;
        Name = logo.Name;

        // A failed load is logged and swallowed so one bad file never stops the row being built.
        try { Thumbnail = LogoImage.LoadBitmap(logo.Path, 128); }
        catch (Exception ex) { AppLogger.Log($"[Logos] logo preview failed: {ex.Message}"); }
    }

    public string Id { get; }

    /// <summary>Logical name.</summary>
    public string Name { get; set; }

    /// <summary>
    /// Null when loading failed, so readers must allow for no thumbnail.
    /// </summary>
    public Bitmap Thumbnail { get; }

    /// <summary>
    /// Does nothing when no thumbnail was loaded.
    /// </summary>
    public void Dispose() => Thumbnail?.Dispose();
}
