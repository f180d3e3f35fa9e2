using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

/// <summary>
/// Turns a picked file or a pasted screenshot into a compact JPEG draft. The checks are plain code;
/// only SupportImageWpf touches WPF.
/// </summary>
public static class SupportImageCodec
{
    public const long MaxFileBytes = 20 * 1024 * 1024;
    // Checked before drawing: a tiny file can claim a huge canvas.
    public const long MaxPixels = 50_000_000;
    // Keeps a 1080p screenshot readable at a few hundred kilobytes.
    public const int MaxSide = 1920;
    public const int ThumbnailSide = 96;
    // Ten drafts stay within the 20 MB message limit.
    public const int MaxDraftBytes = 2 * 1024 * 1024;

    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp"];

    /// <summary>Decodes and re-encodes the file's bytes; WPF imaging is the real call.</summary>
    internal static Func<byte[], string, SupportImageDraft> Reencode { get; set; } = SupportImageWpf.Reencode;

    public static SupportImageDraft ReadDraft(string path)
    {
        if (!Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            throw new NotSupportedException(Text("Only PNG, JPG, WebP and BMP images can be attached.", "Можно прикрепить только изображения PNG, JPG, WebP и BMP."));
        // Length is checked before anything is read, so an oversized file is never loaded.
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new InvalidDataException(Text("The file is larger than 20 MB.", "Файл больше 20 МБ."));
        var bytes = File.ReadAllBytes(path);
        if (!IsImage(bytes))
            throw new InvalidDataException(Text("The file is not an image.", "Файл не является изображением."));
        return Reencode(bytes, Path.GetFileName(path));
    }

    public static SupportImageDraft FromBitmap(BitmapSource bitmap, string fileName) => SupportImageWpf.Encode(bitmap, fileName);

    // PNG, JPEG, BMP or WebP by the leading bytes, whatever the file is called.
    internal static bool IsImage(ReadOnlySpan<byte> head) =>
        head.StartsWith((byte[])[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A])
        || head.StartsWith((byte[])[0xFF, 0xD8, 0xFF])
        || head.StartsWith("BM"u8)
        || (head.Length >= 12 && head.StartsWith("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8));

    // The drawn size: the longest side within `side`, never enlarged.
    internal static (int Width, int Height) Fit(int width, int height, int side)
    {
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
            throw new InvalidDataException(Text("The image is empty or too large.", "Изображение пустое или слишком большое."));
        var scale = Math.Min(1.0, (double)side / Math.Max(width, height));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    internal static string Text(string english, string russian) => LocalizationService.Instance.IsEnglish ? english : russian;
}

// The WPF side of SupportImageCodec: decoding, drawing and JPEG encoding.
internal static class SupportImageWpf
{
    public static SupportImageDraft Reencode(byte[] bytes, string fileName)
    {
        try
        {
            // Decoded lazily, so Fit checks the header's size before any pixels are drawn.
            var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
            return Encode(frame, fileName);
        }
        catch (Exception ex) when (ex is ExternalException or OverflowException or InvalidOperationException)
        {
            throw new InvalidDataException(SupportImageCodec.Text("The image could not be read.", "Не удалось прочитать изображение."), ex);
        }
    }

    public static SupportImageDraft Encode(BitmapSource source, string fileName)
    {
        var (width, height) = SupportImageCodec.Fit(source.PixelWidth, source.PixelHeight, SupportImageCodec.MaxSide);
        var image = Draw(source, width, height);
        // Lower quality only until the draft fits its share of the message limit.
        foreach (var quality in (int[])[85, 70, 55, 40])
        {
            var jpeg = Jpeg(image, quality);
            if (jpeg.Length <= SupportImageCodec.MaxDraftBytes)
            {
                var (tw, th) = SupportImageCodec.Fit(width, height, SupportImageCodec.ThumbnailSide);
                return new SupportImageDraft(jpeg, fileName, Jpeg(Draw(image, tw, th), 80));
            }
        }
        throw new InvalidDataException(SupportImageCodec.Text("The image is too large even after compression.", "Изображение слишком большое даже после сжатия."));
    }

    // Drawn on white because JPEG has no transparency; the drawing also scales.
    private static BitmapSource Draw(BitmapSource source, int width, int height)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(source, new Rect(0, 0, width, height));
        }
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var opaque = new FormatConvertedBitmap(target, PixelFormats.Bgr24, null, 0);
        opaque.Freeze();
        return opaque;
    }

    private static byte[] Jpeg(BitmapSource image, int quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
