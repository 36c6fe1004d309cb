/*
 * Keeps Rider logins per account and slot in one file, encrypted with Windows DPAPI for the
 * current user and holding a JSON dictionary keyed by normalized email and slot. Save reads the
 * whole dictionary, replaces one entry and rewrites the file, so other entries survive, while Load
 * returns null instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PhoenixUltra3.Windows.Services;

public sealed class LocalCredentialStore
{
    private readonly string _path;

    public LocalCredentialStore(string? storagePath = null)
    {
        _path = storagePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhoenixUltra3",
            "rider-credentials.dat");
    }

    /// <summary>
    /// Returns null both for an absent entry and for any exception, so callers can't tell the two
    /// apart.
    /// </summary>
    public RiderCredentials? Load(string accountEmail, int slot)
    {
        try
        {
            return ReadAll().TryGetValue(Key(accountEmail, slot), out var value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save(string accountEmail, int slot, RiderCredentials credentials)
    {
        var all = ReadAll();
        all[Key(accountEmail, slot)] = credentials;
        // With CurrentUser scope only the same Windows user can decrypt the file; no extra entropy
        // is supplied.
        var protectedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(all),
            null,
            DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing a side file and moving it over the target keeps a half-written file from
        // replacing the existing one.
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, _path, true);
    }

    private Dictionary<string, RiderCredentials> ReadAll()
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<string, RiderCredentials>(StringComparer.OrdinalIgnoreCase);
            var encrypted = File.ReadAllBytes(_path);
            var payload = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Dictionary<string, RiderCredentials>>(payload)
                ?? new Dictionary<string, RiderCredentials>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is CryptographicException or JsonException)
        {
            // Only a file that cannot be decrypted or parsed reads as empty; a read error reaches
            // Save, which then keeps the file instead of overwriting the other logins.
            return new Dictionary<string, RiderCredentials>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string Key(string email, int slot)
    {
        return $"{email.Trim().ToLowerInvariant()}|{slot}";
    }
}
