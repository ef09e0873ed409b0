// Stand-in for the DeskLink server: REST endpoints and hub.
using DeskLink.Shared;
using DeskLink.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace DeskLink.Server;

public sealed record KullaniciOlusturIstek(string Kodu, string AdSoyad, string Sifre, string FirmaUnvani);
public sealed record KullaniciAdminIstek(Guid KullaniciId, bool IsAdmin);

public static class DeskLinkSunucu
{
    public static WebApplication Olustur(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var veri = DeskLinkVeri.Yukle(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(veri);
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers["X-Api-Key"] != ProductDefaults.ApiKey)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.MapHub<DestekHub>("/hub");

        var api = app.MapGroup("/api");
        api.MapPost("/login", (LoginRequest r) => veri.Giris(r));
        api.MapPost("/talep", async (TalepOlusturRequest r, IHubContext<DestekHub> hub) =>
        {
            var t = veri.TalepOlustur(r);
            await hub.Clients.Group(DestekHub.DestekGrubu).SendAsync("TalepYeni", t);
            return t;
        });

        // Masa uçları: girişte verilen token gerekir.
        var masa = api.MapGroup("").AddEndpointFilter(async (c, next) =>
        {
            var k = veri.Oturumdaki(c.HttpContext.Request.Headers.Authorization.ToString());
            if (k is null) return Results.Unauthorized();
            c.HttpContext.Items[typeof(Kullanici)] = k;
            return await next(c);
        });
        static Kullanici Ben(HttpContext c) => (Kullanici)c.Items[typeof(Kullanici)]!;
        var yetkiYok = Results.Text("Bu işlem için yönetici yetkisi gerekir.", statusCode: StatusCodes.Status403Forbidden);

        masa.MapGet("/servis/cihazlar", () => veri.ServisCihazlari());
        masa.MapGet("/talep/bekleyen", () => veri.BekleyenTalepler());
        masa.MapPost("/oturum/baslat", (HttpContext c, OturumBaslatRequest r) => veri.OturumBaslat(Ben(c), r));
        masa.MapPost("/servis/baglan", (HttpContext c, ServisBaglanRequest r) => veri.ServisBaglan(Ben(c), r));
        masa.MapPost("/oturum/bitir", (OturumBitirRequest r) =>
            veri.OturumBitir(r.OturumId) ? Results.Ok() : Results.Text("Oturum bulunamadı.", statusCode: StatusCodes.Status404NotFound));
        masa.MapGet("/oturum/rapor", (HttpContext c, Guid? kullaniciId, DateTime baslangic, DateTime bitis, bool? tumu) =>
            veri.Rapor(Ben(c), kullaniciId, baslangic, bitis, tumu == true));
        masa.MapGet("/kullanici", (HttpContext c) => veri.FirmaKullanicilari(Ben(c)));
        masa.MapPost("/kullanici", (HttpContext c, KullaniciOlusturIstek r) =>
            Ben(c).IsAdmin ? Results.Ok(veri.KullaniciOlustur(Ben(c), r.Kodu, r.AdSoyad, r.Sifre)) : yetkiYok);
        masa.MapPost("/kullanici/admin", (HttpContext c, KullaniciAdminIstek r) =>
            !Ben(c).IsAdmin ? yetkiYok
            : veri.AdminAyarla(Ben(c), r.KullaniciId, r.IsAdmin) ? Results.Ok()
            : Results.Text("Kullanıcı bulunamadı.", statusCode: StatusCodes.Status404NotFound));
        masa.MapPost("/kullanici/agent-hazirla", (HttpContext c, KullaniciAgentHazirlaRequest r) => veri.AgentHazirla(Ben(c), r.KullaniciId));
        return app;
    }
}
