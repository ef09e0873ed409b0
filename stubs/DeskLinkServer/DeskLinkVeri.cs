// Stand-in for the DeskLink server: its in-memory data, started from seed.json.
using System.Security.Cryptography;
using System.Text.Json;
using DeskLink.Shared.Models;

namespace DeskLink.Server;

public sealed class Kullanici
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FirmaUnvani { get; set; } = "";
    public string Kodu { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string Sifre { get; set; } = "";
    public bool Aktif { get; set; } = true;
    public bool IsAdmin { get; set; }
    public string? AgentToken { get; set; }
}

public sealed class Cihaz
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string AgentToken { get; set; } = DeskLinkVeri.YeniToken();
    public string BaglantiKodu { get; set; } = "";
    public string? BaglantiSifre { get; set; }
    public bool IsServis { get; set; }
    public DateTime? SonGorulme { get; set; }
}

public sealed class DeskLinkVeri
{
    public const string Acik = "Açık";
    public const string Tamamlandi = "Tamamlandı";
    private const string Bekliyor = "Bekliyor";

    private readonly object _kilit = new();
    public List<Kullanici> Kullanicilar { get; set; } = new();
    public List<Cihaz> Cihazlar { get; set; } = new();
    private readonly List<TalepDto> _talepler = new();
    private readonly List<OturumRaporDto> _oturumlar = new();
    private readonly Dictionary<string, Guid> _girisler = new();
    // agentToken → agent bağlantısı; viewerId → izlediği agent ve onay durumu
    private readonly Dictionary<string, string> _agentlar = new();
    private readonly Dictionary<string, (string AgentToken, bool Kabul)> _izleyiciler = new();

    public static DeskLinkVeri Yukle(string yol) =>
        JsonSerializer.Deserialize<DeskLinkVeri>(File.ReadAllText(yol), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public static string YeniToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public LoginResponse Giris(LoginRequest r)
    {
        lock (_kilit)
        {
            var k = Kullanicilar.FirstOrDefault(x =>
                string.Equals(x.FirmaUnvani, r.FirmaUnvani.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Kodu, r.KullaniciKodu.Trim(), StringComparison.OrdinalIgnoreCase) &&
                x.Sifre == r.Sifre);
            if (k is null) return new LoginResponse { Mesaj = "Firma, kullanıcı adı veya şifre hatalı." };
            if (!k.Aktif) return new LoginResponse { Mesaj = "Kullanıcı pasif." };
            var token = YeniToken();
            _girisler[token] = k.Id;
            return new LoginResponse
            {
                Ok = true, KullaniciId = k.Id, AdSoyad = k.AdSoyad, Token = token,
                KullaniciKodu = k.Kodu, FirmaUnvani = k.FirmaUnvani, IsAdmin = k.IsAdmin
            };
        }
    }

    public Kullanici? Oturumdaki(string authorization)
    {
        lock (_kilit)
        {
            var token = authorization.StartsWith("Bearer ") ? authorization[7..] : "";
            return _girisler.TryGetValue(token, out var id) ? Kullanicilar.FirstOrDefault(x => x.Id == id && x.Aktif) : null;
        }
    }

    public List<CihazDto> ServisCihazlari()
    {
        lock (_kilit)
            return Cihazlar.Where(c => c.IsServis).Select(c => new CihazDto
            {
                CihazId = c.Id, FirmaAdi = c.FirmaAdi, PcAdi = c.PcAdi, AgentToken = c.AgentToken,
                BaglantiKodu = c.BaglantiKodu, SonGorulme = c.SonGorulme, IsServis = true,
                Online = _agentlar.ContainsKey(c.AgentToken)
            }).ToList();
    }

    public List<TalepDto> BekleyenTalepler()
    {
        lock (_kilit) return _talepler.Where(t => t.Durum == Bekliyor).OrderBy(t => t.TalepTarihi).ToList();
    }

    public TalepDto TalepOlustur(TalepOlusturRequest r)
    {
        lock (_kilit)
        {
            var c = Cihazlar.FirstOrDefault(x =>
                (!string.IsNullOrEmpty(r.AgentToken) && x.AgentToken == r.AgentToken) || x.Id == r.CihazId ||
                (!string.IsNullOrEmpty(r.BaglantiKodu) && x.BaglantiKodu == r.BaglantiKodu));
            var t = new TalepDto
            {
                TalepId = Guid.NewGuid(), CihazId = c?.Id, AgentToken = c?.AgentToken,
                FirmaAdi = r.FirmaAdi, PcAdi = r.PcAdi, Notu = r.Notu ?? "", Durum = Bekliyor,
                TalepTarihi = DateTime.UtcNow, BaglantiKodu = c?.BaglantiKodu ?? r.BaglantiKodu ?? ""
            };
            _talepler.Add(t);
            return t;
        }
    }

    public OturumBaslatResponse OturumBaslat(Kullanici ben, OturumBaslatRequest r)
    {
        lock (_kilit)
        {
            var c = Cihazlar.FirstOrDefault(x => x.Id == r.CihazId);
            if (c is null) return new OturumBaslatResponse { Mesaj = "Cihaz bulunamadı." };
            var t = _talepler.FirstOrDefault(x => x.TalepId == r.TalepId);
            if (t is not null) t.Durum = "Açıldı";
            return OturumAc(ben, c);
        }
    }

    public OturumBaslatResponse ServisBaglan(Kullanici ben, ServisBaglanRequest r)
    {
        lock (_kilit)
        {
            var c = Cihazlar.FirstOrDefault(x => x.BaglantiKodu == r.BaglantiKodu.Trim());
            if (c is null) return new OturumBaslatResponse { Mesaj = "Bu ID ile kayıtlı cihaz yok." };
            if (!_agentlar.ContainsKey(c.AgentToken)) return new OturumBaslatResponse { Mesaj = "Cihaz çevrimdışı." };
            // Tanınan destek kullanıcısı parolasız girer; diğerleri cihazın bağlantı parolasını verir.
            if (!Kullanicilar.Any(x => x.Id == r.DestekKullaniciId && x.Aktif) && r.Sifre != c.BaglantiSifre)
                return new OturumBaslatResponse { Mesaj = "Bağlantı parolası hatalı." };
            return OturumAc(ben, c);
        }
    }

    private OturumBaslatResponse OturumAc(Kullanici ben, Cihaz c)
    {
        var o = new OturumRaporDto
        {
            OturumId = Guid.NewGuid(), DestekKullaniciId = ben.Id, KullaniciAdi = ben.AdSoyad,
            KullaniciKodu = ben.Kodu, FirmaAdi = c.FirmaAdi, PcAdi = c.PcAdi, Baslangic = DateTime.Now, Durum = Acik
        };
        _oturumlar.Add(o);
        return new OturumBaslatResponse { Ok = true, OturumId = o.OturumId, AgentToken = c.AgentToken };
    }

    public bool OturumBitir(Guid oturumId)
    {
        lock (_kilit)
        {
            var o = _oturumlar.FirstOrDefault(x => x.OturumId == oturumId);
            if (o is null) return false;
            if (o.Bitis is not null) return true;
            o.Bitis = DateTime.Now;
            // Başlamış her dakika sayılır.
            o.SureDakika = (int)Math.Ceiling((o.Bitis.Value - o.Baslangic).TotalMinutes);
            o.SureText = o.SureDakika >= 60 ? $"{o.SureDakika / 60} sa {o.SureDakika % 60} dk" : $"{o.SureDakika} dk";
            o.Durum = Tamamlandi;
            return true;
        }
    }

    public List<OturumRaporDto> Rapor(Kullanici ben, Guid? kullaniciId, DateTime baslangic, DateTime bitis, bool tumu)
    {
        lock (_kilit)
        {
            var firma = Kullanicilar.Where(k => k.FirmaUnvani == ben.FirmaUnvani).Select(k => k.Id).ToHashSet();
            var q = _oturumlar.Where(o => firma.Contains(o.DestekKullaniciId)
                && o.Baslangic.Date >= baslangic.Date && o.Baslangic.Date <= bitis.Date);
            // Herkesin kayıtları yalnızca yöneticiye; yönetici olmayan hep kendi kayıtlarını alır.
            if (!(tumu && ben.IsAdmin))
            {
                var id = ben.IsAdmin ? kullaniciId ?? ben.Id : ben.Id;
                q = q.Where(o => o.DestekKullaniciId == id);
            }
            return q.OrderByDescending(o => o.Baslangic).ToList();
        }
    }

    public List<KullaniciDto> FirmaKullanicilari(Kullanici ben)
    {
        lock (_kilit)
            return Kullanicilar.Where(k => k.FirmaUnvani == ben.FirmaUnvani).Select(k =>
            {
                var online = k.AgentToken is not null && _agentlar.ContainsKey(k.AgentToken);
                return new KullaniciDto
                {
                    Id = k.Id, Kodu = k.Kodu, AdSoyad = k.AdSoyad, FirmaUnvani = k.FirmaUnvani, Aktif = k.Aktif,
                    IsAdmin = k.IsAdmin, Online = online, AgentToken = online ? k.AgentToken : null,
                    SonGorulme = Cihazlar.FirstOrDefault(c => c.AgentToken == k.AgentToken)?.SonGorulme
                };
            }).ToList();
    }

    public KullaniciOlusturResponse KullaniciOlustur(Kullanici ben, string kodu, string adSoyad, string sifre)
    {
        lock (_kilit)
        {
            kodu = kodu.Trim();
            if (Kullanicilar.Any(k => k.FirmaUnvani == ben.FirmaUnvani && string.Equals(k.Kodu, kodu, StringComparison.OrdinalIgnoreCase)))
                return new KullaniciOlusturResponse { Mesaj = $"'{kodu}' kodu bu firmada kullanılıyor." };
            var k = new Kullanici { FirmaUnvani = ben.FirmaUnvani, Kodu = kodu, AdSoyad = adSoyad.Trim(), Sifre = sifre };
            Kullanicilar.Add(k);
            return new KullaniciOlusturResponse { Ok = true, Id = k.Id };
        }
    }

    public bool AdminAyarla(Kullanici ben, Guid kullaniciId, bool isAdmin)
    {
        lock (_kilit)
        {
            var k = Kullanicilar.FirstOrDefault(x => x.Id == kullaniciId && x.FirmaUnvani == ben.FirmaUnvani);
            if (k is null) return false;
            k.IsAdmin = isAdmin;
            return true;
        }
    }

    public KullaniciAgentHazirlaResponse AgentHazirla(Kullanici ben, Guid kullaniciId)
    {
        lock (_kilit)
        {
            var k = Kullanicilar.FirstOrDefault(x => x.Id == kullaniciId && x.FirmaUnvani == ben.FirmaUnvani);
            if (k is null) return new KullaniciAgentHazirlaResponse { Mesaj = "Kullanıcı bulunamadı." };
            k.AgentToken ??= YeniToken();
            return new KullaniciAgentHazirlaResponse { Ok = true, AgentToken = k.AgentToken };
        }
    }

    // ==== hub ====

    public AgentKayitResponse AgentKaydet(AgentKayitRequest r, string baglanti)
    {
        lock (_kilit)
        {
            var token = string.IsNullOrWhiteSpace(r.AgentToken) ? YeniToken() : r.AgentToken;
            var c = Cihazlar.FirstOrDefault(x => x.AgentToken == token);
            if (c is null)
            {
                // Bağlantı kodu bir kez verilir ve saklanır.
                var kod = r.BaglantiKodu;
                while (string.IsNullOrWhiteSpace(kod) || Cihazlar.Any(x => x.BaglantiKodu == kod))
                    kod = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
                c = new Cihaz { AgentToken = token, BaglantiKodu = kod };
                Cihazlar.Add(c);
            }
            c.FirmaAdi = r.FirmaAdi;
            c.CariKod = r.CariKod;
            c.PcAdi = r.PcAdi;
            c.IsServis = r.IsServis;
            c.SonGorulme = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(r.BaglantiSifre)) c.BaglantiSifre = r.BaglantiSifre;
            _agentlar[token] = baglanti;
            return new AgentKayitResponse { Ok = true, CihazId = c.Id, AgentToken = token, BaglantiKodu = c.BaglantiKodu };
        }
    }

    /// <summary>İzleyiciyi agent'a bağlar; agent çevrimdışıysa null.</summary>
    public string? IzleyiciEkle(string viewerId, string agentToken)
    {
        lock (_kilit)
        {
            if (!_agentlar.TryGetValue(agentToken, out var agent)) return null;
            _izleyiciler[viewerId] = (agentToken, false);
            return agent;
        }
    }

    /// <summary>Yalnızca izleyicinin istediği agent yanıt verebilir.</summary>
    public bool Yanitla(string viewerId, string agent, bool kabul)
    {
        lock (_kilit)
        {
            if (!_izleyiciler.TryGetValue(viewerId, out var i) || _agentlar.GetValueOrDefault(i.AgentToken) != agent) return false;
            if (kabul) _izleyiciler[viewerId] = (i.AgentToken, true);
            else _izleyiciler.Remove(viewerId);
            return true;
        }
    }

    /// <summary>İzleyiciyi kabul etmiş agent'ın bağlantısı; yoksa null.</summary>
    public string? KabulEdenAgent(string viewerId)
    {
        lock (_kilit)
            return _izleyiciler.TryGetValue(viewerId, out var i) && i.Kabul ? _agentlar.GetValueOrDefault(i.AgentToken) : null;
    }

    public string? IzleyiciCikar(string viewerId)
    {
        lock (_kilit)
            return _izleyiciler.Remove(viewerId, out var i) ? _agentlar.GetValueOrDefault(i.AgentToken) : null;
    }

    public void AgentKoptu(string baglanti)
    {
        lock (_kilit)
            foreach (var token in _agentlar.Where(x => x.Value == baglanti).Select(x => x.Key).ToList())
            {
                _agentlar.Remove(token);
                var c = Cihazlar.FirstOrDefault(x => x.AgentToken == token);
                if (c is not null) c.SonGorulme = DateTime.UtcNow;
            }
    }
}
