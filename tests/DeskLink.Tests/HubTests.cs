using DeskLink.Agent;
using DeskLink.Konsol;
using DeskLink.Shared;
using DeskLink.Shared.Media;
using DeskLink.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeskLink.Tests;

// Statik AcceptPromptHandler ve InputInjector kaydı paylaşıldığından testler sırayla çalışır.
public class HubTests
{
    /// <summary>
    /// Upper limit for every wait in this class.
    /// </summary>
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Polls every 100 ms until kosul gives non-null; after Sure (15 s, about 150 polls) it throws
    /// TimeoutException.
    /// </summary>
    private static async Task<T> BekleAsync<T>(Func<Task<T?>> kosul) where T : class
    {
        var son = DateTime.UtcNow + Sure;
        while (DateTime.UtcNow < son)
        {
            if (await kosul() is { } sonuc) return sonuc;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    /// <summary>Kullanıcının konsol agent'ını başlatır ve çevrimiçi olmasını bekler.</summary>
    private static async Task<(KonsolAgentHost Host, string Token)> AgentBaslatAsync(TestSunucu s, ApiClient api, Func<string, bool> onay)
    {
        var kullanicilar = await api.GetKullanicilarAsync();
        var ben = kullanicilar.Single(k => k.Kodu == "mehmet");
        var h = await api.KullaniciAgentHazirlaAsync(ben.Id);
        var host = new KonsolAgentHost(s.Url, ProductDefaults.ApiKey, h.AgentToken, onay);
        host.Start();
        // The agent counts as started only once the server lists the user Online.
        await BekleAsync(async () => (await api.GetKullanicilarAsync()).SingleOrDefault(k => k.Id == ben.Id && k.Online));
        return (host, h.AgentToken);
    }

    [Fact]
    public async Task TalepYeni_KayitliMasayaBirKezGelir()
    {
        await using var s = await TestSunucu.BaslatAsync();
        await using var hub = new HubClient();
        var gelenler = new List<TalepDto>();
        hub.TalepYeni += t => { lock (gelenler) gelenler.Add(t); };
        await hub.ConnectAsync(s.Url);
        await hub.RegisterDestekciAsync();

        var talep = await s.TalepGonderAsync(new TalepOlusturRequest { FirmaAdi = "Deniz Lojistik", PcAdi = "KASA-2", Notu = "Acil" });
        await BekleAsync(() => Task.FromResult(gelenler.Count > 0 ? gelenler : null));
        // Extra time so a duplicate TalepYeni would arrive before Assert.Single checks.
        await Task.Delay(300);
        Assert.Equal(talep.TalepId, Assert.Single(gelenler).TalepId);
    }

    [Fact]
    public async Task KonsolAgent_KullaniciyiTokeniylaCevrimiciYapar()
    {
        await using var s = await TestSunucu.BaslatAsync();
        using var admin = await s.AdminAsync();
        var (host, token) = await AgentBaslatAsync(s, await s.PersonelAsync(), _ => true);
        await using (host)
        {
            var mehmet = (await admin.GetKullanicilarAsync()).Single(k => k.Kodu == "mehmet");
            Assert.True(mehmet.Online);
            Assert.Equal(token, mehmet.AgentToken);
        }
        // Disposing the host must take the user offline once the server sees the disconnect.
        await BekleAsync(async () => (await admin.GetKullanicilarAsync()).SingleOrDefault(k => k.Kodu == "mehmet" && !k.Online));
    }

    [Fact]
    public async Task Oturum_OnaylanincaKarelerGelirGirdiUygulanirAyrilincaDurur()
    {
        await using var s = await TestSunucu.BaslatAsync();
        var sorular = new List<string>();
        var (host, token) = await AgentBaslatAsync(s, await s.PersonelAsync(), m => { sorular.Add(m); return true; });
        await using var agentHost = host;
        await using var izleyici = new HubClient();
        var yanit = new TaskCompletionSource<bool>();
        var kareler = new List<byte[]>();
        izleyici.OturumYanit += (ok, _) => yanit.TrySetResult(ok);
        izleyici.Frame += p => { lock (kareler) kareler.Add(p); };
        await izleyici.ConnectAsync(s.Url);

        await izleyici.JoinSessionAsync(token, "Ayşe Yılmaz");
        Assert.True(await yanit.Task.WaitAsync(Sure));
        // onay was asked exactly once, and its message names the requester.
        Assert.Contains("Ayşe Yılmaz", Assert.Single(sorular));
        var kare = await BekleAsync(() => Task.FromResult(kareler.FirstOrDefault()));
        Assert.True(MediaPacket.TryUnpack(kare, out var codec, out var keyframe, out var w, out _, out var jpeg));
        Assert.Equal(MediaPacket.CodecJpeg, codec);
        Assert.True(keyframe && w > 0);
        // 0xFF 0xD8 is the JPEG start-of-image marker, so the payload is real JPEG data.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2].ToArray());

        // Uygulananlar is static and shared by all tests, so it is cleared before this send.
        InputInjector.Uygulananlar.Clear();
        await izleyici.SendInputAsync(token, new RemoteInputEvent { Kind = RemoteInputKinds.MouseDown, X = 10, Y = 20, Button = RemoteMouseButtons.Right });
        var girdi = await BekleAsync(() => Task.FromResult(InputInjector.Uygulananlar.FirstOrDefault()));
        Assert.Equal((RemoteInputKinds.MouseDown, 10, 20, RemoteMouseButtons.Right), (girdi.Kind, girdi.X, girdi.Y, girdi.Button));

        await izleyici.LeaveSessionAsync(token);
        // Let frames already in flight arrive, then count; none may come in the next 800 ms.
        await Task.Delay(600);
        int sayi;
        lock (kareler) sayi = kareler.Count;
        await Task.Delay(800);
        Assert.Equal(sayi, kareler.Count);
    }

    [Fact]
    public async Task Oturum_ReddedilinceIzleyiciyeSoylenirKareGelmez()
    {
        await using var s = await TestSunucu.BaslatAsync();
        var (host, token) = await AgentBaslatAsync(s, await s.PersonelAsync(), _ => false);
        await using var agentHost = host;
        await using var izleyici = new HubClient();
        var yanit = new TaskCompletionSource<(bool, string)>();
        var kare = 0;
        izleyici.OturumYanit += (ok, m) => yanit.TrySetResult((ok, m));
        // Interlocked because Frame handlers can run on another thread than the asserting one.
        izleyici.Frame += _ => Interlocked.Increment(ref kare);
        await izleyici.ConnectAsync(s.Url);

        await izleyici.JoinSessionAsync(token, "Ayşe Yılmaz");
        var (kabul, mesaj) = await yanit.Task.WaitAsync(Sure);
        Assert.False(kabul);
        Assert.Contains("reddedildi", mesaj);
        InputInjector.Uygulananlar.Clear();
        // Input after a refused join must be dropped: nothing applied and no frame sent.
        await izleyici.SendInputAsync(token, new RemoteInputEvent { Kind = RemoteInputKinds.KeyDown, Key = 0x41 });
        await Task.Delay(700);
        Assert.Equal(0, kare);
        Assert.Empty(InputInjector.Uygulananlar);
    }

    [Fact]
    public async Task ServisAgent_SorulmadanKabulEderServisBaglanTokeniVerir()
    {
        await using var s = await TestSunucu.BaslatAsync();
        using var api = await s.PersonelAsync();
        var cihaz = (await api.GetServisCihazlarAsync(Guid.Empty)).Single();
        var cfg = new AgentConfig { ApiUrl = s.Url, ApiKey = ProductDefaults.ApiKey, FirmaAdi = "Deniz Lojistik", CariKod = "C001", IsServis = true };
        await using var agent = new DestekHubClient(cfg, NullLogger<DestekHubClient>.Instance);
        // A null handler leaves no prompt, so the service agent accepts without asking; set here
        // because it is static and shared.
        DestekHubClient.AcceptPromptHandler = null;
        await agent.ConnectAsync(cihaz.AgentToken, CancellationToken.None);

        Assert.True(agent.IsConnected);
        Assert.True((await api.GetServisCihazlarAsync(Guid.Empty)).Single().Online);
        var kim = (await api.GetKullanicilarAsync()).Single(k => k.Kodu == "mehmet").Id;
        var oturum = await api.ServisBaglanAsync(cihaz.BaglantiKodu, "", kim);
        Assert.True(oturum.Ok);
        Assert.Equal(cihaz.AgentToken, oturum.AgentToken);
        // With Guid.Empty as user the second argument decides: a wrong one fails, the right one
        // succeeds; with a real user id an empty one was enough.
        Assert.False((await api.ServisBaglanAsync(cihaz.BaglantiKodu, "yanlis", Guid.Empty)).Ok);
        Assert.True((await api.ServisBaglanAsync(cihaz.BaglantiKodu, "servis42", Guid.Empty)).Ok);

        await using var izleyici = new HubClient();
        var yanit = new TaskCompletionSource<bool>();
        izleyici.OturumYanit += (ok, _) => yanit.TrySetResult(ok);
        await izleyici.ConnectAsync(s.Url);
        // A null requester name is allowed.
        await izleyici.JoinSessionAsync(oturum.AgentToken, null);
        Assert.True(await yanit.Task.WaitAsync(Sure));
    }
}
