using System.Net;
using DeskLink.Konsol;
using DeskLink.Shared;
using DeskLink.Shared.Models;

namespace DeskLink.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Must equal the BaglantiKodu of the one service device a fresh server lists; a talep sent
    /// with it gets that device's CihazId.
    /// </summary>
    private const string ServisKodu = "482913657";

    [Fact]
    public async Task Giris_DogruBilgiyleAcilirYanlisParolaylaReddedilir()
    {
        await using var s = await TestSunucu.BaslatAsync();
        // The base URL has a trailing slash here and none elsewhere, so both forms must reach the
        // same endpoints.
        using var api = new ApiClient(s.Url + "/", ProductDefaults.ApiKey);

        var hatali = await api.LoginAsync("Örnek Yazılım", "admin", "yanlis");
        Assert.False(hatali.Ok);
        Assert.NotEmpty(hatali.Mesaj);
        // A failed login leaves the client unauthenticated, so a protected call throws rather than
        // returning an empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetBekleyenTaleplerAsync());

        // Firm name and user code differ in case from the first try, so login must match them
        // case-insensitively.
        var giris = await api.LoginAsync("örnek yazılım", "ADMIN", "admin123");
        Assert.True(giris.Ok);
        Assert.True(giris.IsAdmin);
        Assert.Equal("Ayşe Yılmaz", giris.AdSoyad);
        Assert.Empty(await api.GetBekleyenTaleplerAsync());
    }

    [Fact]
    public async Task YanlisApiAnahtari_401Verir()
    {
        await using var s = await TestSunucu.BaslatAsync();
        // The credentials are right and only the key is wrong; that alone must throw with 401, not
        // return a failed login.
        using var api = new ApiClient(s.Url, "baska-anahtar");
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync("Örnek Yazılım", "admin", "admin123"));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    [Fact]
    public async Task Talep_OturumBaslayincaBeklemedenCikar()
    {
        await using var s = await TestSunucu.BaslatAsync();
        using var api = await s.PersonelAsync();
        // A fresh server has exactly one service device.
        var cihaz = (await api.GetServisCihazlarAsync(Guid.Empty)).Single();

        var gonderilen = await s.TalepGonderAsync(new TalepOlusturRequest
        {
            BaglantiKodu = ServisKodu, FirmaAdi = "Deniz Lojistik", PcAdi = "SERVIS-01", Notu = "Yazıcı çalışmıyor"
        });
        var talep = Assert.Single(await api.GetBekleyenTaleplerAsync());
        Assert.Equal(gonderilen.TalepId, talep.TalepId);
        Assert.Equal(cihaz.CihazId, talep.CihazId);
        Assert.Equal("Yazıcı çalışmıyor", talep.Notu);

        // The talep must leave the pending list as soon as the session starts, with no wait or
        // poll.
        var oturum = await api.StartOturumAsync(Guid.Empty, talep.TalepId, talep.CihazId!.Value);
        Assert.True(oturum.Ok);
        Assert.Equal(cihaz.AgentToken, oturum.AgentToken);
        Assert.Empty(await api.GetBekleyenTaleplerAsync());
    }

    [Fact]
    public async Task ServisCihazi_ListelenirBilinmeyenVeCevrimdisiIdReddedilir()
    {
        await using var s = await TestSunucu.BaslatAsync();
        using var api = await s.PersonelAsync();
        var giris = await api.LoginAsync("Örnek Yazılım", "mehmet", "mehmet123");

        var cihaz = Assert.Single(await api.GetServisCihazlarAsync(giris.KullaniciId));
        Assert.Equal(ServisKodu, cihaz.BaglantiKodu);
        // No agent is connected here, so the device is offline and the known code must fail with
        // the offline message, not the unknown-device one.
        Assert.False(cihaz.Online);

        var bilinmeyen = await api.ServisBaglanAsync("000000000", "", giris.KullaniciId);
        Assert.False(bilinmeyen.Ok);
        Assert.Contains("cihaz yok", bilinmeyen.Mesaj);
        var cevrimdisi = await api.ServisBaglanAsync(ServisKodu, "", giris.KullaniciId);
        Assert.False(cevrimdisi.Ok);
        Assert.Contains("çevrimdışı", cevrimdisi.Mesaj);
    }

    [Fact]
    public async Task Rapor_KapananOturumSureyleTarihAraligindaGorunurTumuYalnizYoneticiye()
    {
        await using var s = await TestSunucu.BaslatAsync();
        using var admin = await s.AdminAsync();
        using var personel = await s.PersonelAsync();
        var cihazId = (await personel.GetServisCihazlarAsync(Guid.Empty)).Single().CihazId;
        // The admin opens a session too, so the admin's full report has 2 rows while personel sees
        // only its own.
        await admin.StartOturumAsync(Guid.Empty, Guid.Empty, cihazId);
        var oturum = await personel.StartOturumAsync(Guid.Empty, Guid.Empty, cihazId);
        // With bugun as both start and end, the end day of a range is inclusive.
        var bugun = DateTime.Today;

        var acik = Assert.Single(await personel.GetOturumRaporAsync(null, bugun, bugun, false));
        Assert.Null(acik.Bitis);
        await personel.BitirOturumAsync(oturum.OturumId);

        var satir = Assert.Single(await personel.GetOturumRaporAsync(null, bugun.AddDays(-3), bugun, true));
        Assert.Equal(oturum.OturumId, satir.OturumId);
        Assert.NotNull(satir.Bitis);
        // A session ended at once must still report 1 minute, not 0.
        Assert.Equal(1, satir.SureDakika);
        Assert.Equal("1 dk", satir.SureText);
        Assert.Equal("Tamamlandı", satir.Durum);
        // A range ending yesterday must leave out today's session.
        Assert.Empty(await personel.GetOturumRaporAsync(null, bugun.AddDays(-3), bugun.AddDays(-1), false));
        Assert.Equal(2, (await admin.GetOturumRaporAsync(null, bugun, bugun, true)).Count);
        // Filtering by the personel's DestekKullaniciId leaves one of the two sessions.
        Assert.Equal(oturum.OturumId, Assert.Single(await admin.GetOturumRaporAsync(satir.DestekKullaniciId, bugun, bugun, false)).OturumId);
        // Ending an unknown OturumId throws instead of passing quietly.
        await Assert.ThrowsAsync<HttpRequestException>(() => personel.BitirOturumAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Ekip_YoneticiKullaniciEklerVeYetkiVerir()
    {
        await using var s = await TestSunucu.BaslatAsync();
        using var admin = await s.AdminAsync();
        using var personel = await s.PersonelAsync();

        var yeni = await admin.KullaniciOlusturAsync("zeynep", "Zeynep Kaya", "zeynep123", "Örnek Yazılım");
        Assert.True(yeni.Ok);
        // The code differs from the first user's only in case, so it counts as a duplicate.
        var tekrar = await admin.KullaniciOlusturAsync("Zeynep", "Başka", "1234", "Örnek Yazılım");
        Assert.False(tekrar.Ok);
        Assert.NotEmpty(tekrar.Mesaj);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => personel.KullaniciOlusturAsync("ali", "Ali", "1234", ""));
        // The server's refusal text must reach the exception message.
        Assert.Contains("yönetici", ex.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => personel.KullaniciAdminSetAsync(yeni.Id!.Value, true));

        await admin.KullaniciAdminSetAsync(yeni.Id!.Value, true);
        var zeynep = (await personel.GetKullanicilarAsync()).Single(k => k.Id == yeni.Id);
        Assert.True(zeynep.IsAdmin);
        // A new client logs in as the new user to show the admin flag is stored, not just reported
        // back.
        using var yeniApi = new ApiClient(s.Url, ProductDefaults.ApiKey);
        Assert.True((await yeniApi.LoginAsync("Örnek Yazılım", "zeynep", "zeynep123")).IsAdmin);
    }

    [Fact]
    public async Task AgentToken_BirKezUretilirVeSaklanir()
    {
        await using var s = await TestSunucu.BaslatAsync();
        using var api = await s.PersonelAsync();
        var id = (await api.LoginAsync("Örnek Yazılım", "mehmet", "mehmet123")).KullaniciId;

        var ilk = await api.KullaniciAgentHazirlaAsync(id);
        Assert.True(ilk.Ok);
        Assert.NotEmpty(ilk.AgentToken);
        // A second call returns the same token rather than a new one.
        Assert.Equal(ilk.AgentToken, (await api.KullaniciAgentHazirlaAsync(id)).AgentToken);
    }
}
