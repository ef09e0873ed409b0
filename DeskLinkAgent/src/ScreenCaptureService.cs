using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DeskLink.Shared.Media;

namespace DeskLink.Agent;

/// <summary>Birincil ekranı GDI ile yakalayıp JPEG MediaPacket yapar.</summary>
public static class ScreenCaptureService
{
    /// <summary>true ⇒ yakalayan iş parçacığı önce giriş masaüstüne (ör. UAC, kilit ekranı) bağlanır.</summary>
    public static bool EnableDesktopAttach { get; set; }

    [ThreadStatic] private static IntPtr _masaustu;

    public static byte[] CaptureFrame()
    {
        if (EnableDesktopAttach)
            AttachInputDesktop();
        int w = GetSystemMetrics(SM_CXSCREEN), h = GetSystemMetrics(SM_CYSCREEN);
        using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(0, 0, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return MediaPacket.Pack(MediaPacket.CodecJpeg, true, w, h, ms.ToArray());
    }

    private static void AttachInputDesktop()
    {
        var yeni = OpenInputDesktop(0, false, GENERIC_ALL);
        if (yeni == IntPtr.Zero) return;
        if (!SetThreadDesktop(yeni))
        {
            CloseDesktop(yeni);
            return;
        }
        if (_masaustu != IntPtr.Zero)
            CloseDesktop(_masaustu);
        _masaustu = yeni;
    }

    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;
    private const uint GENERIC_ALL = 0x10000000;

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseDesktop(IntPtr desktop);
}
