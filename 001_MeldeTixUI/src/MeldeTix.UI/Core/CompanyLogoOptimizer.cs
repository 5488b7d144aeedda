namespace MeldeTix.UI.Core;

/// <summary>
/// The outcome of optimizing a logo file, for confirming what was kept and what was trimmed off.
/// </summary>
/// <param name="IsVector">An SVG logo. Vector art is sharp at any size, so nothing is ever "too small".</param>
public sealed record CompanyLogoResult(
    string OutputPath,
    string SourcePath,
    int SourceWidth,
    int SourceHeight,
    int Width,
    int Height,
    bool BackgroundRemoved,
    bool Trimmed,
    bool Upscaled,
    bool IsVector = false)
{
    /// <summary>
    /// Only a raster logo can end up soft: one enlarged past the size it was drawn at.
    /// </summary>
    public bool TooSmall => Upscaled;

    public string Summary
    {
        get
        {
            if (IsVector) return "Vector (SVG), sharp at any size";
            var parts = new List<string>();
            if (Trimmed) parts.Add("trimmed");
            if (BackgroundRemoved) parts.Add("background removed");
            parts.Add(Upscaled ? $"enlarged from {SourceWidth}×{SourceHeight}" : $"{Width}×{Height} px");
            var sentence = string.Join(", ", parts);
            // The size part is always added, so the sentence is never empty and indexing its first
            // character is sound.
            return char.ToUpperInvariant(sentence[0]) + sentence[1..];
        }
    }
}

/// <summary>
/// Prepares a logo for the certificate: clears a plain background, trims the empty border and
/// draws the artwork at a fixed size. A square logo is centred in a square canvas with white space
/// around it; a wide logo is drawn at a fixed height, limited to a maximum width.
/// </summary>
public static class CompanyLogoOptimizer
{
    /// <summary>The drawing height for a wide logo, in pixels.</summary>
    public const int WideHeight = 400;

    /// <summary>The widest a wide logo is drawn, in pixels.</summary>
    public const int WideMaxWidth = 2400;

    /// <summary>The side of a square logo's canvas, in pixels.</summary>
    public const int SquareSize = 512;

    /// <summary>White space around a square logo as a fraction of the picture.</summary>
    private const double SquarePadding = 0.08;

    /// <summary>How far from the corner colour, summed over the channels, still counts as background.</summary>
    private const int BackgroundTolerance = 36;

    /// <returns><c>null</c> when the logo could not be read.</returns>
    public static CompanyLogoResult? Optimize(
        string sourcePath, CompanyLogoKind kind, bool removeBackground = true)
    {
        // A vector logo is kept as it is: sharp at any size, so there is nothing to draw, enlarge
        // or test. Only its natural size is read, for the preview and for the report.
        if (LogoImage.IsSvg(sourcePath))
        {
            var size = LogoImage.SvgSize(sourcePath);
            if (size is null) return null;
            // The SVG's size is rounded to whole pixels and reported as both source and output,
            // since the file itself is the output.
            int w = (int)Math.Round(size.Value.Width), h = (int)Math.Round(size.Value.Height);
            return new CompanyLogoResult(sourcePath, sourcePath, w, h, w, h,
                false, false, false, IsVector: true);
        }

        try
        {
            var pixels = Read(sourcePath);
            bool cleared = removeBackground && RemoveBorderBackground(pixels);
            var bounds = ContentBounds(pixels);
            bool trimmed = bounds.Width < pixels.Width || bounds.Height < pixels.Height;
            var artwork = Crop(pixels, bounds);

            int width, height, drawnWidth, drawnHeight;
            if (kind == CompanyLogoKind.Square)
            {
                // The page reserves a square box; the drawing fits inside it with white space.
                width = height = SquareSize;
                // For example, 512 × (1 − 0.16) = 430.08 rounds to 430; a 200×100 artwork fits at
                // min(2.15, 4.3) = 2.15 and is drawn at 430×215.
                int inner = (int)Math.Round(SquareSize * (1 - 2 * SquarePadding));
                double fit = Math.Min((double)inner / artwork.Width, (double)inner / artwork.Height);
                drawnWidth = Math.Max(1, (int)Math.Round(artwork.Width * fit));
                drawnHeight = Math.Max(1, (int)Math.Round(artwork.Height * fit));
            }
            else
            {
                // A wide logo is drawn at a fixed height, narrower when it would exceed the
                // maximum width.
                double ratio = (double)WideHeight / artwork.Height;
                // For example, a 3000×200 artwork first scales by 2 to 6000 wide, which is over
                // 2400, so the ratio drops to 0.8 and it is drawn at 2400×160.
                if (artwork.Width * ratio > WideMaxWidth) ratio = (double)WideMaxWidth / artwork.Width;
                width = drawnWidth = Math.Max(1, (int)Math.Round(artwork.Width * ratio));
                height = drawnHeight = Math.Max(1, (int)Math.Round(artwork.Height * ratio));
            }

            // Enlarging by up to 5% does not count: 100 px of artwork drawn at 105 px is not
            // upscaled, but at 106 px it is.
            bool upscaled = drawnWidth > artwork.Width * 1.05;
            var scaled = Scale(artwork, drawnWidth, drawnHeight);
            var canvas = new Pixels(width, height);
            // Square logos are centred with integer division; a wide logo's canvas equals its
            // drawn size, so its offset is zero.
            Place(scaled, canvas, (width - scaled.Width) / 2, (height - scaled.Height) / 2);

            // Each call writes a new file in the temp folder; nothing here deletes it.
            string path = Path.Combine(Path.GetTempPath(), $"fp-logo-{Guid.NewGuid():N}.png");
            using (var bitmap = ToBitmap(canvas)) bitmap.Save(path);
            // The source size is the decoded picture's size, before any trimming.
            return new CompanyLogoResult(path, sourcePath, pixels.SourceWidth, pixels.SourceHeight,
                width, height, cleared, trimmed, upscaled);
        }
        catch (Exception ex)
        {
            // Any failure while reading, scaling or saving ends as null, the same as an unreadable
            // SVG.
            MeldeTix.UI.Tracking.AppLogger.Log("[Company] optimizing the logo failed: " + ex.Message);
            return null;
        }
    }

    // ----- pixels -------------------------------------------------------

    /// <summary>Straight (non-premultiplied) BGRA, top row first.</summary>
    internal sealed class Pixels
    {
        public Pixels(int width, int height)
        {
            Width = width;
            Height = height;
            Data = new byte[width * height * 4];
            SourceWidth = width;
            SourceHeight = height;
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Data { get; }
        public int SourceWidth { get; init; }
        public int SourceHeight { get; init; }
    }

    // ----- decoding and encoding ------------------------------------------

    private static Pixels Read(string path)
    {
        using var stream = File.OpenRead(path);
        using var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
        return FromBitmap(bitmap);
    }

    private static Pixels FromBitmap(Avalonia.Media.Imaging.Bitmap bitmap)
    {
        int width = bitmap.PixelSize.Width, height = bitmap.PixelSize.Height;
        if (width <= 0 || height <= 0) throw new InvalidDataException("The image is empty.");

        var raw = new byte[width * height * 4];
        // The array is pinned so that it cannot move while CopyPixels writes to its address.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(raw,
            System.Runtime.InteropServices.GCHandleType.Pinned);
        try { bitmap.CopyPixels(new Avalonia.PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), raw.Length, width * 4); }
        finally { handle.Free(); }

        // Only Rgba8888 gets its red and blue swapped; every other format is read as if already
        // BGRA.
        bool bgra = bitmap.Format == Avalonia.Platform.PixelFormat.Rgba8888;
        // An unknown alpha format counts as premultiplied.
        bool premultiplied = bitmap.AlphaFormat is Avalonia.Platform.AlphaFormat.Premul or null;

        var pixels = new Pixels(width, height) { SourceWidth = width, SourceHeight = height };
        var data = pixels.Data;
        for (int i = 0; i < raw.Length; i += 4)
        {
            byte b = bgra ? raw[i + 2] : raw[i];
            byte g = raw[i + 1];
            byte r = bgra ? raw[i] : raw[i + 2];
            byte a = raw[i + 3];

            // Platform bitmaps are premultiplied; un-premultiply so that a translucent edge stays
            // translucent when it is redrawn, instead of turning into a dark halo.
            if (premultiplied && a > 0 && a < 255)
            {
                // For example, blue 64 at alpha 128 becomes 64 × 255 / 128 = 127; the cap keeps a
                // channel larger than its alpha within a byte.
                b = (byte)Math.Min(255, b * 255 / a);
                g = (byte)Math.Min(255, g * 255 / a);
                r = (byte)Math.Min(255, r * 255 / a);
            }
            data[i] = b;
            data[i + 1] = g;
            data[i + 2] = r;
            data[i + 3] = a;
        }
        return pixels;
    }

    private static Avalonia.Media.Imaging.WriteableBitmap ToBitmap(Pixels pixels)
    {
        var bitmap = new Avalonia.Media.Imaging.WriteableBitmap(
            new Avalonia.PixelSize(pixels.Width, pixels.Height), new Avalonia.Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul);
        // Rows are copied one by one because the locked buffer's row length may be wider than
        // width × 4.
        using var locked = bitmap.Lock();
        for (int y = 0; y < pixels.Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(pixels.Data, y * pixels.Width * 4,
                locked.Address + y * locked.RowBytes, pixels.Width * 4);
        return bitmap;
    }

    private static Pixels Scale(Pixels source, int width, int height)
    {
        // At the same size the same instance is returned, not a copy.
        if (width == source.Width && height == source.Height) return source;
        // The pixels go through an encoded PNG to get a decoded bitmap that can be scaled with
        // the HighQuality filter.
        using var buffer = new MemoryStream();
        using (var bitmap = ToBitmap(source)) bitmap.Save(buffer);
        buffer.Position = 0;
        using var loaded = new Avalonia.Media.Imaging.Bitmap(buffer);
        using var scaled = loaded.CreateScaledBitmap(new Avalonia.PixelSize(width, height),
            Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        return FromBitmap(scaled);
    }

    // ----- preparation ----------------------------------------------------

    /// <summary>
    /// Turns a flat background made of the picture's own border colours to transparency. Applied
    /// only when a picture is fully opaque, so a logo that already has transparency is left alone.
    /// </summary>
    internal static bool RemoveBorderBackground(Pixels image)
    {
        int w = image.Width, h = image.Height;
        var d = image.Data;
        // One pixel below alpha 250 is enough to leave the whole picture untouched.
        for (int i = 3; i < d.Length; i += 4)
            if (d[i] < 250) return false;

        // Offset 0 is the top-left pixel; the other three corners must each be within the
        // tolerance of it.
        int corner = 0;
        foreach (int i in new[] { (w - 1) * 4, (h - 1) * w * 4, (h * w - 1) * 4 })
            if (Distance(d, i, corner) > BackgroundTolerance) return false;

        // Flood from the border: whatever connects to it and looks like a corner is background,
        // which is what lets an enclosed design keep its own lighter or darker rim.
        var visited = new bool[w * h];
        var stack = new Stack<int>();
        void Seed(int x, int y)
        {
            int idx = y * w + x;
            if (visited[idx]) return;
            visited[idx] = true;
            // Border pixels are admitted up to twice the tolerance (72), so the soft edge next to
            // the background is reached too; anything farther stays fully opaque.
            if (Distance(d, idx * 4, corner) <= 72) stack.Push(idx);
        }
        // Visited marks each pixel, so no pixel is pushed more than once.
        for (int x = 0; x < w; x++) { Seed(x, 0); Seed(x, h - 1); }
        for (int y = 0; y < h; y++) { Seed(0, y); Seed(w - 1, y); }

        // Only alpha is ever written, so the corner colour read here stays the same during the
        // flood.
        int cb = d[0], cg = d[1], cr = d[2];

        int Score(int o) => Math.Abs(d[o] - cb) + Math.Abs(d[o + 1] - cg) + Math.Abs(d[o + 2] - cr);

        int cleared = 0;
        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int o = p * 4;
            int score = Score(o);
            if (score <= BackgroundTolerance)
            {
                // Background: fully transparent.
                d[o + 3] = 0;
                cleared++;
                int x = p % w, y = p / w;
                // Only a cleared pixel spreads to its neighbours, so the flood stops at the first
                // soft edge.
                if (x > 0) Seed(x - 1, y);
                if (x < w - 1) Seed(x + 1, y);
                if (y > 0) Seed(x, y - 1);
                if (y < h - 1) Seed(x, y + 1);
            }
            else
            {
                // A soft edge keeps part of its opacity, so the cut comes out smoothly.
                d[o + 3] = (byte)Math.Clamp(255 * (score - BackgroundTolerance) / BackgroundTolerance,
                    0, 255);
            }
        }
        return cleared > 0;
    }

    /// <summary>The area that holds drawn pixels. Same size when there is nothing to trim.</summary>
    internal static Avalonia.PixelRect ContentBounds(Pixels image)
    {
        int w = image.Width, h = image.Height;
        var d = image.Data;
        // An alpha of 8 or less counts as empty when trimming.
        const int threshold = 8;
        int left = w, top = h, right = -1, bottom = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (d[(y * w + x) * 4 + 3] <= threshold) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        // With no visible pixel at all, the full picture is kept, so the size never drops to zero.
        return right < 0 ? new Avalonia.PixelRect(0, 0, w, h)
            : new Avalonia.PixelRect(left, top, right - left + 1, bottom - top + 1);
    }

    private static Pixels Crop(Pixels source, Avalonia.PixelRect bounds)
    {
        // With nothing to trim, the same instance is returned.
        if (bounds.Width == source.Width && bounds.Height == source.Height) return source;
        var cropped = new Pixels(bounds.Width, bounds.Height);
        for (int y = 0; y < bounds.Height; y++)
            System.Buffer.BlockCopy(source.Data, ((bounds.Y + y) * source.Width + bounds.X) * 4,
                cropped.Data, y * bounds.Width * 4, bounds.Width * 4);
        return cropped;
    }

    private static void Place(Pixels source, Pixels target, int left, int top)
    {
        // There is no clipping: the source must fit inside the target at the given offset.
        for (int y = 0; y < source.Height; y++)
            System.Buffer.BlockCopy(source.Data, y * source.Width * 4,
                target.Data, ((top + y) * target.Width + left) * 4, source.Width * 4);
    }

    /// <summary>
    /// Sum of the absolute blue, green and red differences, 0 to 765; alpha is not compared.
    /// </summary>
    private static int Distance(byte[] d, int a, int b) =>
        Math.Abs(d[a] - d[b]) + Math.Abs(d[a + 1] - d[b + 1]) + Math.Abs(d[a + 2] - d[b + 2]);
}
