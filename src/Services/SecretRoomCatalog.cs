using System.Net.Http;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

/// <summary>The maps with their secret rooms, loaded at start from the API (no licence session needed), and again when a session comes back while it is empty.</summary>
public static class SecretRoomCatalog
{
    public static IReadOnlyList<SecretRoomMap> Maps { get; private set; } = [];

    /// <summary>Raised on the loading thread once the maps have arrived.</summary>
    public static event Action? Loaded;

    public static SecretRoomMap? Find(string? id)
        => id is null ? null : Maps.FirstOrDefault(map => string.Equals(map.Id, id, StringComparison.OrdinalIgnoreCase));

    public static async Task LoadAsync(IApiClient api)
    {
        try
        {
            Maps = await api.GetSecretRoomMapsAsync();
            Loaded?.Invoke();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            DebugLog.Log("Secret rooms not loaded: " + ex.Message);
        }
    }
}
