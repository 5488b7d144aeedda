using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// The editor state of one company profile — what the profile editor binds to
/// until the user saves.
///
/// A <see cref="CompanyService.Commit"/> writes the JSON file and copies the
/// logo, both synchronously and before returning.
/// </summary>
public sealed class CompanyProfile
{
    /// <summary>The accent jobs use when a company does not set one.</summary>
    public const string NeutralAccent = "#3F3F46";

    /// <summary>
    /// Guid "N" format gives 32 hex digits with no hyphens. Each new instance gets a fresh id, and
    /// deserialization overwrites it with the stored one.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stored in UTC. Load orders the profiles by this value, so the oldest profile becomes the
    /// active one.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>The absolute path of the logo photo, or null when none.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LogoPath { get; set; }

    /// <summary>The absolute path of the square logo, or null when none.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SquareLogoPath { get; set; }

    /// <summary>
    /// The accent colour every job is shown and exported in while the company
    /// is active, or empty for the default grey.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("accentColor")]
    public string? AccentColor { get; set; }

    /// <summary>
    /// The inventory company id an order is looked up under, or empty for the
    /// <see cref="Id"/>.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("inventoryId")]
    public string? InventoryId { get; set; }

    /// <summary>
    /// A whitespace-only InventoryId counts as unset and falls back to Id.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveInventoryId =>
        !string.IsNullOrWhiteSpace(InventoryId) ? InventoryId!
        : Id;

    /// <summary>
    /// The picked logo while the editor is open: the editor's preview and the
    /// jobs show it immediately, and the save copies it into place. Empty
    /// clears the logo, null keeps it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PendingLogo { get; set; }

    /// <summary>The logo every job of the active company shows it with.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? EffectiveLogoPath => PendingLogo switch
    {
        "" => null,
        { } pending => File.Exists(pending) ? pending : null,
        null => HasLogo ? LogoPath : null,
    };

    /// <summary>
    /// This checks the disk on every read, so a logo file deleted outside the app reads as no logo.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasLogo => !string.IsNullOrEmpty(LogoPath) && File.Exists(LogoPath);

    /// <summary>The untouched source of the picked logo while the editor is
    /// open, for the style preview.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PendingLogoSource { get; set; }

    /// <summary>The picked square logo while the editor is open; null keeps it,
    /// empty clears it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PendingSquareLogo { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string? PendingSquareLogoSource { get; set; }

    /// <summary>The square logo every job of the active company shows it with.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? EffectiveSquareLogoPath => PendingSquareLogo switch
    {
        "" => null,
        { } pending => File.Exists(pending) ? pending : null,
        null => HasSquareLogo ? SquareLogoPath : null,
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasSquareLogo => !string.IsNullOrEmpty(SquareLogoPath) && File.Exists(SquareLogoPath);

    /// <summary>The name, or a placeholder when the company is listed without one.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Unnamed company" : Name;

    [System.Text.Json.Serialization.JsonPropertyName("style")]
    public CompanyDocumentStyle Style { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("prepare")]
    public CompanyPrepareRules Prepare { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("fieldMap")]
    public CompanyFieldMap FieldMap { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("labels")]
    public CompanyLabels Labels { get; set; } = new();

    /// <summary>
    /// Deep-copies the rule objects so the editor's changes never reach the cached profile. The
    /// pending picks are copied too, so a clone of a draft keeps them.
    /// </summary>
    public CompanyProfile Clone() => new()
    {
        Id = Id, Name = Name, CreatedAt = CreatedAt,
        LogoPath = LogoPath, SquareLogoPath = SquareLogoPath, AccentColor = AccentColor,
        Style = Style.Clone(), Prepare = Prepare.Clone(), FieldMap = FieldMap.Clone(),
        Labels = Labels.Clone(),
        InventoryId = InventoryId,
        PendingLogo = PendingLogo, PendingLogoSource = PendingLogoSource,
        PendingSquareLogo = PendingSquareLogo, PendingSquareLogoSource = PendingSquareLogoSource,
    };

    /// <summary>
    /// Lets lists and combo boxes show the profile without a display template.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Whether a picked logo should fill the footer's wide column or stand square
/// at its left.
/// </summary>
public enum CompanyLogoKind { Wide, Square }

/// <summary>
/// Named document-layout profiles ("companies"): the document style rules, the
/// prepare rules, the Note field map and the free-text form labels for one
/// department's documents. Stored in the <see cref="ItemStore{TItem, TKey}"/> store
/// (one .fpco file per company plus a copy of the logo) under the user's
/// MeldeTix data folder.
/// </summary>
public static class CompanyService
{
    /// <summary>The formats a stored logo may have, in lookup order.</summary>
    private static readonly string[] LogoExtensions =
        [".png", ".jpg", ".jpeg", ".svg", ".bmp", ".gif", ".webp"];

    /// <summary>The folder the stored logos live in.</summary>
    public static string LogoFolder => Store.Folder;

    private static ItemStore<CompanyProfile, string>? _store;
    private static List<CompanyProfile>? _profiles;
    private static readonly object _gate = new();
    private static readonly JsonSerializerOptions StoreOptions = new() { WriteIndented = true };
    public const string FileExtension = ".fpcompany";
    public const string Kind = "Companies";
    public const string StoreExtension = ".fpco";
    public static ItemStore<CompanyProfile, string> Store
    {
        get
        {
            lock (_gate)
            {
                // Created once. The event handlers below are attached only on this first creation,
                // so they are never doubled.
                if (_store is not null) return _store;
                _store = new ItemStore<CompanyProfile, string>(
                    Kind, StoreExtension,
                    static p => p.Id,
                    static p => JsonSerializer.Serialize(p, StoreOptions),
                    static text => JsonSerializer.Deserialize<CompanyProfile>(text, StoreOptions),
                    static p => p.Name,
                    static p => p.DisplayName);
                // A store change or a moved library drops the cache; the next
                // read reloads from the files.
                _store.Changed += (_, _) => { lock (_gate) _profiles = null; Changed?.Invoke(); };
                // A moved library points the store at other files, so the cached list no longer
                // matches.
                LibraryLocation.Changed += () => { lock (_gate) _profiles = null; Changed?.Invoke(); };
                return _store;
            }
        }
    }

    /// <summary>Creates the company style preview.</summary>
    public static Func<ICompanyStylePreview>? PreviewFactory { get; set; }

    /// <summary>
    /// A whole company profile — style, prepare rules, field map, labels and
    /// logos — as one file: the export the simple editor offers. The logos
    /// travel embedded, with their file names.
    /// </summary>
    public static void ExportFile(CompanyProfile profile, string path)
    {
        // An empty field-name list is written as null; ImportFile reads null back as an empty
        // list.
        CompanyFile file = new()
        {
            Name = profile.Name,
            AccentColor = profile.AccentColor,
            Style = profile.Style,
            Prepare = profile.Prepare,
            UserFieldNames = profile.FieldMap.UserFieldNames.Count > 0
                ? profile.FieldMap.UserFieldNames : null,
            Labels = profile.Labels,
        };
        // This uses the effective path, so a logo picked but not yet saved is exported. An empty
        // pick exports no logo, and a pick whose file is gone exports none either.
        if (profile.EffectiveLogoPath is { } logo)
        {
            file.LogoFileName = Path.GetFileName(logo);
            file.LogoBase64 = Convert.ToBase64String(File.ReadAllBytes(logo));
        }
        if (profile.EffectiveSquareLogoPath is { } square)
        {
            file.SquareLogoFileName = Path.GetFileName(square);
            file.SquareLogoBase64 = Convert.ToBase64String(File.ReadAllBytes(square));
        }

        File.WriteAllText(path, JsonSerializer.Serialize(file, FileOptions));
    }

    /// <summary>
    /// Reads a company profile file as a new — unsaved — profile: its name falls
    /// back to the file name, and a logo shipped with the file waits in
    /// <see cref="CompanyProfile.PendingLogo"/> exactly like a picked one, to be
    /// copied into place by the normal save.
    /// </summary>
    public static CompanyProfile ImportFile(string path)
    {
        // Malformed JSON throws from the deserializer itself. This check only covers a file whose
        // content is the JSON literal null.
        CompanyFile file = JsonSerializer.Deserialize<CompanyFile>(File.ReadAllText(path))
            ?? throw new InvalidDataException("This is not a company profile file.");

        CompanyProfile profile = new()
        {
            Name = string.IsNullOrWhiteSpace(file.Name)
                ? Path.GetFileNameWithoutExtension(path)
                : file.Name.Trim(),
            AccentColor = file.AccentColor,
            Style = file.Style ?? new CompanyDocumentStyle(),
            Prepare = file.Prepare ?? new CompanyPrepareRules(),
            FieldMap = new CompanyFieldMap { UserFieldNames = file.UserFieldNames ?? [] },
            Labels = file.Labels ?? new CompanyLabels(),
        };
        // Imported styles pass through the same normalization as loaded and committed ones.
        profile.Style.Normalize();
        if (!string.IsNullOrEmpty(file.LogoBase64))
        {
            string extension = Path.GetExtension(file.LogoFileName ?? string.Empty);
            // A logo shipped without a file name is written as .png.
            if (string.IsNullOrEmpty(extension)) extension = ".png";
            // The profile id in the temp name keeps two imports, and the wide and square slots,
            // from overwriting each other.
            string temp = Path.Combine(Path.GetTempPath(), $"fp-company-{profile.Id}{extension.ToLowerInvariant()}");
            // Invalid Base64 throws FormatException, and the import fails as a whole.
            File.WriteAllBytes(temp, Convert.FromBase64String(file.LogoBase64));
            profile.PendingLogo = temp;
        }
        if (!string.IsNullOrEmpty(file.SquareLogoBase64))
        {
            string extension = Path.GetExtension(file.SquareLogoFileName ?? string.Empty);
            if (string.IsNullOrEmpty(extension)) extension = ".png";
            string temp = Path.Combine(Path.GetTempPath(), $"fp-company-{profile.Id}-square{extension.ToLowerInvariant()}");
            File.WriteAllBytes(temp, Convert.FromBase64String(file.SquareLogoBase64));
            profile.PendingSquareLogo = temp;
        }

        return profile;
    }

    /// <summary>The on-disk shape of a company profile file.</summary>
    private sealed class CompanyFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("accentColor")]
        public string? AccentColor { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("style")]
        public CompanyDocumentStyle? Style { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("prepare")]
        public CompanyPrepareRules? Prepare { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("userFieldNames")]
        public List<string>? UserFieldNames { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("labels")]
        public CompanyLabels? Labels { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("logoFileName")]
        public string? LogoFileName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("logoBase64")]
        public string? LogoBase64 { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("squareLogoFileName")]
        public string? SquareLogoFileName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("squareLogoBase64")]
        public string? SquareLogoBase64 { get; set; }
    }

    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    /// <summary>
    /// When false the whole feature is off: <see cref="Company"/> is null.
    /// </summary>
    public static bool IsEnabled { get; set; } = true;

    /// <summary>Raised after any change to the set of profiles.</summary>
    public static event Action? Changed;

    public static IReadOnlyList<CompanyProfile> Profiles
    {
        get
        {
            lock (_gate)
            {
                // The load below runs outside the lock. Two first readers may both load; the later
                // assignment wins, and either list is a full read.
                if (_profiles is not null) return _profiles;
            }
            List<CompanyProfile> profiles = Load();
            // An empty list from a failed load is cached as well, until the next change drops it.
            lock (_gate) _profiles = profiles;
            return profiles;
        }
    }

    /// <summary>The companies oldest first; a failed load stands in for none.</summary>
    private static List<CompanyProfile> Load()
    {
        try
        {
            ItemStore<CompanyProfile, string> store = Store;
            // The async load runs on the thread pool, so blocking on it here does not wait on the
            // caller's synchronization context.
            IReadOnlyList<CompanyProfile> profiles = Task.Run(async () =>
            {
                await store.InitializeAsync().ConfigureAwait(false);
                return await store.LoadAllAsync().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
            foreach (CompanyProfile profile in profiles)
            {
                profile.Style ??= new CompanyDocumentStyle();
                profile.Style.Normalize();
                // Logo paths are not in the JSON, so they are rebuilt from the sidecar files on
                // every load.
                profile.LogoPath = FindLogo(profile.Id);
                profile.SquareLogoPath = FindLogo(profile.Id + SquareSuffix);
            }
            // OrderBy is stable, so profiles with equal dates keep the store's order.
            return [.. profiles.OrderBy(static p => p.CreatedAt)];
        }
        catch (Exception exception)
        {
            AppLogger.Log($"[Company] loading the profiles failed: {exception.Message}");
            return [];
        }
    }

    /// <summary>The logo of one profile, or null when none was committed.</summary>
    private static string? FindLogo(string id)
    {
        foreach (string extension in LogoExtensions)
        {
            // The first existing file in LogoExtensions order wins.
            string candidate = Store.SidecarPath(id, extension);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>The active company — the first profile — or null when the
    /// feature is off or there is none.</summary>
    public static CompanyProfile? Company =>
        IsEnabled ? Profiles.FirstOrDefault() : null;

    /// <summary>
    /// Creates and saves a profile — copying the first one's rules when any exist,
    /// so the new company starts from a working setup.
    /// </summary>
    public static CompanyProfile Create(string name)
    {
        // Only the rules: a new company has its own id, date, colour and logos.
        CompanyProfile draft = Profiles.FirstOrDefault() is { } first
            ? new CompanyProfile { Style = first.Style.Clone(), Prepare = first.Prepare.Clone(), FieldMap = first.FieldMap.Clone(), Labels = first.Labels.Clone() }
            : new CompanyProfile();
        // The trimmed name is stored; a blank name becomes empty and is shown as "Unnamed
        // company".
        draft.Name = name.Trim();
        Commit(draft);
        // Returns the reloaded instance, whose logo paths come from disk. The draft is returned
        // only when the reload does not contain it.
        return Profiles.FirstOrDefault(p => p.Id == draft.Id) ?? draft;
    }

    /// <summary>
    /// Writes a profile and copies a picked logo — all of it synchronous,
    /// before returning. The profile file is only rewritten when a logo was
    /// picked, the profile is new, or its content changed.
    /// </summary>
    /// <param name="draft">A <see cref="CompanyProfile.Clone"/> the editor edited.</param>
    public static void Commit(CompanyProfile draft)
    {
        ItemStore<CompanyProfile, string> store = Store;
        // Taken from the cache before the save, so it is the last committed state to compare
        // against.
        CompanyProfile? before = Profiles.FirstOrDefault(p => p.Id == draft.Id);
        Task save = Task.Run(async () =>
        {
            // The draft itself is left untouched, so its pending picks still drive the logo copies
            // below.
            CompanyProfile profile = draft.Clone();
            profile.PendingLogo = null;
            profile.PendingLogoSource = null;
            profile.PendingSquareLogo = null;
            profile.PendingSquareLogoSource = null;
            profile.Style.Normalize();

            await CommitLogoAsync(profile, CompanyLogoKind.Wide, draft.PendingLogo).ConfigureAwait(false);
            await CommitLogoAsync(profile, CompanyLogoKind.Square, draft.PendingSquareLogo).ConfigureAwait(false);
            // Logo paths are JsonIgnore and never show up in the comparison, which is why a
            // pending pick forces the write by itself. A profile that is not yet stored is always
            // written.
            if (draft.PendingLogo is not null || draft.PendingSquareLogo is not null || before is null ||
                JsonSerializer.Serialize(before, StoreOptions) != JsonSerializer.Serialize(profile, StoreOptions))
            {
                await store.SaveManyAsync([profile]).ConfigureAwait(false);
            }
        });
        // On the UI thread it runs on meanwhile, so the store's conflict question can be answered there.
        if (Dispatcher.UIThread.CheckAccess() && Dispatcher.UIThread.SupportsRunLoops)
        {
            var frame = new DispatcherFrame();
            // The continuation runs on the pool rather than the UI thread, so ending the frame
            // never depends on the frame it ends.
            save.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.UIThread.PushFrame(frame);
        }
        // Rethrows a failed save. In that case the cache is not dropped and Changed is not raised.
        save.GetAwaiter().GetResult();
        // Dropped here as well as by the store's own event, so the next read sees the committed
        // logo files.
        lock (_gate) _profiles = null;
        Changed?.Invoke();
    }

    /// <summary>Commits one logo slot: a picked file replaces the stored one, an empty pick clears it.</summary>
    private static async Task CommitLogoAsync(CompanyProfile profile, CompanyLogoKind kind, string? pending)
    {
        // Null means keep the stored logo: nothing is touched and the path stays as loaded.
        if (pending is null) return;
        // The square slot has its own key, for example "<id>.square", and so its own sidecar
        // files.
        string key = profile.Id + (kind == CompanyLogoKind.Square ? SquareSuffix : string.Empty);
        try
        {
            string? stored = null;
            if (pending.Length == 0)
            {
                ClearSidecars(key);
            }
            else
            {
                stored = await SetSidecarAsync(key, pending).ConfigureAwait(false);
            }
            if (kind == CompanyLogoKind.Square) profile.SquareLogoPath = stored;
            else profile.LogoPath = stored;
        }
        catch (Exception exception)
        {
            // A failed copy or clear only logs. The profile keeps its previous path and the save
            // still goes ahead.
            AppLogger.Log($"[Company] logo copy failed: {exception.Message}");
        }
    }

    /// <summary>Copies a picked file into the committed slot, under its own extension.</summary>
    private static async Task<string?> SetSidecarAsync(string key, string sourcePath)
    {
        // Lowercased so that, for example, "LOGO.PNG" is stored as ".png" and matches the
        // LogoExtensions entries.
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        string target = Store.SidecarPath(key, extension);
        // Re-committing a logo that already sits in the slot would copy the file onto itself and
        // then delete nothing useful, so that case is skipped.
        if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            await Store.SetSidecarAsync(key, extension, sourcePath).ConfigureAwait(false);
            // The slot keeps one file; an old format would otherwise win the lookup order.
            foreach (string other in LogoExtensions.Where(e => e != extension))
            {
                TryDelete(Store.SidecarPath(key, other));
            }
        }
        // The target path is returned even when no copy was needed.
        return target;
    }

    private static void ClearSidecars(string key)
    {
        foreach (string extension in LogoExtensions) TryDelete(Store.SidecarPath(key, extension));
    }

    /// <summary>
    /// Removes a profile's stored logos straight away: its two sidecars,
    /// under the id and under id-plus-suffix.
    /// </summary>
    public static void ClearLogo(CompanyProfile profile)
    {
        ClearSidecars(profile.Id);
        ClearSidecars(profile.Id + SquareSuffix);
        // Clears the in-memory paths too, so HasLogo turns false without a reload.
        profile.LogoPath = profile.SquareLogoPath = null;
    }

    /// <summary>The filename suffix of a company's square logo's stored file.</summary>
    private const string SquareSuffix = ".square";

    /// <summary>
    /// Puts a picked logo into the draft — shrunk to what a document needs
    /// when <paramref name="optimize"/> is set — and notes the untouched source
    /// of a raster logo for the preview. Null when the logo was not optimised.
    /// </summary>
    public static CompanyLogoResult? UseLogo(
        CompanyProfile draft, CompanyLogoKind kind, string sourcePath, bool optimize = true)
    {
        CompanyLogoResult? result = optimize
            ? CompanyLogoOptimizer.Optimize(sourcePath, kind, true)
            : null;
        string committed = result?.OutputPath ?? sourcePath;
        // The untouched source is kept only for an optimised raster logo. Vector or unoptimised
        // picks record none.
        string? original = result is { IsVector: false } ? sourcePath : null;
        if (kind == CompanyLogoKind.Square)
        {
            draft.PendingSquareLogo = committed;
            draft.PendingSquareLogoSource = original;
        }
        else
        {
            draft.PendingLogo = committed;
            draft.PendingLogoSource = original;
        }
        return result;
    }

    private static void TryDelete(string path)
    {
        // Failures are logged rather than thrown, so one locked file does not stop the other
        // deletions.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) { AppLogger.Log($"[Company] logo delete failed: {exception.Message}"); }
    }

    /// <summary>
    /// Up to <paramref name="count"/> colours that actually occur in the logo:
    /// every opaque, saturated pixel votes into a coarse RGB bucket, and the
    /// buckets are ranked by their count weighted by saturation — so white or
    /// black backgrounds, having ~zero saturation, never win.
    /// Hues that are close together collapse into one swatch.
    ///
    /// Empty on any read failure: this is a convenience over the file already
    /// written, not something a save is conditioned on.
    /// </summary>
    public static IReadOnlyList<string> SuggestColors(string imagePath, int count = 3)
    {
        try
        {
            using Stream stream = LogoImage.IsSvg(imagePath)
                ? LogoImage.RenderSvgPng(imagePath, 256)
                    ?? throw new InvalidDataException("Cannot read the SVG.")
                : File.OpenRead(imagePath);
            using Bitmap bitmap = Bitmap.DecodeToWidth(stream, 64, BitmapInterpolationMode.MediumQuality);
            int width = bitmap.PixelSize.Width, height = bitmap.PixelSize.Height;
            // A zero-sized image yields no suggestions.
            if (width <= 0 || height <= 0) return [];
            // Four bytes per pixel, matching the two pixel layouts read below.
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            // Pinned so the address handed to CopyPixels cannot move while the copy runs. It is
            // freed even when the copy throws.
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                bitmap.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), pixels.Length, stride);
            }
            finally
            {
                handle.Free();
            }
            // Any format other than Rgba8888 is read as BGRA.
            bool rgba = bitmap.Format == PixelFormat.Rgba8888;
            Dictionary<int, (int N, long R, long G, long B)> buckets = [];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Pixels with alpha below 160 are mostly transparent edge or background and do not
                // vote.
                if (pixels[i + 3] < 160) continue;
                byte r = rgba ? pixels[i] : pixels[i + 2], g = pixels[i + 1], b = rgba ? pixels[i + 2] : pixels[i];
                (_, double s, double v) = ToHsv(r, g, b);
                // Too dark or too grayscale to be a company colour.
                if (s < 0.25 || v < 0.15) continue;
                // Washed-out highlights and paper white are the photographing, not the colour.
                if (v > 0.98 && s < 0.35) continue;
                // The top four bits of each channel give a 12-bit key, so there are at most 4096
                // buckets. For example, r=0xE3, g=0x1A, b=0x40 gives the key 0xE14.
                int key = (r >> 4) << 8 | (g >> 4) << 4 | (b >> 4);
                buckets.TryGetValue(key, out (int n, long r, long g, long b) sum);
                buckets[key] = (sum.n + 1, sum.r + r, sum.g + g, sum.b + b);
            }
            // Each bucket's swatch is the average of its pixels, not the bucket's corner colour.
            List<(int N, byte R, byte G, byte B)> colors =
            [
                .. buckets.Values.Select(bucket =>
                    (bucket.N, R: (byte)(bucket.R / bucket.N), G: (byte)(bucket.G / bucket.N), B: (byte)(bucket.B / bucket.N)))
                .OrderByDescending(c => c.N * (0.4 + ToHsv(c.R, c.G, c.B).S)),
            ];
            List<(double Hue, string Hex)> chosen = [];
            foreach ((int _, byte r, byte g, byte b) in colors)
            {
                (double hue, _, _) = ToHsv(r, g, b);
                // The same company colour rendered in a second shade collapses
                // into the first swatch rather than offering two buttons for one.
                if (chosen.Any(p => HueDistance(p.Hue, hue) < 25)) continue;
                chosen.Add((hue, $"#{r:X2}{g:X2}{b:X2}"));
                // There can be fewer than count swatches when the logo has few distinct hues.
                if (chosen.Count >= count) break;
            }
            return [.. chosen.Select(p => p.Hex)];
        }
        catch (Exception exception)
        {
            AppLogger.Log($"[Company] color suggestion failed: {exception.Message}");
            return [];
        }
    }

    /// <summary>Hue 0..360, saturation and value 0..1.</summary>
    private static (double H, double S, double V) ToHsv(byte r, byte g, byte b)
    {
        double red = r / 255.0, green = g / 255.0, blue = b / 255.0;
        double max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue));
        double delta = max - min, h = 0;
        if (delta > 0)
        {
            // C# % keeps the sign, so this can come out negative. For example, (g-b)/delta = -0.5
            // gives h = -30, which the next step turns into 330.
            if (max == red) h = 60 * ((green - blue) / delta % 6);
            else if (max == green) h = 60 * ((blue - red) / delta + 2);
            else h = 60 * ((red - green) / delta + 4);
        }
        if (h < 0) h += 360;
        // Black has max 0; saturation is set to 0 there instead of dividing by zero.
        return (h, max <= 0 ? 0 : delta / max, max);
    }

    /// <summary>The shortest distance between two hues on the wheel.</summary>
    private static double HueDistance(double a, double b)
    {
        // For example, hues 350 and 10 give d = 340, and the result is 20.
        double d = Math.Abs(a - b) % 360;
        return d > 180 ? 360 - d : d;
    }
}
