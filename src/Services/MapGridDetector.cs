using System.Runtime.InteropServices;
using System.Windows;

namespace PubgRecoilController.Services;

/// <summary>Finds the game's grid hairlines in a screen capture of the map square.</summary>
public static class MapGridDetector
{
    // The strongest phase must stand this far above the average, or the lock is refused.
    private const double MinContrast = 2.5;

    /// <summary>
    /// The phase of the hairlines with this period, measured from the viewport's corner, in both axes;
    /// null when fewer than two periods are on screen or the lines do not stand out.
    /// </summary>
    public static Point? Detect(Rect viewport, double period)
    {
        if (viewport.IsEmpty || !(period >= 6)) return null;
        var area = Rect.Intersect(viewport, new Rect(0, 0, GetSystemMetrics(0), GetSystemMetrics(1)));
        if (area.IsEmpty || area.Width < 2 * period || area.Height < 2 * period) return null;
        int left = (int)area.X, top = (int)area.Y, width = (int)area.Width, height = (int)area.Height;
        if (Capture(left, top, width, height) is not { } pixels) return null;
        var columns = new double[width];
        var rows = new double[height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var pixel = pixels[y * width + x];
                var brightness = ((pixel >> 16) & 0xFF) + ((pixel >> 8) & 0xFF) + (pixel & 0xFF);
                columns[x] += brightness;
                rows[y] += brightness;
            }
        return Phase(columns, left - viewport.X, period) is { } phaseX && Phase(rows, top - viewport.Y, period) is { } phaseY
            ? new Point(phaseX, phaseY)
            : null;
    }

    // A hairline is a sharp ridge in the summed profile; folding the ridges by the period piles them
    // up at the lines' phase, while the map's own edges spread over every phase.
    private static double? Phase(double[] profile, double offset, double period)
    {
        var bins = new double[(int)Math.Ceiling(period)];
        for (var i = 1; i < profile.Length - 1; i++)
        {
            var phase = ((offset + i) % period + period) % period;
            bins[(int)phase % bins.Length] += Math.Abs(2 * profile[i] - profile[i - 1] - profile[i + 1]);
        }
        var best = Array.IndexOf(bins, bins.Max());
        var mean = bins.Average();
        return mean > 0 && bins[best] / mean >= MinContrast ? best : null;
    }

    // 32-bit BGRA rows, top-down, copied from the screen with GDI; the precision loupe shares it.
    internal static int[]? Capture(int left, int top, int width, int height)
    {
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            var previous = SelectObject(memory, bitmap);
            var copied = BitBlt(memory, 0, 0, width, height, screen, left, top, 0x00CC0020);
            // GetDIBits needs the bitmap out of the device context.
            SelectObject(memory, previous);
            if (!copied) return null;
            var header = new BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
            var pixels = new int[width * height];
            return GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref header, 0) == height ? pixels : null;
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ColorsUsed, ColorsImportant;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, [Out] int[] bits, ref BitmapInfoHeader header, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
