/*
 * Keeps a username and password for each service name in one encrypted file under the account
 * folder, reached through a single lazily created instance. Each public call reads and decrypts
 * the whole file with LoadAll and changes the in-memory dictionary. When that changes anything, it
 * serializes, encrypts and rewrites the whole file with SaveAll. The file is one version byte
 * followed by the ciphertext: the byte picks the decryptor on read, while the current platform
 * picks the encryptor on write. An unreadable file is treated as an empty store, so the next
 * successful save replaces it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeldeTix.UI.Core;

/// <summary>
/// Machine-side credential store. One file, services keyed by name.
/// On Windows the file is encrypted with Windows DPAPI — only this Windows
/// account can decrypt it. On macOS and Linux there is no DPAPI, so the
/// same envelope is AES-256 with a per-machine key, in a file that only
/// this account may read.
/// </summary>
public sealed class CredentialStorage
{
    /// <summary>
    /// Created on first access of Instance; callers then share its one file path.
    /// </summary>
    private static CredentialStorage? _instance;
    /// <summary>
    /// Written as the first byte of the file; LoadAll switches on it to choose the decryptor.
    /// </summary>
    private const byte VersionDpapi = 1;
    private const byte VersionAes = 2;

    private readonly string _filePath;

    public static CredentialStorage Instance => _instance ??= new CredentialStorage();

    private CredentialStorage()
    {
        _filePath = Path.Combine(AppPaths.AccountFolder, "Credentials.dat");
    }

    /// <summary>
    /// Works as an upsert: an existing entry with the same service name, matched
    /// case-insensitively, is overwritten, and a null user or password is stored as an empty
    /// string. Returns false for a blank service name or a caught I/O, crypto, access or platform
    /// error.
    /// </summary>
    public bool TrySave(string service, string user, string password)
    {
        if (string.IsNullOrWhiteSpace(service)) return false;

#pragma warning disable CA1031 // credential storage is best-effort; a throwing override (I/O, crypto, platform) must not break the caller
        try
        {
            var all = LoadAll();
            all[service] = new CredentialEntry { Username = user ?? string.Empty, Password = password ?? string.Empty };
            SaveAll(all);
            return true;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            PackageLog.Warn("CredentialStorage", $"TrySave('{service}') faalde: {ex.Message}");
            return false;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// The out values stay empty unless an entry is found. An entry stored with an empty username
    /// returns false, even though its password is still written to the out parameter.
    /// </summary>
    public bool TryGet(string service, out string user, out string password)
    {
        user = string.Empty;
        password = string.Empty;
        if (string.IsNullOrWhiteSpace(service)) return false;

#pragma warning disable CA1031 // credential storage is best-effort; a throwing override (I/O, crypto, platform) must not break the caller
        try
        {
            var all = LoadAll();
            if (!all.TryGetValue(service, out var entry)) return false;

            user = entry.Username;
            password = entry.Password;
            return !string.IsNullOrEmpty(user);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            PackageLog.Warn("CredentialStorage", $"TryGet('{service}') faalde: {ex.Message}");
            return false;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Rewrites the file only when the service was present, so removing an unknown name leaves the
    /// file untouched.
    /// </summary>
    public void Remove(string service)
    {
        if (string.IsNullOrWhiteSpace(service)) return;

#pragma warning disable CA1031 // credential storage is best-effort; a throwing override (I/O, crypto, platform) must not break the caller
        try
        {
            var all = LoadAll();
            if (all.Remove(service))
            {
                SaveAll(all);
            }
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            PackageLog.Warn("CredentialStorage", $"Remove('{service}') faalde: {ex.Message}");
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Deletes the file instead of saving an empty dictionary; the next LoadAll then finds no file
    /// and starts empty.
    /// </summary>
    public void Clear()
    {
#pragma warning disable CA1031 // credential storage is best-effort; a throwing override (I/O, crypto, platform) must not break the caller
        try
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PackageLog.Warn("CredentialStorage", $"Clear() faalde: {ex.Message}");
        }
#pragma warning restore CA1031
    }

    private Dictionary<string, CredentialEntry> LoadAll()
    {
        if (!File.Exists(_filePath)) return Empty();

        var blob = File.ReadAllBytes(_filePath);
        // Fewer than two bytes cannot hold a version byte plus any payload, so the file reads as
        // an empty store.
        if (blob.Length < 2) return Empty();

        var version = blob[0];
        var cipher = new byte[blob.Length - 1];
        Buffer.BlockCopy(blob, 1, cipher, 0, cipher.Length);

        string plain;
        try
        {
#pragma warning disable CA1031 // credential storage is best-effort; a throwing override (I/O, crypto, platform) must not break the caller
            // A DPAPI file read off Windows, or an unknown version byte, yields an empty string
            // and therefore an empty store. If the next save succeeds, the older contents are
            // lost.
            plain = version switch
            {
                VersionDpapi when UseDpapi => DecryptDpapi(cipher),
                VersionAes => DecryptAes(cipher),
                _ => string.Empty,
            };
        }
        catch
        {
            // Corrupt or foreign envelope — treat the store as empty and overwrite on next save.
            return Empty();
#pragma warning restore CA1031
        }

        if (string.IsNullOrEmpty(plain)) return Empty();

        Dictionary<string, CredentialEntry>? loaded;
        try
        {
            loaded = JsonSerializer.Deserialize<Dictionary<string, CredentialEntry>>(plain, JsonOptions);
        }
        catch (JsonException)
        {
            // Decrypted with a key that changed since: garbage, the same as a corrupt envelope.
            return Empty();
        }
        // Rebuilt with an ordinal case-insensitive comparer, because the deserializer returns a
        // dictionary with the default case-sensitive comparer.
        return loaded is null
            ? Empty()
            : new Dictionary<string, CredentialEntry>(loaded, StringComparer.OrdinalIgnoreCase);
    }

    private void SaveAll(Dictionary<string, CredentialEntry> all)
    {
        // Creates the account folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var plain = JsonSerializer.Serialize(all, JsonOptions);

        var (version, cipher) = UseDpapi
            ? (VersionDpapi, EncryptDpapi(plain))
            : (VersionAes, EncryptAes(plain));

        // Byte 0 is the version and the rest is the ciphertext, matching the split that LoadAll
        // makes.
        var blob = new byte[1 + cipher.Length];
        blob[0] = version;
        Buffer.BlockCopy(cipher, 0, blob, 1, cipher.Length);
        // Its key comes from public machine values, so only this account may read the file, as with DPAPI.
        using var file = new FileStream(_filePath, FileMode.Create, FileAccess.Write);
        // Permissions are set on the open handle before any bytes are written, so the file is
        // owner read/write only by the time it holds data. FileMode.Create truncates an existing
        // file.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        file.Write(blob);
    }

    private static Dictionary<string, CredentialEntry> Empty()
        => new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fixed inputs to key derivation and DPAPI; changing either makes existing files
    /// undecryptable, which LoadAll then reads as an empty store.
    /// </summary>
    private static readonly byte[] AesSalt = "SALT_PLACEHOLDER"u8.ToArray();
    private static readonly byte[] DpapiEntropy = "ENTROPY_PLACEHOLDER"u8.ToArray();

    /// <summary>
    /// Camel case, so each entry is stored with username and password properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The guard attribute lets the platform analyzer accept the Windows-only DPAPI calls behind
    /// this check.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatformGuard("windows")]
    private static bool UseDpapi => OperatingSystem.IsWindows();

    /// <summary>
    /// CurrentUser scope ties decryption to this Windows account, and Unprotect must be given the
    /// same entropy.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] EncryptDpapi(string plainText)
        => ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), DpapiEntropy, DataProtectionScope.CurrentUser);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string DecryptDpapi(byte[] cipher)
    {
        var plain = ProtectedData.Unprotect(cipher, DpapiEntropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// A per-machine key (machine name, user name and MAC address) is
    /// obfuscation against casual reads, not real at-rest protection.
    /// </summary>
    private static byte[] EncryptAes(string plainText)
    {
        // A fresh random IV per save is prepended, giving a 16-byte IV followed by the ciphertext.
        // With the default CBC mode and PKCS7 padding, 20 bytes of JSON pad to 32, so the result
        // is 48 bytes and the file is 49.
        using var aes = Aes.Create();
        aes.Key = DeriveAesKey();
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var plain = Encoding.UTF8.GetBytes(plainText);
        var encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var result = new byte[aes.IV.Length + encrypted.Length];
        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
        Buffer.BlockCopy(encrypted, 0, result, aes.IV.Length, encrypted.Length);
        return result;
    }

    private static string DecryptAes(byte[] cipherData)
    {
        // Input shorter than one IV is rejected; LoadAll swallows the exception.
        if (cipherData.Length < 16)
        {
            throw new CryptographicException("Cipher too short");
        }

        using var aes = Aes.Create();
        aes.Key = DeriveAesKey();
        var iv = new byte[16];
        Buffer.BlockCopy(cipherData, 0, iv, 0, 16);
        aes.IV = iv;

        var encrypted = new byte[cipherData.Length - 16];
        Buffer.BlockCopy(cipherData, 16, encrypted, 0, encrypted.Length);

        using var decryptor = aes.CreateDecryptor();
        var plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Runs PBKDF2 with SHA-256 and 10000 iterations over the machine name, user name, a fixed
    /// label and the MAC string, giving 32 bytes for AES-256. If any input changes, for example a
    /// different network card is picked, the old file no longer decrypts and the store reads as
    /// empty.
    /// </summary>
    private static byte[] DeriveAesKey()
    {
        var seed = new StringBuilder();
        seed.Append(Environment.MachineName);
        seed.Append("::");
        seed.Append(Environment.UserName);
        seed.Append("::MeldeTix::CredentialVault::v2::");
        seed.Append(GetPrimaryMacAddress());

        using var derive = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(seed.ToString()),
            AesSalt,
            10000,
            HashAlgorithmName.SHA256);
        return derive.GetBytes(32);
    }

    private static string GetPrimaryMacAddress()
    {
        try
        {
            // Keeps interfaces that are up and are neither loopback nor tunnel, then sorts
            // non-wireless before Wi-Fi (key 0 before 1). OrderBy is stable, so ties keep
            // enumeration order.
            var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .Where(n => n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                .OrderBy(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ? 1 : 0)
                .FirstOrDefault();
            var bytes = nic?.GetPhysicalAddress().GetAddressBytes();
            // Bytes become hyphenated hex; for example, bytes 0x0A and 0x1B give "0A-1B". No
            // interface, an empty address or any exception gives "no-mac".
            return bytes is { Length: > 0 } ? BitConverter.ToString(bytes) : "no-mac";
        }
        catch
        {
            return "no-mac";
        }
    }
}

/// <summary>
/// The value stored for each service name in the serialized dictionary.
/// </summary>
public sealed class CredentialEntry
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
