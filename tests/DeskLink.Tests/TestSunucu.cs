using DeskLink.Konsol;
using DeskLink.Server;
using System.Net.Http.Json;
using DeskLink.Shared;
using DeskLink.Shared.Models;
using Microsoft.AspNetCore.Builder;

namespace DeskLink.Tests;

/// <summary>Stand-in sunucuyu süreç içinde, boş bir loopback portunda başlatır.</summary>
public sealed class TestSunucu : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Url { get; }

    private TestSunucu(WebApplication app, string url) { _app = app; Url = url; }

    public static async Task<TestSunucu> BaslatAsync()
    {
        // Port 0 lets the OS pick a free port so servers never clash; Warning level keeps test
        // output quiet.
        var app = DeskLinkSunucu.Olustur(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        // Urls is read after StartAsync, when it holds the bound port instead of 0.
        return new TestSunucu(app, app.Urls.First());
    }

    public async Task<ApiClient> GirisAsync(string kod, string sifre)
    {
        var api = new ApiClient(Url, ProductDefaults.ApiKey);
        // A seeded account that cannot log in fails the test here, at once.
        Assert.True((await api.LoginAsync("Örnek Yazılım", kod, sifre)).Ok);
        return api;
    }

    public Task<ApiClient> AdminAsync() => GirisAsync("admin", "admin123");
    public Task<ApiClient> PersonelAsync() => GirisAsync("mehmet", "mehmet123");

    /// <summary>Müşteri agent'ının talep açması.</summary>
    public async Task<TalepDto> TalepGonderAsync(TalepOlusturRequest talep)
    {
        // Only the API key is sent, with no login, as a customer agent opens a talep.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-Api-Key", ProductDefaults.ApiKey);
        var yanit = await http.PostAsJsonAsync(Url + "/api/talep", talep);
        yanit.EnsureSuccessStatusCode();
        // A failed status throws first, so the null-forgiving read only sees a successful body.
        return (await yanit.Content.ReadFromJsonAsync<TalepDto>())!;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
