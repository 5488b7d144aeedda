using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MeldeTix.UI.Core;

/// <summary>
/// The operating system's own id of this computer (Windows MachineGuid, Linux machine-id,
/// macOS IOPlatformUUID). A signed licence bound to a machine only verifies on that machine.
/// </summary>
public static class MachineIdentity
{
    /// <summary>
    /// Read once per process. A failed or missing id is cached as null too.
    /// </summary>
    private static readonly Lazy<string?> Id = new(Read);

    /// <summary>This computer's id, or null when the system does not give one.</summary>
    public static string? Get() => Id.Value;

    private static string? Read()
    {
        try
        {
            string? raw = null;
            if (OperatingSystem.IsWindows())
                raw = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            else if (OperatingSystem.IsMacOS())
                raw = Regex.Match(Run("ioreg", "-rd1 -c IOPlatformExpertDevice"), "\"IOPlatformUUID\" = \"([^\"]+)\"").Groups[1].Value;
            else
                raw = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists).Select(File.ReadAllText).FirstOrDefault();
            // Trims the trailing newline of the machine-id file. On macOS a failed match gives an
            // empty group, which also ends up as null.
            raw = raw?.Trim();
            return string.IsNullOrEmpty(raw) ? null : raw;
        }
        catch (Exception ex)
        {
            PackageLog.Warn("Identity", "machine id unreadable: " + ex.Message);
            return null;
        }
    }

    private static string Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false })!;
        string output = process.StandardOutput.ReadToEnd();
        // The output is already read to the end, so this wait is capped at 5 s only for the exit.
        process.WaitForExit(5000);
        return output;
    }
}
