using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeldeTix.Tests;

/// <summary>What several test classes need: a free loopback port, and a token signed the way the product's are.</summary>
internal static class TestSupport
{
    public static int FreePort()
    {
        // Port 0 makes the OS choose an unused port; disposing the listener frees it for the
        // caller.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>base64url(JSON claims) + "." + base64url(ECDSA P-256 SHA-256 over the payload text).</summary>
    public static string Sign(object claims, ECDsa key)
    {
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        // The signature covers the ASCII bytes of the base64url text, not the raw JSON.
        return payload + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256));
    }
}
