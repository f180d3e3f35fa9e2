using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PubgRecoilController.Interfaces;

namespace PubgRecoilController.Services;

/// <summary>
/// Award pictures rarely change, so each path is fetched once and then served from memory or from
/// the copy on disk. Used from the UI thread only.
/// </summary>
public sealed class AwardImageCache
{
    private readonly IApiClient _api;
    private readonly string _folder;
    // The pending task is kept, so the rank picture and its tile share one download. Made on first
    // use, so building the cache loads no WPF type (the view-model tests run without WPF).
    private Dictionary<string, Task<ImageSource?>>? _memory;

    public AwardImageCache(IApiClient api) : this(api, Path.Combine(ClientSettingsService.AppDataFolder, "awards")) { }

    public AwardImageCache(IApiClient api, string folder)
    {
        _api = api;
        _folder = folder;
    }

    public async Task<ImageSource?> GetAsync(string path)
    {
        _memory ??= [];
        if (_memory.TryGetValue(path, out var known)) return await known;
        var task = LoadAsync(path);
        _memory[path] = task;
        var image = await task;
        // A failure is not remembered, so the next load tries again.
        if (image is null) _memory.Remove(path);
        return image;
    }

    private async Task<ImageSource?> LoadAsync(string path)
    {
        var file = Path.Combine(_folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))) + ".png");
        try
        {
            if (File.Exists(file))
            {
                try { return Decode(await File.ReadAllBytesAsync(file)); }
                // A damaged copy is dropped and fetched again.
                catch (Exception ex) when (IsBadImage(ex)) { File.Delete(file); }
            }

            var bytes = await _api.GetAwardImageAsync(path);
            // Decoded before saving, so bytes that are no picture never reach the disk.
            var image = Decode(bytes);
            try
            {
                Directory.CreateDirectory(_folder);
                await File.WriteAllBytesAsync(file, bytes);
            }
            // Without the disk copy the picture still stays in memory for this run.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return image;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException || IsBadImage(ex))
        {
            return null;
        }
    }

    private static bool IsBadImage(Exception ex) => ex is NotSupportedException or FileFormatException or ArgumentException;

    internal static ImageSource Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        // Frozen, so bindings on any thread may read it.
        image.Freeze();
        return image;
    }
}
