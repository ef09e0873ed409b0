/*
 * Integer codes for remote mouse and keyboard events, and the single record that carries any of
 * them.
 */
namespace DeskLink.Shared.Models;

/// <summary>Viewer → server → agent giden uzak girdi (mouse/klavye).</summary>
public static class RemoteInputKinds
{
    public const int MouseMove = 0;
    public const int MouseDown = 1;
    public const int MouseUp = 2;
    public const int MouseWheel = 3;
    public const int KeyDown = 4;
    public const int KeyUp = 5;
    public const int MouseDoubleClick = 6;
}

public static class RemoteMouseButtons
{
    public const int None = 0;
    public const int Left = 1;
    public const int Right = 2;
    public const int Middle = 3;
}

public sealed class RemoteInputEvent
{
    /// <summary>
    /// A plain int, so kinds outside the constants are not rejected here; the default 0 is
    /// MouseMove.
    /// </summary>
    public int Kind { get; set; }
    /// <summary>Fare konumu, karedeki piksel cinsinden.</summary>
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// The default 0 equals RemoteMouseButtons.None.
    /// </summary>
    public int Button { get; set; }
    public int Delta { get; set; }
    /// <summary>Windows sanal tuş kodu.</summary>
    public int Key { get; set; }
}
