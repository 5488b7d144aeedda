using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MeldeTix.UI.Core;

namespace MeldeTix.Licensing;

/// <summary>
/// Encrypted on-disk license cache: <c>License.dat</c> (AES-256, key from device-id/PBKDF2), <c>device.id</c> (device GUID), <c>LicenseBound.dat</c> (license-bound keys survive logout; mirrored). Per-key CRUD over a single ciphertext blob.
/// </summary>
internal class LicenseStorage
{
    /// <summary>
    /// Three attempts means at most two sleeps of LockRetryDelayMs, about 200 ms, before the third
    /// IOException reaches the caller.
    /// </summary>
    private const int LockRetryAttempts = 3;
    private const int LockRetryDelayMs = 100;
    /// <summary>
    /// Shared by both key derivations. Changing it, the salt or the secret suffixes makes every
    /// existing License.dat and LicenseBound.dat undecryptable.
    /// </summary>
    private const int Iterations = 10000;

    // Fixed salt for the PBKDF2 key derivation.
    private static readonly byte[] Salt = new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    /// <summary>
    /// Used only for License.dat. Changing the naming policy stops existing files from mapping back
    /// onto LicenseInfo properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _filePath;
    private readonly string _deviceIdPath;
    // Stash of license-bound data outside License.dat so it survives logout/clear,
    // encrypted with the device key and keyed by a hash of the serial.
    private readonly string _boundStashPath;
    // The parent folder of the account folder, where older installs kept the device id.
    private readonly string _legacyRootFolder;

    public LicenseStorage(string accountFolder)
    {
        _filePath       = Path.Combine(accountFolder, "License.dat");
        _deviceIdPath   = Path.Combine(accountFolder, "device.id");
        _boundStashPath = Path.Combine(accountFolder, "LicenseBound.dat");
        // TrimEndingDirectorySeparator makes "…/root/acct/" give "…/root" instead of
        // "…/root/acct". A root path has no parent, so the account folder itself is used.
        _legacyRootFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(accountFolder))
                            ?? accountFolder;
    }

    public void Save(LicenseInfo info)
    {
        try
        {
            // Retry the read-modify-write when the file is transiently locked (another MeldeTix instance writing), so the new seat isn't lost.
            List<LicenseInfo> all = LoadAllForWrite();
            // Only the first entry whose code matches ordinally is replaced; any later duplicates
            // stay as they are.
            int existingIndex = all.FindIndex(l =>
                IdComparer.EqualsOrdinal(l.Code, info.Code));
            // License-bound data outlives re-saves of the license - each one would otherwise drop it.
            info.BoundData = existingIndex >= 0 ? all[existingIndex].BoundData : StashedBound(info.Code);
            if (existingIndex >= 0)
            {
                all[existingIndex] = info;
            }
            else
            {
                all.Add(info);
            }
            SaveAll(all);
        }
        catch (CryptographicException ex)
        {
            PackageLog.Error("LicenseStorage", "Crypto failure while saving license", ex);
        }
        catch (IOException ex)
        {
            PackageLog.Error("LicenseStorage", $"IO failure writing {_filePath}", ex);
        }
        catch (Exception ex)
        {
            // Save never throws; every failure ends up only in the log.
            PackageLog.Warn("LicenseStorage", $"Could not save license: {ex.Message}");
        }
    }

    public LicenseInfo? LoadForProduct(string productId)
    {
        // Only licenses carrying this product count.
        List<LicenseInfo> licenses = LoadAll();
        // Products is null-checked before HasProduct is called.
        return licenses
            .Where(l => l.Products != null && l.HasProduct(productId))
            .OrderBy(l => l.HeldStatus.HasValue)
            .ThenByDescending(l => l.ValidatedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Every locally cached license. Unreadable file -> empty list.
    /// </summary>
    public List<LicenseInfo> LoadAll()
    {
        try
        {
            // No lock retry here; a busy file reads as an empty list.
            return LoadAllCore();
        }
        catch (IOException ex)
        {
            PackageLog.Error("LicenseStorage", $"IO failure reading {_filePath}", ex);
            return new List<LicenseInfo>();
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not load licenses from {_filePath}: {ex.Message}");
            return new List<LicenseInfo>();
        }
    }

    /// <summary>
    /// <see cref="LoadAll"/> that retries through a transiently-locked file (another MeldeTix instance writing) - Save/Remove/Clear must not
    /// treat a busy file as "no licenses" and then write that empty state back over the seats.
    /// </summary>
    private List<LicenseInfo> LoadAllForWrite()
    {
        // The exception filter is false on the last attempt, so that IOException propagates.
        // Non-IO exceptions propagate on the first attempt.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return LoadAllCore();
            }
            catch (IOException) when (attempt < LockRetryAttempts)
            {
                Thread.Sleep(LockRetryDelayMs);
            }
        }
    }

    /// <summary>
    /// The decrypt/deserialise core shared by LoadAll and LoadAllForWrite - throws on IO failure so callers decide how to surface it.
    /// </summary>
    private List<LicenseInfo> LoadAllCore()
    {
        if (!File.Exists(_filePath))
        {
            return new List<LicenseInfo>();
        }

        byte[] cipherData = File.ReadAllBytes(_filePath);
        string deviceId = GetOrCreateDeviceId();

        // Try the per-device key first; fall back to the old machine-name key and re-save under the new scheme when only that decrypts.
        if (TryDecryptList(cipherData, DeriveKey(deviceId), out List<LicenseInfo> licenses))
        {
            return licenses;
        }
        if (TryDecryptList(cipherData, DeriveMachineNameKey(), out licenses))
        {
            PackageLog.Warn("LicenseStorage", "License.dat was encrypted with the old machine-name key - re-saving with the device key");
            try
            {
                // The id is passed explicitly so the re-save uses the same key that was just
                // tried.
                SaveAll(licenses, deviceId);
            }
            catch (Exception ex)
            {
                PackageLog.Warn("LicenseStorage", $"Could not re-save License.dat with the device key: {ex.Message}");
            }
            // The list is returned even if the re-save failed; the migration is then retried on
            // the next load.
            return licenses;
        }

        // An empty list is returned here. A later Save writes a new file under the device key,
        // replacing this unreadable one.
        PackageLog.Error("LicenseStorage", $"Could not decrypt {_filePath} with the device key or the old machine-name key (different device or corrupted)", null);
        return new List<LicenseInfo>();
    }

    /// <summary>
    /// License-bound data stored under <paramref name="key"/> for the license with <paramref name="code"/>; false when no such license is cached.
    /// Checks the license entry first, then the stash kept by <see cref="StashBound"/>, mirroring whichever copy is valid to the other.
    /// </summary>
    public bool TryLoadBound(string code, string key, out string? json)
    {
        json = null;
        // LoadAll is used without retry, so a locked file reports false, the same as an unknown
        // code.
        LicenseInfo? license = LoadAll()
            .FirstOrDefault(l => IdComparer.EqualsOrdinal(l.Code, code));
        if (license == null)
        {
            return false;
        }
        string? stored = license.BoundData != null
                         && license.BoundData.TryGetValue(key, out string? ls) ? ls : null;
        Dictionary<string, string>? stashMap = StashedBound(code);
        string? stash = stashMap != null && stashMap.TryGetValue(key, out string? ss) ? ss : null;

        // A present, valid-JSON value wins over a null or invalid one, so a corrupt copy in the license entry
        // does not block a valid stash copy from being restored. Otherwise the stored value is returned as is.
        if (IsJson(stored))
        {
            json = stored;
            // The stash is rewritten only when it differs, so repeated reads do not rewrite
            // LicenseBound.dat.
            if (stash != stored)
            {
                MirrorBound(code, key, stored!);
            }
            return true;
        }
        if (IsJson(stash))
        {
            PackageLog.Warn("LicenseStorage",
                "License-bound data restored from LicenseBound.dat");
            json = stash;
            // This writes the stash value back into License.dat and mirrors it again. A failure
            // there is logged and the stash value is still returned.
            TrySaveBound(code, key, stash!);
            return true;
        }
        // Neither copy is valid JSON, so the stored value (null, blank or unparseable) is returned
        // with true because the license exists.
        json = stored;
        return true;
    }

    /// <summary>
    /// True when <paramref name="value"/> is a non-empty parseable JSON document. A null/whitespace or unparseable value is "not JSON" (returns false).
    /// </summary>
    private static bool IsJson(string? value)
    {
        // Whitespace-only values count as not JSON, the same as null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        try
        {
            using JsonDocument _ = JsonDocument.Parse(value);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Persist license-bound data for the license the key was bound under -
    /// survives session re-saves and is mirrored to the stash.
    /// </summary>
    public bool TrySaveBound(string code, string key, string json)
    {
        try
        {
            // Retry through a transiently-locked License.dat - a write racing another
            // MeldeTix instance must not report success without persisting the data.
            List<LicenseInfo> all = LoadAllForWrite();
            LicenseInfo? license = all.FirstOrDefault(l =>
                IdComparer.EqualsOrdinal(l.Code, code));
            if (license == null)
            {
                return false;
            }
            // BoundData is created on first use, for a license that never had bound data.
            license.BoundData ??= new Dictionary<string, string>(StringComparer.Ordinal);
            license.BoundData[key] = json;
            SaveAll(all);
            // This mirror runs only after SaveAll succeeds. If SaveAll throws, the stash is left
            // untouched and false is returned.
            MirrorBound(code, key, json);
            return true;
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not save license-bound data: {ex.Message}");
            return false;
        }
    }

    public void Remove(string code)
    {
        try
        {
            // Retry through a transient lock - LoadAll swallows IO into "empty" and Remove writes that back.
            List<LicenseInfo> all = LoadAllForWrite();
            // License-bound data outlives the license itself: stash it before the entry is dropped so a re-activation under the same serial keeps it.
            foreach (LicenseInfo removed in all.Where(l =>
                         IdComparer.EqualsOrdinal(l.Code, code)))
            {
                StashBound(removed);
            }
            all.RemoveAll(l => IdComparer.EqualsOrdinal(l.Code, code));

            // Empty list - delete the file directly rather than re-encrypt a blank.
            if (all.Count == 0)
            {
                // The stash file is not touched here, so bound data for the removed serial stays
                // available.
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
                return;
            }

            SaveAll(all);
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not remove license: {ex.Message}");
        }
    }

    public void Clear()
    {
        // Keep license-bound data across the clear so a re-activation under the same serial restores it;
        // Remove() stashes the part it drops, so Clear must too.
        try
        {
            // Stashing has its own try, so a failure here is logged and the delete below still
            // runs.
            foreach (LicenseInfo license in LoadAllForWrite())
            {
                StashBound(license);
            }
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not keep license-bound data on clear: {ex.Message}");
        }
        // Retry the delete through a transient lock - a File.Delete that silently fails leaves the old seats behind and they resurrect on next launch.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
            }
            catch (IOException) when (attempt < LockRetryAttempts)
            {
                Thread.Sleep(LockRetryDelayMs);
                continue;
            }
            // Log a lock that outlived the retries, or any other failure, instead of throwing.
            catch (Exception ex)
            {
                PackageLog.Error("LicenseStorage", $"Could not clear license file {_filePath}", ex);
            }
            // Reached after a successful delete or a logged failure; only the retry path
            // continues.
            break;
        }
    }

    /// <summary>
    /// Stash key: the trimmed serial's hash, 64 hex chars - never the serial itself.
    /// </summary>
    private static string StashKey(string code)
    {
        // The prefix keeps these hashes distinct from other uses of the serial. Trim makes " ABC "
        // and "ABC" share an entry. The output is 32 bytes as 64 uppercase hex characters.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("MeldeTix::LicenseBound::" + code.Trim())));
    }

    /// <summary>
    /// Session stash of license-bound data, device-key encrypted, outside License.dat - survives logout/clear, keyed per serial by hash.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> LoadStash()
    {
        try
        {
            if (!File.Exists(_boundStashPath))
            {
                return new Dictionary<string, Dictionary<string, string>>();
            }
            byte[] cipherData = File.ReadAllBytes(_boundStashPath);
            string json = Decrypt(cipherData, DeriveKey(GetOrCreateDeviceId()));
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json)
                   ?? new Dictionary<string, Dictionary<string, string>>();
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not read LicenseBound.dat: {ex.Message}");
            return new Dictionary<string, Dictionary<string, string>>();
        }
    }

    private void SaveStash(Dictionary<string, Dictionary<string, string>> stash)
    {
        // An empty stash deletes the file instead of encrypting an empty map.
        if (stash.Count == 0)
        {
            if (File.Exists(_boundStashPath))
            {
                File.Delete(_boundStashPath);
            }
            return;
        }
        byte[] cipherData = Encrypt(JsonSerializer.Serialize(stash), DeriveKey(GetOrCreateDeviceId()));
        // Atomic write, like SaveAll: a torn LicenseBound.dat would lose every stashed serial's data at once,
        // since LoadStash() swallows the error into an empty stash. A mid-write crash keeps the previous stash intact.
        string tempPath = _boundStashPath + ".tmp";
        File.WriteAllBytes(tempPath, cipherData);
        File.Move(tempPath, _boundStashPath, overwrite: true);
    }

    /// <summary>
    /// Keep a license's license-bound data before the license itself is dropped - a later logout would otherwise take the keys along.
    /// </summary>
    private void StashBound(LicenseInfo license)
    {
        if (license.BoundData == null || license.BoundData.Count == 0
                                      || string.IsNullOrWhiteSpace(license.Code))
        {
            return;
        }
        try
        {
            Dictionary<string, Dictionary<string, string>> stash = LoadStash();
            // This replaces the serial's whole stashed map rather than merging key by key.
            stash[StashKey(license.Code)] = license.BoundData;
            SaveStash(stash);
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not keep license-bound data on logout: {ex.Message}");
        }
    }

    private Dictionary<string, string>? StashedBound(string code)
    {
        // Returns null without decrypting when there is no serial or no stash file.
        if (string.IsNullOrWhiteSpace(code) || !File.Exists(_boundStashPath))
        {
            return null;
        }
        return LoadStash().TryGetValue(StashKey(code), out Dictionary<string, string>? bound)
            ? bound
            : null;
    }

    private void MirrorBound(string code, string key, string json)
    {
        try
        {
            Dictionary<string, Dictionary<string, string>> stash = LoadStash();
            string stashKey = StashKey(code);
            if (!stash.TryGetValue(stashKey, out Dictionary<string, string>? bound))
            {
                // Creates the serial's map the first time a key is mirrored for it.
                stash[stashKey] = bound = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            bound[key] = json;
            SaveStash(stash);
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not mirror license-bound data: {ex.Message}");
        }
    }

    /// <summary>
    /// The per-account device id (<c>device.id</c>). Reads the file if present; otherwise adopts a
    /// legacy id - License.dat's embedded id, then the shared <c>&lt;root&gt;/Device.id</c> - and only then creates a fresh GUID, so existing installs
    /// keep the device id they registered with.
    /// </summary>
    public string GetOrCreateDeviceId()
    {
        string? fromFile = ReadDeviceIdFile(_deviceIdPath);
        if (fromFile != null)
        {
            return fromFile;
        }

        // The fallback order matters: the id embedded in License.dat, then the root-folder files,
        // then a new GUID. A new GUID yields a key that cannot open an existing machine-name-keyed
        // file.
        string deviceId = ReadDeviceIdFromLicenseFile()
                          ?? ReadLegacyRootDeviceId()
                          ?? Guid.NewGuid().ToString();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_deviceIdPath)!);
            // If this write fails, the id is still returned but not persisted, so the next call
            // repeats the whole lookup.
            File.WriteAllText(_deviceIdPath, deviceId);
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not write device.id: {ex.Message}");
        }
        return deviceId;
    }

    /// <summary>
    /// Replace a device id that belongs to another computer: a fresh GUID is written to the
    /// id file, and every seat in License.dat is moved to it so nothing keeps
    /// validating against the old binding. Returns the fresh id.
    /// </summary>
    public string RegenerateDeviceId()
    {
        // Read the cache under the old key before the id changes.
        List<LicenseInfo> licenses = LoadAll();
        // The license-bound stash is encrypted with the device key too - re-save it under the fresh key,
        // or it could no longer be decrypted after the regeneration.
        Dictionary<string, Dictionary<string, string>> stash = LoadStash();
        // Both loads above decrypt under the old id and must finish before device.id is
        // overwritten.
        string fresh = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(_deviceIdPath)!);
        File.WriteAllText(_deviceIdPath, fresh);
        foreach (LicenseInfo license in licenses)
        {
            license.DeviceId = fresh;
        }
        if (licenses.Count > 0)
        {
            // The fresh id is passed explicitly. No file is created when there were no licenses.
            SaveAll(licenses, fresh);
        }
        // SaveStash derives its key through GetOrCreateDeviceId, which now reads the fresh id from
        // device.id. An empty stash deletes the file.
        SaveStash(stash);
        PackageLog.Warn("LicenseStorage", "Device id belonged to another computer - created a new one");
        return fresh;
    }

    private static string? ReadDeviceIdFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            string content = File.ReadAllText(path).Trim();
            // Only GUID-parseable content counts. Anything else returns null so the caller's
            // fallbacks run.
            return Guid.TryParse(content, out _) ? content : null;
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not read {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    // Device id embedded in a License.dat that is still encrypted with the machine-name key.
    private string? ReadDeviceIdFromLicenseFile()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            byte[] cipherData = File.ReadAllBytes(_filePath);
            if (!TryDecryptList(cipherData, DeriveMachineNameKey(), out List<LicenseInfo> licenses))
            {
                return null;
            }

            return licenses
                .Select(l => l.DeviceId)
                .FirstOrDefault(id => Guid.TryParse(id, out _));
        }
        catch (Exception ex)
        {
            PackageLog.Warn("LicenseStorage", $"Could not read device id from License.dat: {ex.Message}");
            return null;
        }
    }

    private string? ReadLegacyRootDeviceId()
        => ReadDeviceIdFile(Path.Combine(_legacyRootFolder, "Device.id"))
           ?? ReadDeviceIdFile(Path.Combine(_legacyRootFolder, "device.id"));

    private void SaveAll(List<LicenseInfo> licenses)
        => SaveAll(licenses, GetOrCreateDeviceId());

    private void SaveAll(List<LicenseInfo> licenses, string deviceId)
    {
        string json = JsonSerializer.Serialize(licenses, JsonOptions);
        byte[] cipherData = Encrypt(json, DeriveKey(deviceId));
        WriteAtomic(cipherData);
    }

    private void WriteAtomic(byte[] data)
    {
        string? folder = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // The temp file sits beside the target, so the Move is a rename within one folder. A crash
        // before the Move leaves the previous License.dat intact.
        string tempPath = _filePath + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, data);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                PackageLog.Warn("LicenseStorage", $"Could not remove temp file {tempPath}: {ex.Message}");
            }
            // Rethrown so Save and the other callers log the original failure.
            throw;
        }
    }

    /// <summary>
    /// Key derived from the per-device id - survives hostname renames and multiple installs on one machine.
    /// </summary>
    internal static byte[] DeriveKey(string deviceId)
        => Pbkdf2(deviceId + "::MeldeTix::LicenseData::v2");

    /// <summary>
    /// Key derived from the PC's name - only for decrypting installs that predate the device id.
    /// </summary>
    internal static byte[] DeriveMachineNameKey()
        => Pbkdf2(Environment.MachineName + "::MeldeTix::LicenseData");

    /// <summary>
    /// Output is 32 bytes, an AES-256 key. The secret is the device id or the machine name plus a
    /// fixed suffix.
    /// </summary>
    private static byte[] Pbkdf2(string secret)
    {
        using var rfc = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(secret), Salt, Iterations, HashAlgorithmName.SHA256);
        return rfc.GetBytes(32);
    }

    /// <summary>
    /// Decrypt with the candidate key; true only if it yields a parseable seat list, so a wrong key or a file that doesn't match the seat schema fails cleanly.
    /// </summary>
    private static bool TryDecryptList(byte[] cipherData, byte[] key, out List<LicenseInfo> licenses)
    {
        licenses = new List<LicenseInfo>();
        // The first 16 bytes are the IV. A file of 16 bytes or fewer has no ciphertext, and
        // Decrypt would fail on a negative-length buffer.
        if (cipherData.Length <= 16)
        {
            return false;
        }
        try
        {
            string json = Decrypt(cipherData, key);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            var list = JsonSerializer.Deserialize<List<LicenseInfo>>(json, JsonOptions);
            if (list == null)
            {
                return false;
            }
            licenses = list;
            return true;
        }
        catch (CryptographicException)
        {
            return false; // Wrong key / corrupt ciphertext for this candidate
        }
        catch (JsonException)
        {
            return false; // Decrypted fine but isn't a seat list
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    internal static byte[] Encrypt(string plainText, byte[] key)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        // A new IV on every write means identical JSON encrypts to different bytes. The IV is
        // stored in front of the ciphertext.
        aes.GenerateIV();
        using ICryptoTransform encryptor = aes.CreateEncryptor();
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        byte[] cipherText = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        // Aes.Create defaults to CBC with PKCS7. For example, 100 bytes of JSON pad to 112 bytes
        // of ciphertext, plus the 16-byte IV, giving a 128-byte file.
        var result = new byte[aes.IV.Length + cipherText.Length];
        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
        Buffer.BlockCopy(cipherText, 0, result, aes.IV.Length, cipherText.Length);
        return result;
    }

    internal static string Decrypt(byte[] cipherData, byte[] key)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        var iv = new byte[16];
        // Layout: 16-byte IV followed by the ciphertext, matching Encrypt.
        Buffer.BlockCopy(cipherData, 0, iv, 0, 16);
        aes.IV = iv;
        var cipherText = new byte[cipherData.Length - 16];
        Buffer.BlockCopy(cipherData, 16, cipherText, 0, cipherText.Length);
        using ICryptoTransform decryptor = aes.CreateDecryptor();
        // A wrong key usually fails the padding check here with CryptographicException, which
        // TryDecryptList treats as "not this key".
        byte[] plainBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
