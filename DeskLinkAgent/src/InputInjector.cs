using System.Runtime.InteropServices;
using DeskLink.Shared.Models;

namespace DeskLink.Agent;

/// <summary>İzleyiciden gelen fare ve klavye olaylarını user32 ile bu bilgisayara uygular.</summary>
public static class InputInjector
{
    public static void Apply(RemoteInputEvent e)
    {
        switch (e.Kind)
        {
            case RemoteInputKinds.MouseMove:
                SetCursorPos(e.X, e.Y);
                break;
            case RemoteInputKinds.MouseDown:
            case RemoteInputKinds.MouseUp:
                SetCursorPos(e.X, e.Y);
                mouse_event(ButonBayragi(e.Button, e.Kind == RemoteInputKinds.MouseDown), 0, 0, 0, UIntPtr.Zero);
                break;
            case RemoteInputKinds.MouseWheel:
                mouse_event(MOUSEEVENTF_WHEEL, 0, 0, e.Delta, UIntPtr.Zero);
                break;
            case RemoteInputKinds.KeyDown:
            case RemoteInputKinds.KeyUp:
                keybd_event((byte)e.Key, 0, e.Kind == RemoteInputKinds.KeyUp ? KEYEVENTF_KEYUP : 0, UIntPtr.Zero);
                break;
        }
    }

    private static uint ButonBayragi(int button, bool down) => button switch
    {
        RemoteMouseButtons.Right => down ? 0x0008u : 0x0010u,
        RemoteMouseButtons.Middle => down ? 0x0020u : 0x0040u,
        _ => down ? 0x0002u : 0x0004u
    };

    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);
}
