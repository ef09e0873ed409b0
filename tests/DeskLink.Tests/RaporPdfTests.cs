using DeskLink.Konsol;
using DeskLink.Shared.Models;
using UglyToad.PdfPig;

namespace DeskLink.Tests;

public class RaporPdfTests
{
    /// <summary>
    /// Each row lasts 5 minutes, so n rows total 5n: 2 rows give 10 dk, 60 give 300 dk. Turkish
    /// letters check that the PDF font keeps them.
    /// </summary>
    private static List<OturumRaporDto> Satirlar(int adet) => Enumerable.Range(1, adet).Select(i => new OturumRaporDto
    {
        FirmaAdi = $"Şişli Gıda {i}", PcAdi = "KASA-İ", KullaniciAdi = "Ayşe Yılmaz", Durum = "Tamamlandı",
        Bitis = new DateTime(2026, 12, 1, 10, 30, 0), SureDakika = 5, MusteriPuan = 4, MusteriYorum = "Çok iyi"
    }).ToList();

    private static string Yazdir(List<OturumRaporDto> satirlar, bool isAdmin, out int sayfa)
    {
        // A unique temp name keeps runs apart; finally deletes the file even if reading fails.
        var yol = Path.Combine(Path.GetTempPath(), $"rapor-{Guid.NewGuid():N}.pdf");
        try
        {
            RaporPdfExporter.Kaydet(yol, satirlar, new DateTime(2026, 11, 1), new DateTime(2026, 12, 1), "Ayşe Yılmaz", isAdmin);
            using var pdf = PdfDocument.Open(yol);
            sayfa = pdf.NumberOfPages;
            // Words are joined with single spaces, so asserts match phrases regardless of where
            // they sit on the page.
            return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        }
        finally { File.Delete(yol); }
    }

    [Fact]
    public void Kaydet_SatirlariTurkceHarflerleVeToplamlaYazar()
    {
        var metin = Yazdir(Satirlar(2), isAdmin: false, out _);

        Assert.Contains("Dönem: 01.11.2026 – 01.12.2026", metin);
        Assert.Contains("Hazırlayan: Ayşe Yılmaz", metin);
        Assert.Contains("Şişli Gıda 2", metin);
        Assert.Contains("KASA-İ", metin);
        Assert.Contains("01.12.2026 10:30", metin);
        Assert.Contains("Toplam: 2 oturum · 10 dk", metin);
        // Rating and comment columns appear only for admins.
        Assert.DoesNotContain("Çok iyi", metin);
    }

    [Fact]
    public void Kaydet_YoneticiyeKullaniciPuanYorumEklerUzunListeSayfalanir()
    {
        var metin = Yazdir(Satirlar(60), isAdmin: true, out var sayfa);

        Assert.Contains("Çok iyi", metin);
        Assert.Contains("Şişli Gıda 60", metin);
        // 60 rows must not fit on one page.
        Assert.True(sayfa >= 2);
        Assert.Contains("Toplam: 60 oturum · 300 dk", metin);
    }
}
