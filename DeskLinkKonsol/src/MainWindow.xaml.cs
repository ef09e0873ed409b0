/*
 * Drives the support console's main screen, which shows the user's service devices, pending
 * support requests, session reports and the team list, and opens remote windows for devices,
 * requests and colleagues. When the window loads it starts a version check without awaiting it,
 * then starts the team agent, does a first refresh and connects the notification hub, and only
 * then starts an 8-second poll. The poll and the hub share _knownTalepIds so that each request
 * raises one popup. _acikOturumIds holds the sessions open in this process so a report refresh
 * does not end them. On close the timer, agent, hub and API client are released in that order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeskLink.Shared.Models;

namespace DeskLink.Konsol;

public partial class MainWindow : Window
{
    /// <summary>
    /// Session owned by this window; its Api client is disposed in the Closed handler, so it must
    /// not be used after the window closes.
    /// </summary>
    private readonly KonsolSession _session;
    /// <summary>
    /// Request ids already seen by either the poll or the hub; HashSet.Add returning false for a
    /// repeat id is what stops a second popup for the same request.
    /// </summary>
    private readonly HashSet<Guid> _knownTalepIds = new();
    /// <summary>
    /// Session ids whose RemoteWindow is still open here; OpenRemote adds them and the window's
    /// Closed handler removes them, and RaporYenileAsync skips them when ending unfinished
    /// sessions.
    /// </summary>
    private readonly HashSet<Guid> _acikOturumIds = new();
    /// <summary>
    /// Gate for the report filter handlers; false while the user combo is being rebuilt, because
    /// clearing and reselecting items raises SelectionChanged and would start refetches
    /// mid-rebuild.
    /// </summary>
    private bool _raporFilterReady;
    private HubClient? _notifyHub;
    private KonsolAgentHost? _agentHost;
    private System.Windows.Threading.DispatcherTimer? _pollTimer;
    /// <summary>
    /// False until the first successful fetch, so the requests already waiting at startup are
    /// recorded as known without a popup for each.
    /// </summary>
    private bool _seededTalepler;
    /// <summary>
    /// Reentrancy guard for NotifyYeniTalep.
    /// </summary>
    private bool _talepNotifyBusy;
    /// <summary>
    /// Ensures the outdated-version message box appears at most once per window, while the banner
    /// can still be updated on each check.
    /// </summary>
    private bool _surumUyariGosterildi;
    /// <summary>
    /// Download address from the last version check; when null or blank, SurumUyari_Click falls
    /// back to a fixed address.
    /// </summary>
    private string? _surumIndirmeUrl;
    /// <summary>
    /// Unfiltered rows of the last report fetch; ApplyRaporFilters filters this list locally, so
    /// text and status filters need no server call.
    /// </summary>
    private List<OturumRaporDto> _raporHam = new();
    /// <summary>
    /// Range defaults match the date picker defaults; RaporYenileAsync normalizes them and the PDF
    /// file name is built from them.
    /// </summary>
    private DateTime _raporFrom = DateTime.Today.AddDays(-30);
    private DateTime _raporTo = DateTime.Today;

    public MainWindow(KonsolSession session)
    {
        _session = session;
        // Must run before any named control is touched below.
        InitializeComponent();
        KullaniciText.Text = string.IsNullOrWhiteSpace(session.FirmaUnvani)
            ? session.AdSoyad : session.FirmaUnvani;
        Title = $"Kestrel Soft Destek Konsol — {session.AdSoyad}";
        SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;
        // Admin-only controls are hidden for other users, and the matching handlers also check
        // IsAdmin, so a hidden control is not the only barrier.
        KullaniciYeniBtn.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        KullaniciAktifCol.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        KullaniciAdminCol.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        UpdateTemaButton();

        // Startup order: the agent first, then a full refresh that seeds the known request ids,
        // then the hub, so a hub push only pops up for requests that are really new. The timer
        // starts last, so no poll tick runs during startup.
        Loaded += async (_, _) =>
        {
            // The result is discarded on purpose; CheckSurumAsync catches every exception, so a
            // failed check cannot stop the load sequence.
            _ = CheckSurumAsync();
            await StartKonsolAgentAsync();
            await YenileAsync();
            await StartNotifyHubAsync();
            _pollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            // AutoYenileAsync swallows its own exceptions, so this async lambda does not raise
            // unhandled errors on each tick.
            _pollTimer.Tick += async (_, _) => await AutoYenileAsync();
            _pollTimer.Start();
        };
        // The timer is stopped first so no tick reaches the API after it is disposed, and the Api
        // client is disposed last because the agent and hub were built from its URL and key.
        Closed += async (_, _) =>
        {
            try { _pollTimer?.Stop(); } catch { }
            if (_agentHost != null)
            {
                await _agentHost.DisposeAsync();
            }
            if (_notifyHub != null)
            {
                await _notifyHub.DisposeAsync();
            }
            _session.Api.Dispose();
        };
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while InitializeComponent is still creating controls, before all
        // panels exist; the guard ignores those early calls.
        if (AnaPanel == null || KullaniciPanel == null || RaporPanel == null) return;
        var ana = NavAna.IsChecked == true;
        var rapor = NavRapor.IsChecked == true;
        var ekip = NavKullanici.IsChecked == true;
        AnaPanel.Visibility = ana ? Visibility.Visible : Visibility.Collapsed;
        RaporPanel.Visibility = rapor ? Visibility.Visible : Visibility.Collapsed;
        KullaniciPanel.Visibility = ekip ? Visibility.Visible : Visibility.Collapsed;
        // Exactly one nav button is checked, so when it is neither Ana nor Rapor the title falls
        // through to "Ekip".
        SayfaBaslik.Text = ana ? "Masa" : rapor ? "Kayıtlar" : "Ekip";
        if (rapor)
        {
            // Defaults are set only when a picker is empty, so a range the user picked survives
            // leaving and returning to the page.
            if (!RaporBaslangicPicker.SelectedDate.HasValue)
            {
                RaporBaslangicPicker.SelectedDate = DateTime.Today.AddDays(-30);
            }

            if (!RaporBitisPicker.SelectedDate.HasValue)
            {
                RaporBitisPicker.SelectedDate = DateTime.Today;
            }

            // Runs on every visit so an admin gets a fresh user list; the fetch is not awaited and
            // shows its own errors.
            SetupRaporAdminUi();
            _ = RaporYenileAsync();
        }

        if (ekip)
        {
            _ = KullaniciYenileAsync();
        }
    }

    private void Tema_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.Toggle();
        UpdateTemaButton();
    }

    private void UpdateTemaButton() =>
        TemaBtn.Content = ThemeManager.IsLight ? "Koyu görünüm" : "Açık görünüm";

    /// <summary>
    /// Asks for the remote version, refreshes the version label, and either hides the banner or
    /// shows it with a download target.
    /// </summary>
    private async Task CheckSurumAsync()
    {
        try
        {
            var durum = await KonsolAutoUpdate.CheckRemoteAsync();
            SurumText.Text = "v" + KonsolAutoUpdate.DisplayVersion;
            // When the installed version is current or no remote version came back, the banner is
            // hidden and nothing else is shown.
            if (!durum.Outdated || durum.Remote == null)
            {
                SurumUyariPanel.Visibility = Visibility.Collapsed;
                return;
            }

            _surumIndirmeUrl = durum.DownloadUrl;
            var remoteText = $"{durum.Remote.Major}.{durum.Remote.Minor}.{durum.Remote.Build}.{durum.Remote.Revision}";
            SurumUyariText.Text = $"Eski sürüm! Güncel: v{remoteText}\nYenilemek için tıklayın.";
            SurumUyariPanel.Visibility = Visibility.Visible;

            // The banner text is refreshed on every check, but the message box appears only the
            // first time.
            if (_surumUyariGosterildi)
            {
                return;
            }

            _surumUyariGosterildi = true;
            MessageBox.Show(
                $"Konsol sürümünüz eski.\n\nYüklü: v{KonsolAutoUpdate.DisplayVersion}\nGüncel: v{remoteText}\n\n" +
                "Programı kapatıp yeniden açın; otomatik güncelleme çalışır.\n" +
                "Çalışmazsa setup.kestrelsoft.example adresinden yeni konsolu indirin.",
                "Sürüm uyarısı",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch
        {
            // sessiz
        }
    }

    private void SurumUyari_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // An empty or blank address from the check falls back to the built-in download
            // address.
            var url = string.IsNullOrWhiteSpace(_surumIndirmeUrl)
                ? "https://setup.kestrelsoft.example/DeskLinkKonsol.exe"
                : _surumIndirmeUrl;
            // UseShellExecute lets the shell open the address with its default handler instead of
            // treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "İndirme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Yenile_Click(object sender, RoutedEventArgs e) => await YenileAsync();

    /// <summary>
    /// Full manual refresh. It is also called after a hub push and after a request is opened, and
    /// unlike the poll it shows errors in a dialog.
    /// </summary>
    private async Task YenileAsync()
    {
        try
        {
            DurumText.Text = "Yenileniyor...";
            var cihazlar = await _session.Api.GetServisCihazlarAsync(_session.KullaniciId);
            ServisGrid.ItemsSource = cihazlar;

            var talepler = await _session.Api.GetBekleyenTaleplerAsync();
            // On the first call notifyNew is false, so the existing requests are only recorded;
            // every later call pops up for unseen ids.
            ApplyTalepler(talepler, _seededTalepler);
            _seededTalepler = true;

            // For example, 3 online devices out of 5 and 2 requests give "3/5 çevrimiçi · 2
            // talep".
            var online = cihazlar.Count(c => c.Online);
            OzetText.Text = $"{online}/{cihazlar.Count} çevrimiçi · {talepler.Count} talep";
            DurumText.Text = $"Son güncelleme: {DateTime.Now:HH:mm:ss}";
            // Only the panel that is visible is refreshed, so a hidden page does not cost a server
            // call.
            if (KullaniciPanel.Visibility == Visibility.Visible)
            {
                await KullaniciYenileAsync();
            }

            if (RaporPanel.Visibility == Visibility.Visible)
            {
                await RaporYenileAsync();
            }
        }
        catch (Exception ex)
        {
            DurumText.Text = "Yenileme hatası";
            MessageBox.Show(ex.Message, "Yenileme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RaporListele_Click(object sender, RoutedEventArgs e) => await RaporYenileAsync();

    /// <summary>
    /// Text and status filters change only the local view of _raporHam, so no server call is made.
    /// </summary>
    private void RaporFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!_raporFilterReady)
        {
            return;
        }

        ApplyRaporFilters();
    }

    /// <summary>
    /// The user filter is sent to the server as a query parameter, so a change needs a full report
    /// fetch.
    /// </summary>
    private void RaporKullaniciFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_raporFilterReady)
        {
            return;
        }

        _ = RaporYenileAsync();
    }

    private void SetupRaporAdminUi()
    {
        var admin = _session.IsAdmin;
        RaporKullaniciPanel.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        RaporKullaniciCol.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        RaporPuanCol.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        RaporYorumCol.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        if (admin)
        {
            _ = RaporKullaniciListesiniDoldurAsync();
        }
    }

    /// <summary>
    /// The current selection is read before the items are cleared so it can be selected again after
    /// the rebuild.
    /// </summary>
    private async Task RaporKullaniciListesiniDoldurAsync()
    {
        try
        {
            var seciliKullaniciId = GetRaporKullaniciFiltre();
            var kullanicilar = await _session.Api.GetKullanicilarAsync();
            // The gate is closed before Clear, because clearing and selecting raise
            // SelectionChanged, which would otherwise call RaporYenileAsync.
            _raporFilterReady = false;
            RaporKullaniciFilter.Items.Clear();
            // Tag null marks "all users"; GetRaporKullaniciFiltre turns it into a null filter.
            RaporKullaniciFilter.Items.Add(new ComboBoxItem { Content = "Tümü", Tag = null });
            foreach (var k in kullanicilar.OrderBy(x => x.AdSoyad))
            {
                RaporKullaniciFilter.Items.Add(new ComboBoxItem
                {
                    Content = string.IsNullOrWhiteSpace(k.AdSoyad) ? k.Kodu : $"{k.AdSoyad} ({k.Kodu})",
                    Tag = k.Id
                });
            }

            ComboBoxItem? secili = null;
            foreach (ComboBoxItem item in RaporKullaniciFilter.Items)
            {
                // Object Equals compares the boxed Guid values; a null tag equals a null previous
                // selection, so "Tümü" is selected again in that case.
                if (Equals(item.Tag, seciliKullaniciId))
                {
                    secili = item;
                    break;
                }
            }

            // If the previously chosen user is no longer in the list, the selection falls back to
            // "Tümü".
            RaporKullaniciFilter.SelectedItem = secili ?? RaporKullaniciFilter.Items[0];
            _raporFilterReady = true;
        }
        catch
        {
            // The gate is reopened even when the fetch fails, so the filters are not left switched
            // off for good.
            _raporFilterReady = true;
        }
    }

    private Guid? GetRaporKullaniciFiltre()
    {
        // A user who is not an admin can only see their own sessions, whatever the combo holds.
        if (!_session.IsAdmin)
        {
            return _session.KullaniciId;
        }

        // Yields null both for "Tümü" and for no selection.
        return RaporKullaniciFilter.SelectedItem is ComboBoxItem item ? item.Tag as Guid? : null;
    }

    private async Task RaporYenileAsync()
    {
        try
        {
            // Time parts are dropped and a reversed range is swapped, so picking the 10th as start
            // and the 1st as end queries the 1st to the 10th.
            _raporFrom = (RaporBaslangicPicker.SelectedDate ?? DateTime.Today.AddDays(-30)).Date;
            _raporTo = (RaporBitisPicker.SelectedDate ?? DateTime.Today).Date;
            if (_raporTo < _raporFrom)
            {
                (_raporFrom, _raporTo) = (_raporTo, _raporFrom);
            }

            var filtreKullanici = GetRaporKullaniciFiltre();
            // An all-users query is made only for an admin with no user chosen; it then sends a
            // null user and the all flag, and otherwise it sends the chosen user or the user's own
            // id.
            var tumu = _session.IsAdmin && filtreKullanici is null;
            _raporHam = await _session.Api.GetOturumRaporAsync(
                tumu ? null : filtreKullanici ?? _session.KullaniciId,
                _raporFrom,
                _raporTo,
                tumu);

            // Collects this user's sessions that have no end time and no RemoteWindow open in this
            // console; these are treated as left open and are ended on the server.
            var acik = _raporHam
                .Where(x => x.Bitis is null && x.OturumId != Guid.Empty
                    && x.DestekKullaniciId == _session.KullaniciId
                    && !_acikOturumIds.Contains(x.OturumId))
                .ToList();
            if (acik.Count > 0)
            {
                foreach (var row in acik)
                {
                    try
                    {
                        await _session.Api.BitirOturumAsync(row.OturumId);
                    }
                    catch
                    {
                        // tek oturum kapanmasa da rapor yenilenir
                    }
                }

                // Fetches again only when something was ended, so the ended sessions show their
                // end time and duration.
                _raporHam = await _session.Api.GetOturumRaporAsync(
                    tumu ? null : filtreKullanici ?? _session.KullaniciId,
                    _raporFrom,
                    _raporTo,
                    tumu);
            }

            // Opens the filter gate after the first load, so filter events fired before any data
            // exists do nothing.
            _raporFilterReady = true;
            ApplyRaporFilters();
            DurumText.Text = $"Rapor: {_raporFrom:dd.MM.yyyy} – {_raporTo:dd.MM.yyyy}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Raporlar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Filters the raw rows by a case-insensitive match on company, PC or user name, then by exact
    /// status; a status item whose Tag is empty means no status filter.
    /// </summary>
    private void ApplyRaporFilters()
    {
        IEnumerable<OturumRaporDto> q = _raporHam;

        var ara = RaporFirmaFilter.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(ara))
        {
            q = q.Where(x =>
                x.FirmaAdi.Contains(ara, StringComparison.OrdinalIgnoreCase)
                || x.PcAdi.Contains(ara, StringComparison.OrdinalIgnoreCase)
                || x.KullaniciAdi.Contains(ara, StringComparison.OrdinalIgnoreCase));
        }

        if (RaporDurumFilter.SelectedItem is ComboBoxItem durumItem
            && durumItem.Tag is string durum
            && !string.IsNullOrWhiteSpace(durum))
        {
            q = q.Where(x => string.Equals(x.Durum, durum, StringComparison.OrdinalIgnoreCase));
        }

        // The list is built once and used for both the grid and the totals.
        var list = q.ToList();
        RaporGrid.ItemsSource = list;
        // For example, two sessions of 15 and 30 minutes give "2 oturum · toplam 45 dk".
        var toplamDakika = list.Sum(x => x.SureDakika);
        var ozet = $"{list.Count} oturum · toplam {toplamDakika} dk";
        if (_session.IsAdmin)
        {
            // Only ratings from 1 to 5 are averaged, so unrated rows do not pull the mean down;
            // ratings of 4 and 5 show an average of 4.5 with one decimal.
            var puanli = list.Where(x => x.MusteriPuan >= 1 && x.MusteriPuan <= 5).ToList();
            if (puanli.Count > 0)
            {
                ozet += $" · ortalama {puanli.Average(x => x.MusteriPuan!.Value):0.0} ★ ({puanli.Count} puan)";
            }
        }
        RaporOzetText.Text = ozet;
    }

    private void RaporPdf_Click(object sender, RoutedEventArgs e)
    {
        // Exports what the grid shows, filters included, and falls back to the raw rows only when
        // the grid source is not a row list.
        var liste = (RaporGrid.ItemsSource as IEnumerable<OturumRaporDto>)?.ToList();
        liste ??= _raporHam;

        if (liste.Count == 0)
        {
            MessageBox.Show("Kaydedilecek rapor satırı yok. Önce Listele ile veri getirin.", "PDF Kaydet", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Raporu PDF olarak kaydet",
            Filter = "PDF dosyası (*.pdf)|*.pdf",
            FileName = $"DestekRapor_{_raporFrom:yyyyMMdd}_{_raporTo:yyyyMMdd}.pdf",
            AddExtension = true,
            DefaultExt = ".pdf",
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Passes the rows, the range, the user's name and the admin flag to the exporter; any
            // exception from writing is shown as an error.
            RaporPdfExporter.Kaydet(
                dlg.FileName,
                liste,
                _raporFrom,
                _raporTo,
                _session.AdSoyad,
                _session.IsAdmin);
            DurumText.Text = "PDF kaydedildi: " + dlg.FileName;
            MessageBox.Show("PDF kaydedildi.", "PDF Kaydet", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "PDF Kaydet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Tick handler that works like YenileAsync but skips the report, refreshes the team list
    /// silently and swallows every error, so a network drop does not open a dialog every 8 seconds.
    /// </summary>
    private async Task AutoYenileAsync()
    {
        try
        {
            var cihazlar = await _session.Api.GetServisCihazlarAsync(_session.KullaniciId);
            ServisGrid.ItemsSource = cihazlar;
            var talepler = await _session.Api.GetBekleyenTaleplerAsync();
            ApplyTalepler(talepler, notifyNew: _seededTalepler);
            _seededTalepler = true;
            var online = cihazlar.Count(c => c.Online);
            OzetText.Text = $"{online}/{cihazlar.Count} çevrimiçi · {talepler.Count} talep";
            DurumText.Text = $"Oto yenileme: {DateTime.Now:HH:mm:ss}";
            if (KullaniciPanel.Visibility == Visibility.Visible)
            {
                await KullaniciYenileAsync(sessiz: true);
            }
        }
        catch
        {
            // sessiz
        }
    }

    /// <summary>
    /// Binds the grid, then records each request id; a popup appears only when the id is new and
    /// notifyNew is true. Empty ids are skipped so they never enter the set.
    /// </summary>
    private void ApplyTalepler(IReadOnlyList<TalepDto> talepler, bool notifyNew)
    {
        TalepGrid.ItemsSource = talepler;
        foreach (var t in talepler)
        {
            if (t.TalepId == Guid.Empty)
            {
                continue;
            }

            if (_knownTalepIds.Add(t.TalepId) && notifyNew)
            {
                NotifyYeniTalep(t);
            }
        }
    }

    private void NotifyYeniTalep(TalepDto t)
    {
        // Drops a notification raised while another is still on the call stack instead of opening
        // a second popup.
        if (_talepNotifyBusy)
        {
            return;
        }

        _talepNotifyBusy = true;
        try
        {
            // The title is "Firma · PC", or the PC name alone when there is no company name.
            var baslik = string.IsNullOrWhiteSpace(t.FirmaAdi)
                ? t.PcAdi
                : $"{t.FirmaAdi} · {t.PcAdi}";
            DurumText.Text = $"Yeni talep: {baslik}";
            try
            {
                System.Media.SystemSounds.Exclamation.Play();
            }
            catch
            {
                // ses opsiyonel
            }

            // Brings the main window forward before showing the non-modal popup with the request
            // note or a default text.
            Activate();
            new TalepNotifyWindow(baslik, string.IsNullOrWhiteSpace(t.Notu) ? "Bekleyen destek talebi" : t.Notu).Show();
        }
        finally
        {
            _talepNotifyBusy = false;
        }
    }

    private async Task StartNotifyHubAsync()
    {
        try
        {
            _notifyHub = new HubClient();
            // The hub event is marshalled to the dispatcher because it touches controls and the
            // shared id set; BeginInvoke does not block the hub.
            _notifyHub.TalepYeni += t => Dispatcher.BeginInvoke(new Action(() =>
            {
                // The id is recorded here first, so the YenileAsync below and later polls see it
                // as known and do not pop up again.
                if (t.TalepId != Guid.Empty && _knownTalepIds.Add(t.TalepId))
                {
                    NotifyYeniTalep(t);
                }

                _ = YenileAsync();
            }));
            // Connects, then registers as a supporter; on any failure the error is only logged and
            // the poll still finds new requests.
            await _notifyHub.ConnectAsync(_session.Api.ApiUrl);
            await _notifyHub.RegisterDestekciAsync();
            DurumText.Text = "Talep bildirimleri açık";
        }
        catch (Exception ex)
        {
            SessionLog.Warn("Notify hub: " + ex.Message);
        }
    }

    /// <summary>Ekip üyeleri konsolu DeskLink'in uzak destek modu için agent olarak kaydeder.</summary>
    private async Task StartKonsolAgentAsync()
    {
        try
        {
            // The server prepares an agent token for this user; without a token no agent is
            // started and the server message is logged.
            var h = await _session.Api.KullaniciAgentHazirlaAsync(_session.KullaniciId);
            if (!h.Ok || string.IsNullOrWhiteSpace(h.AgentToken))
            {
                SessionLog.Warn("Ekip agent: " + h.Mesaj);
                return;
            }

            _agentHost = new KonsolAgentHost(
                _session.Api.ApiUrl,
                _session.Api.ApiKey,
                h.AgentToken,
                PromptEkipAccept);
            _agentHost.Start();
            DurumText.Text = "Ekip bağlantısı hazır";
        }
        catch (Exception ex)
        {
            SessionLog.Warn("Ekip agent: " + ex.Message);
        }
    }

    /// <summary>
    /// May be called off the UI thread; Dispatcher.Invoke blocks the caller until the modal dialog
    /// closes, and a connection is accepted only when ShowDialog returns true and Accepted is set.
    /// </summary>
    private bool PromptEkipAccept(string mesaj)
    {
        var accepted = false;
        Dispatcher.Invoke(() =>
        {
            var dlg = new ConnectionAcceptWindow(mesaj) { Owner = this };
            accepted = dlg.ShowDialog() == true && dlg.Accepted;
        });
        return accepted;
    }

    /// <summary>
    /// Shows active users only, online ones first and then by name; sessiz suppresses the error
    /// dialog for poll calls.
    /// </summary>
    private async Task KullaniciYenileAsync(bool sessiz = false)
    {
        try
        {
            var liste = await _session.Api.GetKullanicilarAsync();
            KullaniciGrid.ItemsSource = liste
                .Where(k => k.Aktif)
                .OrderByDescending(k => k.Online)
                .ThenBy(k => k.AdSoyad)
                .ToList();
        }
        catch (Exception ex)
        {
            if (!sessiz) MessageBox.Show(ex.Message, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void KullaniciBaglan_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marks the press handled so the grid does not act on it further; the target comes from
        // Tag, then DataContext, then the selected row.
        e.Handled = true;
        var hedef = (sender as FrameworkElement)?.Tag as KullaniciDto
            ?? (sender as FrameworkElement)?.DataContext as KullaniciDto
            ?? KullaniciGrid.SelectedItem as KullaniciDto;
        if (hedef == null)
        {
            return;
        }

        _ = KullaniciBaglanAsync(hedef);
    }

    private void KullaniciAdmin_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The admin check is repeated here even though the column is hidden for others.
        if (!_session.IsAdmin)
        {
            return;
        }

        var hedef = (sender as FrameworkElement)?.Tag as KullaniciDto
            ?? (sender as FrameworkElement)?.DataContext as KullaniciDto;
        if (hedef == null)
        {
            return;
        }

        _ = KullaniciAdminToggleAsync(hedef);
    }

    private async Task KullaniciAdminToggleAsync(KullaniciDto hedef)
    {
        // Blocks an admin from removing their own admin right, which could leave them locked out
        // of admin actions.
        if (hedef.Id == _session.KullaniciId && hedef.IsAdmin)
        {
            MessageBox.Show("Kendi yönetici yetkinizi kaldıramazsınız.", "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Toggles the current state, after a yes/no confirmation that names the direction of the
        // change.
        var yeni = !hedef.IsAdmin;
        if (MessageBox.Show(
                yeni
                    ? $"{hedef.AdSoyad} kullanıcısını yönetici yapmak istiyor musunuz?"
                    : $"{hedef.AdSoyad} kullanıcısının yönetici yetkisini kaldırmak istiyor musunuz?",
                "Yönetici",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _session.Api.KullaniciAdminSetAsync(hedef.Id, yeni);
            // Reloads the list so the grid shows the new admin state from the server.
            await KullaniciYenileAsync();
            DurumText.Text = yeni
                ? $"{hedef.AdSoyad} artık yönetici"
                : $"{hedef.AdSoyad} yönetici değil";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Yönetici", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task KullaniciBaglanAsync(KullaniciDto hedef)
    {
        // Connecting to oneself is refused before any server call.
        if (hedef.Id == _session.KullaniciId)
        {
            MessageBox.Show("Kendinize bağlanamazsınız.", "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Both online status and an agent token are required; the other user's console must be
        // running to provide them.
        if (!hedef.Online || string.IsNullOrWhiteSpace(hedef.AgentToken))
        {
            MessageBox.Show(
                $"{hedef.AdSoyad} şu an çevrimdışı. Karşı tarafın Destek Konsol'u açık olmalı.",
                "Kullanıcılar",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            DurumText.Text = $"Bağlanıyor: {hedef.AdSoyad}...";
            // No session id is given, so team connections are not tracked in _acikOturumIds and
            // are not part of the report clean-up.
            OpenRemote(hedef.AgentToken, hedef.AdSoyad, "Ekip", requesterName: _session.AdSoyad);
            DurumText.Text = $"Bağlantı isteği: {hedef.AdSoyad}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // The body has no other await; this keeps the async signature.
        await Task.CompletedTask;
    }

    private async void KullaniciYeni_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.IsAdmin)
        {
            MessageBox.Show("Sadece admin kullanıcı ekleyebilir.", "Kullanıcılar");
            return;
        }

        var dlg = new KullaniciEkleWindow { Owner = this };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The new user is created under the current session's firm title.
            var r = await _session.Api.KullaniciOlusturAsync(
                dlg.Kodu,
                dlg.AdSoyad,
                dlg.Sifre,
                _session.FirmaUnvani);
            if (!r.Ok)
            {
                MessageBox.Show(r.Mesaj, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await KullaniciYenileAsync();
            DurumText.Text = $"Kullanıcı eklendi: {dlg.Kodu}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kullanıcılar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ServisGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ServisGrid.SelectedItem is not CihazDto cihaz)
        {
            return;
        }

        _ = ServisBaglanWithPromptAsync(cihaz);
    }

    private void ServisGridBaglan_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // A button with no bound device falls back to the selected row.
        var cihaz = ResolveCihaz(sender) ?? ServisGrid.SelectedItem as CihazDto;
        if (cihaz == null)
        {
            return;
        }

        _ = ServisBaglanWithPromptAsync(cihaz);
    }

    private static CihazDto? ResolveCihaz(object sender)
    {
        if (sender is not FrameworkElement fe)
        {
            return null;
        }

        // Tag takes priority over DataContext.
        return fe.Tag as CihazDto ?? fe.DataContext as CihazDto;
    }

    private async Task ServisBaglanWithPromptAsync(CihazDto cihaz)
    {
        if (string.IsNullOrWhiteSpace(cihaz.BaglantiKodu))
        {
            MessageBox.Show(
                "Bu cihazda bağlantı kodu yok.",
                "Servis bağlantı",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The row is selected so the grid shows which device is being connected.
        ServisGrid.SelectedItem = cihaz;
        await ServisBaglanAsync(cihaz.BaglantiKodu, cihaz);
    }

    private async void IdBaglan_Click(object sender, RoutedEventArgs e)
    {
        var kod = IdBaglanBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(kod))
        {
            MessageBox.Show("Bağlantı ID girin.", "Bağlan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A device built on the fly: the code stands in as company name and the PC is empty, so
        // the window title is just the code.
        await ServisBaglanAsync(kod, new CihazDto { BaglantiKodu = kod, FirmaAdi = kod, PcAdi = "" });
    }

    private async Task ServisBaglanAsync(string kod, CihazDto cihaz)
    {
        // The code is trimmed again because device codes from the grid reach this method without
        // going through the text box trimming.
        kod = kod.Trim();
        if (string.IsNullOrWhiteSpace(kod))
        {
            MessageBox.Show("Bağlantı ID girin.", "Bağlan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            DurumText.Text = "Bağlanıyor...";
            // The server decides; a refusal or missing token shows its message, or a default text
            // when it gives none.
            var oturum = await _session.Api.ServisBaglanAsync(kod, "", _session.KullaniciId);
            if (!oturum.Ok || string.IsNullOrWhiteSpace(oturum.AgentToken))
            {
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(oturum.Mesaj) ? "Bağlantı reddedildi." : oturum.Mesaj,
                    "Servis bağlantı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                DurumText.Text = "Servis bağlantı başarısız";
                return;
            }

            // Passes the session id so the session is tracked while its window is open.
            OpenRemote(oturum.AgentToken, cihaz.FirmaAdi, cihaz.PcAdi, oturum.OturumId);
            DurumText.Text = $"Bağlandı: {kod}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Servis bağlantı", MessageBoxButton.OK, MessageBoxImage.Error);
            DurumText.Text = "Servis bağlantı hatası";
        }
    }

    private void TalepGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        TalepAc_Click(sender, e);
    }

    private async void TalepAc_Click(object sender, RoutedEventArgs e)
    {
        if (TalepGrid.SelectedItem is not TalepDto talep)
        {
            MessageBox.Show("Bir talep seçin.", "Talepler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // A request needs either a connection code or a device id.
            if (string.IsNullOrWhiteSpace(talep.BaglantiKodu) && (talep.CihazId == null || talep.CihazId == Guid.Empty))
            {
                MessageBox.Show("Bu talepte bağlantı ID yok.", "Talepler", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DurumText.Text = "Oturum başlatılıyor...";
            // Starts with the request's own token and switches to the session token only when a
            // session is created.
            var token = talep.AgentToken;
            var oturumId = Guid.Empty;
            if (talep.CihazId is { } cihazId && cihazId != Guid.Empty)
            {
                var oturum = await _session.Api.StartOturumAsync(_session.KullaniciId, talep.TalepId, cihazId);
                if (oturum != null && oturum.Ok && !string.IsNullOrWhiteSpace(oturum.AgentToken))
                {
                    token = oturum.AgentToken;
                    oturumId = oturum.OturumId;
                }
            }

            // When the device is known but no session was created, the user is warned that no
            // duration will be recorded, and the connection still goes ahead with the request
            // token.
            if (oturumId == Guid.Empty && talep.CihazId != null && talep.CihazId != Guid.Empty)
            {
                MessageBox.Show(
                    "Oturum kaydı oluşturulamadı. Rapor süresi yazılmaz. Sunucu güncel mi?",
                    "Talepler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                MessageBox.Show("Agent token bulunamadı. Müşteri Destek uygulaması açık mı?",
                    "Talepler", MessageBoxButton.OK, MessageBoxImage.Warning);
                DurumText.Text = "Token yok";
                return;
            }

            OpenRemote(token, talep.FirmaAdi, talep.PcAdi, oturumId);
            DurumText.Text = "Talep açıldı: " + talep.PcAdi;
            // Refreshes so the request list reflects the opened request.
            await YenileAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Talepler", MessageBoxButton.OK, MessageBoxImage.Error);
            DurumText.Text = "Talep açma hatası";
        }
    }

    private void OpenRemote(string agentToken, string firma, string pc, Guid oturumId = default, string? requesterName = null)
    {
        // Title is "firma · pc", or firma alone when pc is blank.
        var title = string.IsNullOrWhiteSpace(pc) ? firma : $"{firma} · {pc}";
        var win = new RemoteWindow(_session.Api, agentToken, title, oturumId, requesterName) { Owner = this };
        // A non-empty session id is tracked while its window is open; the Closed handler removes
        // it, after which a report refresh may end it on the server.
        if (oturumId != Guid.Empty)
        {
            _acikOturumIds.Add(oturumId);
        }

        win.Closed += (_, _) =>
        {
            if (oturumId != Guid.Empty)
            {
                _acikOturumIds.Remove(oturumId);
            }
        };
        win.Show();
        win.Activate();
    }
}
