using System.Windows;

namespace DeskLink.Konsol;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Güncelleme uygulanacaksa .bat yeni EXE'yi başlatır; bu process kapanır.
        if (KonsolAutoUpdate.TryApplyUpdate())
        {
            Shutdown();
            return;
        }
        ThemeManager.LoadAndApply();
        new LoginWindow().Show();
    }
}
