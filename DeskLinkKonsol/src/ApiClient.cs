using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DeskLink.Shared.Models;

namespace DeskLink.Konsol;

/// <summary>DeskLink sunucusunun REST API istemcisi; girişten sonra Bearer token ile çağırır.</summary>
public sealed class ApiClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public string ApiUrl { get; }
    public string ApiKey { get; }

    public ApiClient(string apiUrl, string apiKey)
    {
        ApiUrl = apiUrl.Trim().TrimEnd('/');
        ApiKey = apiKey;
        _http = new HttpClient { BaseAddress = new Uri(ApiUrl + "/"), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    public async Task<LoginResponse> LoginAsync(string firmaUnvani, string kullaniciKodu, string sifre)
    {
        var r = await PostAsync<LoginResponse>("api/login",
            new LoginRequest { FirmaUnvani = firmaUnvani, KullaniciKodu = kullaniciKodu, Sifre = sifre });
        if (r.Ok)
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", r.Token);
        return r;
    }

    public Task<List<CihazDto>> GetServisCihazlarAsync(Guid kullaniciId) =>
        GetAsync<List<CihazDto>>($"api/servis/cihazlar?kullaniciId={kullaniciId}");

    public Task<List<TalepDto>> GetBekleyenTaleplerAsync() => GetAsync<List<TalepDto>>("api/talep/bekleyen");

    public Task<List<KullaniciDto>> GetKullanicilarAsync() => GetAsync<List<KullaniciDto>>("api/kullanici");

    /// <summary>kullaniciId null ve tumu true ⇒ herkesin oturumları (yalnız yönetici).</summary>
    public Task<List<OturumRaporDto>> GetOturumRaporAsync(Guid? kullaniciId, DateTime baslangic, DateTime bitis, bool tumu) =>
        GetAsync<List<OturumRaporDto>>(
            $"api/oturum/rapor?baslangic={baslangic:yyyy-MM-dd}&bitis={bitis:yyyy-MM-dd}&tumu={(tumu ? "true" : "false")}"
            + (kullaniciId is { } id ? $"&kullaniciId={id}" : ""));

    public Task<OturumBaslatResponse> StartOturumAsync(Guid destekKullaniciId, Guid talepId, Guid cihazId) =>
        PostAsync<OturumBaslatResponse>("api/oturum/baslat",
            new OturumBaslatRequest { DestekKullaniciId = destekKullaniciId, TalepId = talepId, CihazId = cihazId });

    public Task<OturumBaslatResponse> ServisBaglanAsync(string baglantiKodu, string sifre, Guid destekKullaniciId) =>
        PostAsync<OturumBaslatResponse>("api/servis/baglan",
            new ServisBaglanRequest { BaglantiKodu = baglantiKodu, Sifre = sifre, DestekKullaniciId = destekKullaniciId });

    public Task BitirOturumAsync(Guid oturumId) =>
        PostAsync("api/oturum/bitir", new OturumBitirRequest { OturumId = oturumId });

    public Task<KullaniciAgentHazirlaResponse> KullaniciAgentHazirlaAsync(Guid kullaniciId) =>
        PostAsync<KullaniciAgentHazirlaResponse>("api/kullanici/agent-hazirla", new KullaniciAgentHazirlaRequest { KullaniciId = kullaniciId });

    public Task<KullaniciOlusturResponse> KullaniciOlusturAsync(string kodu, string adSoyad, string sifre, string firmaUnvani) =>
        PostAsync<KullaniciOlusturResponse>("api/kullanici",
            new { Kodu = kodu, AdSoyad = adSoyad, Sifre = sifre, FirmaUnvani = firmaUnvani });

    public Task KullaniciAdminSetAsync(Guid kullaniciId, bool isAdmin) =>
        PostAsync("api/kullanici/admin", new { KullaniciId = kullaniciId, IsAdmin = isAdmin });

    private async Task<T> GetAsync<T>(string yol) => await ReadAsync<T>(await _http.GetAsync(yol));

    private async Task<T> PostAsync<T>(string yol, object govde) =>
        await ReadAsync<T>(await _http.PostAsJsonAsync(yol, govde, Json));

    /// <summary>Yanıt gövdesi olmayan POST.</summary>
    private async Task PostAsync(string yol, object govde)
    {
        using var yanit = await _http.PostAsJsonAsync(yol, govde, Json);
        await EnsureAsync(yanit);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage yanit)
    {
        using (yanit)
        {
            await EnsureAsync(yanit);
            return (await yanit.Content.ReadFromJsonAsync<T>(Json))!;
        }
    }

    /// <summary>Başarısız yanıtı sunucunun mesajıyla istisnaya çevirir.</summary>
    private static async Task EnsureAsync(HttpResponseMessage yanit)
    {
        if (yanit.IsSuccessStatusCode) return;
        var mesaj = await yanit.Content.ReadAsStringAsync();
        throw new HttpRequestException(
            string.IsNullOrWhiteSpace(mesaj) ? $"Sunucu hatası: {(int)yanit.StatusCode} {yanit.ReasonPhrase}" : mesaj,
            null, yanit.StatusCode);
    }

    public void Dispose() => _http.Dispose();
}
