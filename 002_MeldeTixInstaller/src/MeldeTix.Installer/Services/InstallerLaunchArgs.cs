namespace MeldeTix.Installer.Services;

/// <summary>
/// The command line as the apps, the uninstall entry and a self-update write it:
/// <c>--install "App name" --product-id "id" --version "v"</c> (update asked for by an app),
/// <c>--reinstall "id"</c>, <c>--switch-from "id"</c>, <c>--uninstall "id"</c> and
/// <c>--wait-for pid</c> (the relaunch after a self-update). A forwarded second launch is
/// parsed again and replaces what was there.
/// </summary>
public static class InstallerLaunchArgs
{
    private const string WaitFor = "--wait-for";

    public static string? PreSelectProductName { get; private set; }
    public static string? PreSelectProductId { get; private set; }
    public static string? ReinstallProductId { get; private set; }
    public static string? SwitchFromProductId { get; private set; }
    public static string? UninstallProductId { get; private set; }

    /// <summary>The installer that started this one and has to exit first.</summary>
    public static int? WaitForProcessId { get; private set; }

    /// <summary>An app asked for its update (--install and/or --product-id).</summary>
    public static bool HasInstallTarget =>
        !string.IsNullOrWhiteSpace(PreSelectProductId) || !string.IsNullOrWhiteSpace(PreSelectProductName);

    public static void Parse(string[] args)
    {
        PreSelectProductName = PreSelectProductId = ReinstallProductId = SwitchFromProductId = UninstallProductId = null;
        WaitForProcessId = null;

        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : null;
            switch (args[i].ToLowerInvariant())
            {
                case "--install": PreSelectProductName = value; break;
                case "--product-id": PreSelectProductId = value; break;
                case "--version": break;   // the catalogue's newest version is installed
                case "--reinstall": ReinstallProductId = value; break;
                case "--switch-from": SwitchFromProductId = value; break;
                case "--uninstall": UninstallProductId = value; break;
                case WaitFor: WaitForProcessId = int.TryParse(value, out var pid) ? pid : null; break;
                default: continue;
            }
            if (value != null) i++;
        }
    }

    /// <summary>The arguments without any --wait-for and its process id.</summary>
    public static IEnumerable<string> WithoutWaitFor(IEnumerable<string> args)
    {
        var skipNext = false;
        foreach (var arg in args)
        {
            if (skipNext) { skipNext = false; continue; }
            if (string.Equals(arg, WaitFor, StringComparison.OrdinalIgnoreCase)) { skipNext = true; continue; }
            yield return arg;
        }
    }
}
