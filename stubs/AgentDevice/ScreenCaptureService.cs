// Stand-in for the agent's Windows screen capture (GDI): same namespace and members, it makes a
// small generated image as a real JPEG so the agent code runs on Linux.
using DeskLink.Shared.Media;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace DeskLink.Agent;

public static class ScreenCaptureService
{
    public static bool EnableDesktopAttach { get; set; }

    private static int _sayac;

    public static byte[] CaptureFrame()
    {
        const int w = 64, h = 48;
        var n = Interlocked.Increment(ref _sayac);
        using var img = new Image<Rgb24>(w, h);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                img[x, y] = new Rgb24((byte)(x * 4), (byte)(y * 5), (byte)(n * 16));
        using var ms = new MemoryStream();
        img.SaveAsJpeg(ms);
        return MediaPacket.Pack(MediaPacket.CodecJpeg, true, w, h, ms.ToArray());
    }
}
