/*
 * Derives a stable per-installation device ID and a non-exportable ECDSA P-256 signing key, then
 * signs proofs that tie either a credential or an HTTP request to that device. GetAsync loads or
 * creates a random installation ID in SecureStorage, hashes it into the device ID and caches it.
 * The key is named from that ID, opened or created lazily under a lock and cached in _deviceKey.
 * Forget clears both caches. Sign joins a domain string, the caller's fields, a server-corrected
 * timestamp and a random nonce, then signs them with the stored key.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

public sealed class DeviceIdentityService(SecureStorage storage)
{
    private SecureStorage _storage = storage;
    private const string StorageKey = "device-identity";
    private const string KeyPrefix = "PubgRecoilController.Device.v1.";
    private readonly Lock _keyGate = new();
    // One first-launch ID at a time: concurrent signed requests must not each make and save their own.
    private readonly SemaphoreSlim _idGate = new(1, 1);
    private string? _deviceId;
    private DeviceKeyInfo? _deviceKey;

    public bool IsDeviceKeyUnavailable { get; private set; }

    public async Task<string> GetAsync(CancellationToken cancellationToken = default)
    {
        // This check runs without the gate; the second check inside the gate covers a caller that
        // waited while another caller set the ID.
        if (_deviceId is not null) return _deviceId;
        await _idGate.WaitAsync(cancellationToken);
        try
        {
            if (_deviceId is not null) return _deviceId;
            var installationId = await _storage.LoadAsync<string>(StorageKey, cancellationToken);
            // A missing or blank stored value gets a fresh 32-character GUID that is saved, so
            // later launches hash the same installation ID.
            if (string.IsNullOrWhiteSpace(installationId))
            {
                installationId = Guid.NewGuid().ToString("N");
                await _storage.SaveAsync(StorageKey, installationId, cancellationToken);
            }

            // SHA-256 gives 32 bytes, which is 64 lowercase hex characters, so deviceId[..16] here
            // and in CreateDeviceKey is always in range.
            var material = SHA256.HashData(Encoding.UTF8.GetBytes($"pubgrc-device-v3:{installationId}"));
            _deviceId = Convert.ToHexString(material).ToLowerInvariant();
            return _deviceId;
        }
        finally
        {
            _idGate.Release();
        }
    }

    public async Task<string> KeyNameAsync(CancellationToken cancellationToken = default)
    {
        var deviceId = await GetAsync(cancellationToken);
        // Builds the same name that CreateDeviceKey uses: the fixed prefix plus the first 16 hex
        // characters of the device ID.
        return KeyPrefix + deviceId[..16];
    }

    public void Forget()
    {
        // The stored installation ID is kept, so GetAsync re-derives the same ID and
        // CreateDeviceKey finds the same named key again.
        using var _ = _keyGate.EnterScope();
        _deviceId = null;
        _deviceKey = null;
    }

    public async Task<DeviceProof?> CreateProofAsync(string purpose, string credential, string clientVersion, string channel, CancellationToken cancellationToken = default)
    {
        var deviceId = await GetAsync(cancellationToken);
        var key = GetOrCreateDeviceKey(deviceId);
        // Null means neither provider could open or create the key, and IsDeviceKeyUnavailable is
        // then true.
        if (key is null) return null;
        // Only a hash of the trimmed credential is signed, so surrounding whitespace does not
        // change the proof.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential.Trim()))).ToLowerInvariant();
        // The verifier has to rebuild these fields in exactly this order, separated by newlines.
        var signedFields = string.Join('\n', purpose, deviceId, key.KeyId, fingerprint, clientVersion, channel);
        return Sign(key, "pubgrc-device-proof-v1", signedFields);
    }

    public async Task<DeviceProof?> CreateRequestProofAsync(HttpRequestMessage request, string clientVersion, CancellationToken cancellationToken = default)
    {
        var deviceId = await GetAsync(cancellationToken);
        var key = GetOrCreateDeviceKey(deviceId);
        if (key is null) return null;
        // A request with no content is signed with the SHA-256 of zero bytes.
        var body = request.Content is null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        var requestPath = request.RequestUri?.IsAbsoluteUri == true ? request.RequestUri.PathAndQuery : request.RequestUri?.OriginalString ?? "/";
        var signedFields = string.Join('\n', request.Method.Method.ToUpperInvariant(), requestPath, bodyHash, clientVersion, deviceId, key.KeyId);
        return Sign(key, "pubgrc-request-proof-v1", signedFields);
    }

    private static DeviceProof Sign(DeviceKeyInfo keyInfo, string domain, string signedFields)
    {
        // Unix seconds come from ServerClock, which DeviceProofHandler adjusts from server Date
        // headers.
        var timestamp = ServerClock.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // 24 random bytes give a 48-character nonce, so two proofs made in the same second still
        // differ.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // The request and credential proofs use different domain strings, so a signature made for
        // one kind does not match the other.
        var signedMessage = string.Join('\n', domain, signedFields, timestamp, nonce);
        using var ngc = CngKey.Open(keyInfo.KeyName, keyInfo.Provider);
        using var ecdsa = new ECDsaCng(ngc) { HashAlgorithm = CngAlgorithm.Sha256 };
        var signature = ecdsa.SignData(Encoding.UTF8.GetBytes(signedMessage), HashAlgorithmName.SHA256);
        // The last argument, "1", is sent as the proof version header.
        return new DeviceProof(keyInfo.KeyId, keyInfo.PublicKey, keyInfo.Provider.Provider, timestamp, nonce, Convert.ToBase64String(signature), "1");
    }

    private DeviceKeyInfo? GetOrCreateDeviceKey(string deviceId)
    {
        using var _ = _keyGate.EnterScope();
        // A null result is not cached, so every later call tries to create the key again.
        return _deviceKey ??= CreateDeviceKey(deviceId);
    }

    private DeviceKeyInfo? CreateDeviceKey(string deviceId)
    {
        var keyName = KeyPrefix + deviceId[..16];
        // The platform (TPM) provider is tried first; the software key storage provider is the
        // fallback.
        foreach (var provider in new[] { CngProvider.MicrosoftPlatformCryptoProvider, CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            try
            {
                // An existing key is reused, which keeps KeyId stable across runs. A new key can
                // only sign and cannot be exported.
                using var ngc = CngKey.Exists(keyName, provider)
                    ? CngKey.Open(keyName, provider)
                    : CngKey.Create(CngAlgorithm.ECDsaP256, keyName, new CngKeyCreationParameters
                    {
                        Provider = provider,
                        KeyCreationOptions = CngKeyCreationOptions.None,
                        KeyUsage = CngKeyUsages.Signing,
                        ExportPolicy = CngExportPolicies.None
                    });
                using var ecdsa = new ECDsaCng(ngc);
                var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
                // KeyId is the lowercase hex SHA-256 of the DER SubjectPublicKeyInfo.
                var id = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
                IsDeviceKeyUnavailable = false;
                return new DeviceKeyInfo(keyName, provider, id, Convert.ToBase64String(publicKey));
            }
            catch (CryptographicException)
            {
            }
        }
        // Reached only after both providers threw CryptographicException.
        IsDeviceKeyUnavailable = true;
        return null;
    }

    private sealed record DeviceKeyInfo(string KeyName, CngProvider Provider, string KeyId, string PublicKey);
}
