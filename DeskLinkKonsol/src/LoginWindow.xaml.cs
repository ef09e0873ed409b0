/*
 * Runs the console sign-in screen. On load it fills the company, user and password fields from the
 * stored credentials, focuses the first empty one and starts a background version check. That
 * check can show a clickable outdated-version panel and a one-time warning box. The button click
 * and the Enter key in the password box both lead to GirisAsync. On a successful login it saves
 * the credentials, hands the ApiClient to a KonsolSession for MainWindow and closes this window.
 * On failure it disposes the client and shows the error panel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DeskLink.Konsol;

/// <summary>
/// Konsol girişi — Firma · Kullanıcı · Şifre.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// True while a login attempt is running, so a click and an Enter press cannot start
    /// overlapping logins.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Ensures the warning message box appears at most once per window, while the panel text is
    /// still refreshed on every check.
    /// </summary>
    private bool _surumUyariGosterildi;
    /// <summary>
    /// Download link from the last remote check; SurumUyari_Click falls back to a fixed setup link
    /// when it is empty.
    /// </summary>
    private string? _surumIndirmeUrl;

    public LoginWindow()
    {
        InitializeComponent();
        SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;

        Loaded += (_, _) =>
        {
            var (apiUrl, firma, kod, sifre) = LoginCredentialStore.Load();
            FirmaUnvanBox.Text = firma;
            KullaniciKoduBox.Text = kod;
            SifreBox.Password = sifre;

            // For example, if the company is stored but the user code is blank, focus goes to the
            // user code box.
            if (string.IsNullOrWhiteSpace(firma))
                FirmaUnvanBox.Focus();
            else if (string.IsNullOrWhiteSpace(kod))
                KullaniciKoduBox.Focus();
            else
                SifreBox.Focus();

            // Fire-and-forget: CheckSurumAsync catches all of its own exceptions, so a failed
            // check leaves the screen unchanged.
            _ = CheckSurumAsync();
        };
    }

    private async Task CheckSurumAsync()
    {
        try
        {
            var v = await KonsolAutoUpdate.CheckRemoteAsync();
            SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;
            // The panel is hidden both when up to date and when no remote version came back.
            if (!v.Outdated || v.Remote is null)
            {
                SurumUyariPanel.Visibility = Visibility.Collapsed;
                return;
            }

            _surumIndirmeUrl = v.DownloadUrl;
            var r = v.Remote;
            var remoteStr = $"{r.Major}.{r.Minor}.{r.Build}.{r.Revision}";
            SurumUyariText.Text =
                $"Eski sürüm! Güncel: v{remoteStr}\nYenilemek için tıklayın.";
            SurumUyariPanel.Visibility = Visibility.Visible;

            if (_surumUyariGosterildi)
                return;
            _surumUyariGosterildi = true;

            MessageBox.Show(
                $"Konsol sürümünüz eski.\n\n" +
                $"Yüklü: v{KonsolAutoUpdate.DisplayVersion}\nGüncel: v{remoteStr}\n\n" +
                "Programı kapatıp yeniden açın; otomatik güncelleme çalışır.\n" +
                "Çalışmazsa setup.example adresinden yeni konsolu indirin.",
                "Sürüm uyarısı",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch
        {
        }
    }

    private void SurumUyari_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var url = string.IsNullOrWhiteSpace(_surumIndirmeUrl)
                ? "https://setup.example/DeskLinkKonsol.exe"
                : _surumIndirmeUrl!;
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "İndirme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Giris_Click(object sender, RoutedEventArgs e)
        => await GirisAsync();

    private async void SifreBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await GirisAsync();
    }

    private async Task GirisAsync()
    {
        // Rejects the call without touching the UI while another attempt is in progress.
        if (_busy) return;
        HataPanel.Visibility = Visibility.Collapsed;

        var ayarlar = new AppSettings();
        var apiUrl = ayarlar.ApiUrl;
        var firma = FirmaUnvanBox.Text.Trim();
        var kod = KullaniciKoduBox.Text.Trim();
        var sifre = SifreBox.Password;

        // Only company and user code are trimmed; the password is kept as typed but may not be
        // whitespace-only.
        if (string.IsNullOrWhiteSpace(firma) || string.IsNullOrWhiteSpace(kod) || string.IsNullOrWhiteSpace(sifre))
        {
            ShowError("Firma unvanı, kullanıcı adı ve şifre zorunludur.");
            return;
        }

        _busy = true;
        GirisButton.IsEnabled = false;
        GirisButton.Content = "Bağlanıyor...";

        ApiClient? api = null;
        try
        {
            api = new ApiClient(apiUrl, ayarlar.ApiKey);
            var login = await api.LoginAsync(firma, kod, sifre);
            // An Ok response without a user id also counts as a failure.
            if (!login.Ok || login.KullaniciId == Guid.Empty)
            {
                ShowError(string.IsNullOrWhiteSpace(login.Mesaj) ? "Giriş başarısız." : login.Mesaj);
                api.Dispose();
                return;
            }

            // Credentials are stored only after a successful login.
            LoginCredentialStore.Save(apiUrl, firma, kod, sifre);

            // The session takes ownership of api, so it is not disposed on this path; empty server
            // values fall back to what was typed.
            var session = new KonsolSession
            {
                KullaniciId = login.KullaniciId,
                AdSoyad = login.AdSoyad,
                KullaniciKodu = string.IsNullOrWhiteSpace(login.KullaniciKodu) ? kod : login.KullaniciKodu,
                FirmaUnvani = string.IsNullOrWhiteSpace(login.FirmaUnvani) ? firma : login.FirmaUnvani,
                IsAdmin = login.IsAdmin,
                Api = api
            };

            var main = new MainWindow(session);
            // The new window is made the application's main window and shown before Close, so
            // closing the login leaves a window open.
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch (Exception ex)
        {
            // api is null here when the ApiClient constructor itself threw.
            api?.Dispose();
            ShowError("Bağlantı hatası: " + ex.Message);
        }
        finally
        {
            _busy = false;
            GirisButton.IsEnabled = true;
            GirisButton.Content = "Giriş yap";
        }
    }

    private void ShowError(string mesaj)
    {
        HataText.Text = mesaj;
        HataPanel.Visibility = Visibility.Visible;
    }
}
