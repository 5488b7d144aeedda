using MeldeTix.UI.Core;

namespace MeldeTix.UI.Core;

/// <summary>
/// The signed-in member: name, email and the stable per-install device id
/// that own a config locker. Name/email come from the license provider
/// (<see cref="Provider"/>). Without an email the device id identifies
/// the member.
/// </summary>
public static class UserIdentity
{
    /// <summary>Name/email from the active verified token (null → OS defaults).</summary>
    public static Func<(string? Name, string? Email)>? Provider { get; set; }

    public static string Name
    {
        get
        {
            var fromToken = FromProvider().Name;
            // A whitespace-only name from the token counts as absent.
            return string.IsNullOrWhiteSpace(fromToken) ? Environment.UserName : fromToken.Trim();
        }
    }

    public static string? Email
    {
        get
        {
            var fromToken = FromProvider().Email;
            return string.IsNullOrWhiteSpace(fromToken) ? null : fromToken.Trim();
        }
    }

    public static string DeviceId
    {
        get
        {
            try
            {
                // A missing, empty or unreadable file falls through to the derived id. Read errors
                // are logged, not thrown, so DeviceId always returns a value.
                if (File.Exists(AppPaths.DeviceIdPath))
                {
                    var id = File.ReadAllText(AppPaths.DeviceIdPath).Trim();
                    if (id.Length > 0)
                    {
                        return id;
                    }
                }
            }
            catch (Exception ex)
            {
                PackageLog.Warn("Identity", "device id unreadable: " + ex.Message);
            }
            // Fallback: derived from machine and user name.
            return "pc-" + LibraryLocation.ShortHash(Environment.MachineName + "/" + Environment.UserName);
        }
    }

    /// <summary>
    /// The owning config locker id: the email when signed in, otherwise
    /// the device id. Sanitised for file-name use.
    /// </summary>
    public static string MemberId => SafeId(Email?.ToLowerInvariant() ?? DeviceId);

    public static string SafeId(string id)
    {
        // Invalid-filename chars become '_', so "a<b" and "a_b" address
        // the same locker.
        var invalid = Path.GetInvalidFileNameChars();
        // Path.GetInvalidFileNameChars differs by platform, so the same id can produce different
        // locker names on different operating systems.
        return new string(id.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static (string? Name, string? Email) FromProvider()
    {
        try
        {
            // A null Provider gives (null, null). A throwing provider is logged and treated the
            // same way, so Name and Email fall back instead of failing.
            return Provider?.Invoke() ?? (null, null);
        }
        catch (Exception ex)
        {
            PackageLog.Warn("Identity", "license identity unavailable: " + ex.Message);
            return (null, null);
        }
    }
}
