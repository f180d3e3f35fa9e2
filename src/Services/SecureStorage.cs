using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PubgRecoilController.Services;

/// <summary>
/// Small secrets (licence key, device identity, proxy password), one file a key, protected with
/// DPAPI for the current Windows user.
/// </summary>
public sealed class SecureStorage(string folder)
{
    private readonly string _folder = folder;

    public SecureStorage() : this(Path.Combine(ClientSettingsService.AppDataFolder, "secure")) { }

    internal Func<byte[], byte[]> Protect { get; set; } = data => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    internal Func<byte[], byte[]> Unprotect { get; set; } = data => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    public async Task<T?> LoadAsync<T>(string key, CancellationToken cancellationToken)
    {
        var path = PathOf(key);
        if (!File.Exists(path)) return default;
        try
        {
            var data = Unprotect(await File.ReadAllBytesAsync(path, cancellationToken));
            return JsonSerializer.Deserialize<T>(data);
        }
        // Data protected by another user or machine cannot be read back; it counts as absent.
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return default;
        }
    }

    public async Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_folder);
        await File.WriteAllBytesAsync(PathOf(key), Protect(JsonSerializer.SerializeToUtf8Bytes(value)), cancellationToken);
    }

    public void Remove(string key)
    {
        // File.Delete throws when the folder itself is missing, as before anything was saved.
        if (File.Exists(PathOf(key))) File.Delete(PathOf(key));
    }

    private string PathOf(string key) => Path.Combine(_folder, key + ".bin");
}
