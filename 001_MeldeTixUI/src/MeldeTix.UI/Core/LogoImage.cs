using System;
using System.IO;
using Avalonia.Media.Imaging;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// Rendering a logo for the app's own screen. Avalonia's Bitmap decodes rasters (png/jpg) only, so a
/// bare .svg is rasterized here with SKSvg into a TRANSPARENT image — the logo is drawn over the
/// surrounding form's own background, never behind an opaque rectangle.
/// </summary>
public static class LogoImage
{
    /// <summary>The extensions the logo pickers accept.</summary>
    public const string Extensions = ".png,.jpg,.jpeg,.svg";

    /// <summary>
    /// The extension check ignores case, so "LOGO.SVG" counts as SVG.
    /// </summary>
    public static bool IsSvg(string? path) => path != null && string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>An SVG's intrinsic size as a pixel hint. Null if the file can't be read or has no
    /// usable size — the caller then keeps its own fallback.</summary>
    public static (double Width, double Height)? SvgSize(string path)
    {
        try
        {
            using var svg = new Svg.Skia.SKSvg();
            // Load gives null for a file it cannot parse, and that is returned as "no size".
            if (svg.Load(path) is not { } pic) return null;
            var cull = pic.CullRect;
            // CullRect is the picture's bounds. A zero or negative side means the SVG has no
            // usable size.
            return cull.Width > 0 && cull.Height > 0 ? ((double)cull.Width, (double)cull.Height) : null;
        }
        catch (Exception e)
        {
            AppLogger.Log("[Logo] reading the SVG failed: " + e.Message);
            return null;
        }
    }

    /// <summary>Decodes the logo for display: the file itself for raster formats, a transparent PNG
    /// rendering for SVGs.</summary>
    public static Bitmap? LoadBitmap(string path, int maxPixels = 512)
    {
        try
        {
            // Raster files are decoded as they are, and maxPixels does not apply to them.
            if (!IsSvg(path)) return new Bitmap(path);
            using var stream = RenderSvgPng(path, maxPixels);
            return stream == null ? null : new Bitmap(stream);
        }
        catch (Exception e)
        {
            AppLogger.Log("[Logo] preview failed for " + Path.GetFileName(path) + ": " + e.Message);
            return null;
        }
    }

    /// <summary>Rasterizes an SVG into a PNG stream (transparent, no fill or border). Aspect preserved,
    /// longest side = maxPixels.</summary>
    public static MemoryStream? RenderSvgPng(string path, int maxPixels)
    {
        using var svg = new Svg.Skia.SKSvg();
        if (svg.Load(path) is not { } pic) return null;
        var cull = pic.CullRect;
        if (cull.Width <= 0 || cull.Height <= 0) return null;
        // The longest side maps to maxPixels. A 200×100 SVG at 512 gives scale 2.56 and a 512×256
        // image.
        var scale = maxPixels / Math.Max(cull.Width, cull.Height);
        // Max(1) keeps an extremely thin drawing at least one pixel wide or tall.
        var w = Math.Max(1, (int)Math.Round(cull.Width * scale));
        var h = Math.Max(1, (int)Math.Round(cull.Height * scale));
        using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        if (surface == null) return null;
        var canvas = surface.Canvas;
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        canvas.Scale(scale);
        // Transforms apply last-first, so a point is shifted by the cull origin and then scaled.
        // The bounds' top-left lands at (0,0).
        canvas.Translate(-cull.Left, -cull.Top);
        canvas.DrawPicture(pic);
        canvas.Flush();
        using var image = surface.Snapshot();
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        var stream = new MemoryStream();
        data.SaveTo(stream);
        // Rewound so the reader starts at the PNG header. The caller owns and disposes the stream.
        stream.Position = 0;
        return stream;
    }
}
