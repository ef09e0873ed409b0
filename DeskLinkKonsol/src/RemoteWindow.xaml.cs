using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DeskLink.Shared.Media;
using DeskLink.Shared.Models;

namespace DeskLink.Konsol;

/// <summary>
/// Uzak ekran: agent'ın JPEG karelerini gösterir; fare ve klavye olaylarını karenin pikselleri
/// cinsinden agent'a gönderir. Kapanınca oturumdan ayrılır ve oturum kaydını bitirir.
/// </summary>
public partial class RemoteWindow : Window
{
    private readonly ApiClient _api;
    private readonly string _agentToken;
    private readonly Guid _oturumId;
    private readonly string? _requesterName;
    private readonly HubClient _hub = new();
    private bool _kabul;
    private int _kareW;
    private int _kareH;

    public RemoteWindow(ApiClient api, string agentToken, string title, Guid oturumId = default, string? requesterName = null)
    {
        _api = api;
        _agentToken = agentToken;
        _oturumId = oturumId;
        _requesterName = requesterName;
        InitializeComponent();
        Title = title;
        _hub.OturumYanit += (ok, mesaj) => Dispatcher.BeginInvoke(new Action(() => OturumYaniti(ok, mesaj)));
        _hub.Frame += paket => Dispatcher.BeginInvoke(new Action(() => KareGoster(paket)));
        Loaded += async (_, _) => await BaglanAsync();
        Closed += async (_, _) => await KapatAsync();
    }

    private async Task BaglanAsync()
    {
        try
        {
            SessionLog.Info($"Uzak oturum: {Title} — bağlantı isteği");
            await _hub.ConnectAsync(_api.ApiUrl);
            await _hub.JoinSessionAsync(_agentToken, _requesterName);
        }
        catch (Exception ex)
        {
            SessionLog.Error($"Uzak oturum: {Title} — {ex.Message}");
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void OturumYaniti(bool kabul, string mesaj)
    {
        if (kabul)
        {
            _kabul = true;
            DurumText.Text = "Bağlandı, görüntü bekleniyor...";
            SessionLog.Info($"Uzak oturum: {Title} — kabul edildi");
            return;
        }

        SessionLog.Warn($"Uzak oturum: {Title} — {mesaj}");
        MessageBox.Show(string.IsNullOrWhiteSpace(mesaj) ? "Bağlantı reddedildi." : mesaj, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    private void KareGoster(byte[] paket)
    {
        if (!MediaPacket.TryUnpack(paket, out var codec, out _, out var w, out var h, out var jpeg) || codec != MediaPacket.CodecJpeg)
            return;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(jpeg.ToArray());
        bmp.EndInit();
        bmp.Freeze();
        EkranImage.Source = bmp;
        _kareW = w;
        _kareH = h;
        DurumText.Visibility = Visibility.Collapsed;
    }

    private void Ekran_MouseMove(object sender, MouseEventArgs e) => FareGonder(RemoteInputKinds.MouseMove, e);

    private void Ekran_MouseDown(object sender, MouseButtonEventArgs e) => FareGonder(RemoteInputKinds.MouseDown, e, Buton(e.ChangedButton));

    private void Ekran_MouseUp(object sender, MouseButtonEventArgs e) => FareGonder(RemoteInputKinds.MouseUp, e, Buton(e.ChangedButton));

    private void Ekran_MouseWheel(object sender, MouseWheelEventArgs e) => FareGonder(RemoteInputKinds.MouseWheel, e, delta: e.Delta);

    private static int Buton(MouseButton b) => b switch
    {
        MouseButton.Right => RemoteMouseButtons.Right,
        MouseButton.Middle => RemoteMouseButtons.Middle,
        _ => RemoteMouseButtons.Left
    };

    /// <summary>Ekrandaki konumu, Image'ın gösterdiği boyuttan karenin piksellerine çevirir.</summary>
    private void FareGonder(int kind, MouseEventArgs e, int button = RemoteMouseButtons.None, int delta = 0)
    {
        if (!_kabul || _kareW == 0 || EkranImage.ActualWidth <= 0 || EkranImage.ActualHeight <= 0)
            return;
        var p = e.GetPosition(EkranImage);
        _ = GirdiGonderAsync(new RemoteInputEvent
        {
            Kind = kind,
            X = (int)(p.X * _kareW / EkranImage.ActualWidth),
            Y = (int)(p.Y * _kareH / EkranImage.ActualHeight),
            Button = button,
            Delta = delta
        });
    }

    private void Pencere_KeyDown(object sender, KeyEventArgs e) => TusGonder(RemoteInputKinds.KeyDown, e);

    private void Pencere_KeyUp(object sender, KeyEventArgs e) => TusGonder(RemoteInputKinds.KeyUp, e);

    private void TusGonder(int kind, KeyEventArgs e)
    {
        if (!_kabul)
            return;
        // Tab, Alt vb. bu pencerede işlenmez; hepsi uzak bilgisayara gider.
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        _ = GirdiGonderAsync(new RemoteInputEvent { Kind = kind, Key = KeyInterop.VirtualKeyFromKey(key) });
    }

    private async Task GirdiGonderAsync(RemoteInputEvent e)
    {
        try
        {
            await _hub.SendInputAsync(_agentToken, e);
        }
        catch (Exception ex)
        {
            SessionLog.Warn("Girdi gönderilemedi: " + ex.Message);
        }
    }

    private async Task KapatAsync()
    {
        try { await _hub.LeaveSessionAsync(_agentToken); } catch { /* bağlı değil */ }
        await _hub.DisposeAsync();
        // Oturum kaydına bitiş ve süre yazılır; ekip bağlantılarının kaydı yoktur.
        if (_oturumId != Guid.Empty)
        {
            try
            {
                await _api.BitirOturumAsync(_oturumId);
            }
            catch (Exception ex)
            {
                SessionLog.Warn("Oturum kapatılamadı: " + ex.Message);
            }
        }
        SessionLog.Info($"Uzak oturum: {Title} — kapandı");
    }
}
