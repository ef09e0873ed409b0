/*
 * Shows a small notification window with a title and an optional detail line. Once loaded, it
 * places itself in the bottom-right corner of the work area and closes after twelve seconds or
 * when its close button handler runs.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DeskLink.Konsol;

// Sağ altta beliren ve kendiliğinden kapanan talep bildirimi.
public partial class TalepNotifyWindow : Window
{
    public TalepNotifyWindow(string baslik, string detay)
    {
        InitializeComponent();
        BaslikText.Text = baslik;
        DetayText.Text = detay ?? "";
        // A null, empty or whitespace-only detail collapses the detail line, so the window shows
        // only the title.
        DetayText.Visibility = string.IsNullOrWhiteSpace(detay) ? Visibility.Collapsed : Visibility.Visible;
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - Width - 16;
            // Uses ActualHeight, which is only known after layout, and this is why positioning
            // waits for Loaded.
            Top = wa.Bottom - ActualHeight - 24;   // çalışma alanının sağ alt köşesi
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            t.Tick += (_, _) => { t.Stop(); Close(); };
            t.Start();
        };
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();
}
