using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeldeTix.UI.Core;

public static class PreferencesService
{
    public static UserPreferences Preferences => AppDataStore.Data.Preferences;

    /// <summary>
    /// Short render-engine status tag. In-memory only (not persisted).
    /// </summary>
    public static string? RenderEngineStatus { get; set; }

    public static void Save() => AppDataStore.Save();
}

/// <summary>
/// Chip and channel detection that answers for the machine, even when this process is emulated.
/// </summary>
public static class PlatformInfo
{
    /// <summary>
    /// True on an Apple Silicon Mac, also when this process itself runs
    /// under Rosetta. Falls back to asking the kernel (hw.optional.arm64)
    /// when neither the process nor the OS architecture reports Arm64.
    /// </summary>
    public static bool IsAppleSilicon => AppleSiliconLazy.Value;

    /// <summary>
    /// Whether this process runs as x64 on an Apple Silicon Mac.
    /// </summary>
    public static bool IsRunningUnderRosetta
        => OperatingSystem.IsMacOS()
           && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64
           && IsAppleSilicon;

    /// <summary>
    /// Picks the download channel from the actual machine, not from the
    /// process architecture.
    /// </summary>
    public static string DownloadKey
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                // This checks the OS architecture, so an x64 process on Arm64 Windows still gets
                // windowsArm64.
                return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                       == System.Runtime.InteropServices.Architecture.Arm64
                    ? "windowsArm64"
                    : "windows";
            }
            if (OperatingSystem.IsMacOS())
            {
                return IsAppleSilicon ? "macosAppleSilicon" : "macosIntel";
            }
            // Every OS other than Windows and macOS gets "linux", with no architecture split.
            return "linux";
        }
    }

    /// <summary>
    /// Lazy caches the answer, so sysctl runs at most once per process.
    /// </summary>
    private static readonly Lazy<bool> AppleSiliconLazy = new(DetectAppleSilicon);

    private static bool DetectAppleSilicon()
    {
        if (!OperatingSystem.IsMacOS()) return false;
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            == System.Runtime.InteropServices.Architecture.Arm64) return true;
        // When both the process and the OS report X64 (for example under Rosetta), sysctl decides.
        if (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
            == System.Runtime.InteropServices.Architecture.Arm64) return true;
#pragma warning disable CA1031 // sysctl lookup is best-effort; fall through to false
        try
        {
            int value = 0;
            // This is an in/out size: the buffer length (4 bytes for an int) going in, the bytes
            // written coming out.
            nint oldLen = sizeof(int);
            int status = sysctlbyname("hw.optional.arm64", ref value, ref oldLen, IntPtr.Zero, IntPtr.Zero);
            // A nonzero status, such as for an unknown key, counts as not Apple Silicon.
            return status == 0 && value == 1;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            PackageLog.Warn("PlatformInfo", $"Could not ask macOS for the chip: {ex.Message}");
            return false;
        }
#pragma warning restore CA1031
    }

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname(string name, ref int oldp, ref nint oldlenp, nint newp, nint newlen);
}
