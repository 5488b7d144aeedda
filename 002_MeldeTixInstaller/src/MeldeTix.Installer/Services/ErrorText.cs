using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Turns a thrown error into one sentence a user can act on, so a failure the user
/// can retry is described properly instead of with raw exception text.
/// </summary>
public static class ErrorText
{
    /// <summary>The reason worth showing for this failure, never the system's own note.</summary>
    public static string Hint(Exception ex) => ex switch
    {
        TaskCanceledException or TimeoutException =>
            "The connection timed out. Check your internet connection and try again.",
        HttpRequestException h when h.StatusCode is >= HttpStatusCode.InternalServerError =>
            "Our server had a problem. Please try again later.",
        HttpRequestException h when h.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            or HttpStatusCode.NotFound or HttpStatusCode.Gone =>
            "The file is not available on our server right now. Please try again later.",
        HttpRequestException or SocketException =>
            "Check your internet connection and try again.",
        UnauthorizedAccessException =>
            "The installer is not allowed to write there. Try another folder.",
        IOException io when IsInUse(io) => "A file is in use. Close the app and try again.",
        IOException io when IsDiskFull(io) => "There is not enough free disk space.",
        _ => "Please try again.",
    };

    /// <summary>
    /// Only the low 16 bits of HResult are compared, where a Win32 error code sits: 0x80070020
    /// &amp; 0xFFFF = 0x20 = 32, a sharing violation. An IOException matching neither helper falls
    /// through to the generic sentence.
    /// </summary>
    private static bool IsInUse(IOException ex)
    {
        int code = ex.HResult & 0xFFFF;
        return code is 32 or 33; // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
    }

    private static bool IsDiskFull(IOException ex)
    {
        // Same masking as IsInUse, so the disk-full codes match whatever the HResult's high bits
        // hold.
        int code = ex.HResult & 0xFFFF;
        return code is 39 or 112; // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
    }
}
