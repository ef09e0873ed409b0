/*
 * Switches the application between two color palettes by replacing named brushes in the
 * application resources. It remembers the choice in a small JSON file under the user's local
 * application data folder. LoadAndApply reads the saved flag and applies it, Toggle flips and
 * saves it, and Apply writes all sixteen brushes of the chosen palette. A missing or unreadable
 * file leaves the light palette, which is the default of IsLight.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DeskLink.Konsol;

public static class ThemeManager
{
    private static readonly string PrefPath =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskLink", "theme.json");

    public static bool IsLight { get; private set; } = true;

    /// <summary>Kayıtlı temayı yükleyip uygular.</summary>
    public static void LoadAndApply()
    {
        try
        {
            if (System.IO.File.Exists(PrefPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(PrefPath));
                // A file without a "light" property keeps the current value; a non-boolean value
                // makes GetBoolean throw, the catch swallows it, and IsLight stays unchanged.
                if (doc.RootElement.TryGetProperty("light", out var l)) IsLight = l.GetBoolean();
            }
        }
        catch { }
        Apply(IsLight);
    }

    public static void Toggle()
    {
        // The palette changes before saving, so if the write fails the new theme still holds for
        // this session but the old choice returns on the next start.
        Apply(!IsLight);
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PrefPath)!);
            System.IO.File.WriteAllText(PrefPath, System.Text.Json.JsonSerializer.Serialize(new { light = IsLight }));
        }
        catch { }
    }

    public static void Apply(bool light)
    {
        // IsLight is set even when no Application exists, so the flag and the resources can
        // disagree until Apply runs again with an application.
        IsLight = light;
        var app = Application.Current;
        if (app == null) return;

        // Each call stores a new brush under the key, so only elements that look the key up
        // dynamically pick up the change.
        void S(string key, string hex) => app.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        if (light)
        {
            S("BgBrush", "#E7E1D6");
            S("SurfaceBrush", "#F7F4EE");
            S("PanelBrush", "#FFFDF8");
            S("ToolbarBrush", "#EFE8DC");
            S("BorderBrushKey", "#C9BBA6");
            S("TextBrush", "#1C1915");
            S("MutedBrush", "#6E6458");
            S("AccentBrush", "#8C3E12");
            S("AccentHoverBrush", "#6E2F0C");
            S("AccentSoftBrush", "#188C3E12");
            S("DangerBrush", "#9B2C2C");
            S("InputBgBrush", "#FFFDF8");
            S("OnlineBrush", "#1A8F4A");
            S("OfflineBrush", "#8A8F98");
            S("RowHoverBrush", "#0D000000");
            S("RowAltBrush", "#08000000");
        }
        else
        {
            S("BgBrush", "#141210");
            S("SurfaceBrush", "#1E1A16");
            S("PanelBrush", "#26211C");
            S("ToolbarBrush", "#2C261F");
            S("BorderBrushKey", "#4A4036");
            S("TextBrush", "#F3EDE4");
            S("MutedBrush", "#B3A698");
            S("AccentBrush", "#E08A45");
            S("AccentHoverBrush", "#F0A56A");
            S("AccentSoftBrush", "#33E08A45");
            S("DangerBrush", "#E07A6A");
            S("InputBgBrush", "#171410");
            S("OnlineBrush", "#2FB567");
            // OfflineBrush has the same value in both palettes.
            S("OfflineBrush", "#8A8F98");
            S("RowHoverBrush", "#0DFFFFFF");
            S("RowAltBrush", "#0AFFFFFF");
        }
    }
}
