using DeskLink.Shared.Models;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace DeskLink.Konsol;

/// <summary>Kayıtlar ekranındaki oturum listesini PDF raporu olarak yazar.</summary>
public static class RaporPdfExporter
{
    private const string Yazitipi = "Arial";
    private const double Kenar = 36;
    private const double SatirYuksekligi = 15;

    public static void Kaydet(string path, IReadOnlyList<OturumRaporDto> rows, DateTime from, DateTime to, string adSoyad, bool isAdmin)
    {
        // Unicode kodlama Türkçe harflerin (ş, ğ, ı, İ) basılması için gerekir.
        var secenek = new XPdfFontOptions(PdfFontEncoding.Unicode);
        var baslikFont = new XFont(Yazitipi, 15, XFontStyle.Bold, secenek);
        var font = new XFont(Yazitipi, 8.5, XFontStyle.Regular, secenek);
        var kalin = new XFont(Yazitipi, 8.5, XFontStyle.Bold, secenek);

        var sutunlar = new List<(string Baslik, double Genislik, Func<OturumRaporDto, string> Deger)>
        {
            ("Firma", 150, r => r.FirmaAdi),
            ("PC", 100, r => r.PcAdi),
            ("Bitiş", 90, r => r.Bitis?.ToString("dd.MM.yyyy HH:mm") ?? "—"),
            ("Süre (dk)", 50, r => r.SureDakika.ToString()),
            ("Durum", 70, r => r.Durum)
        };
        if (isAdmin)
        {
            sutunlar.Add(("Kullanıcı", 100, r => r.KullaniciAdi));
            sutunlar.Add(("Puan", 40, r => r.MusteriPuan?.ToString() ?? "—"));
            sutunlar.Add(("Yorum", 165, r => r.YorumText));
        }

        using var doc = new PdfDocument();
        doc.Info.Title = "Destek Oturum Raporu";
        XGraphics? g = null;
        PdfPage? sayfa = null;
        double y = 0;

        void Yaz(string metin, XFont f, double x, double genislik)
        {
            // Sütuna sığmayan metin '…' ile kısaltılır.
            while (metin.Length > 1 && g!.MeasureString(metin, f).Width > genislik - 4)
                metin = metin[..^2] + "…";
            g!.DrawString(metin, f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
        }

        void Satir(Func<int, string> metin, XFont f)
        {
            if (g is null || y + SatirYuksekligi > sayfa!.Height.Point - Kenar)
                YeniSayfa();
            var x = Kenar;
            for (var i = 0; i < sutunlar.Count; i++)
            {
                Yaz(metin(i), f, x, sutunlar[i].Genislik);
                x += sutunlar[i].Genislik;
            }
            y += SatirYuksekligi;
        }

        void YeniSayfa()
        {
            g?.Dispose();
            sayfa = doc.AddPage();
            sayfa.Size = PageSize.A4;
            sayfa.Orientation = PageOrientation.Landscape;
            g = XGraphics.FromPdfPage(sayfa);
            y = Kenar;
            if (doc.PageCount == 1)
            {
                g.DrawString("Destek Oturum Raporu", baslikFont, XBrushes.Black, new XPoint(Kenar, y), XStringFormats.TopLeft);
                y += 24;
                g.DrawString($"Dönem: {from:dd.MM.yyyy} – {to:dd.MM.yyyy}", font, XBrushes.Black, new XPoint(Kenar, y), XStringFormats.TopLeft);
                y += SatirYuksekligi;
                g.DrawString($"Hazırlayan: {adSoyad} · {DateTime.Now:dd.MM.yyyy HH:mm}", font, XBrushes.Black, new XPoint(Kenar, y), XStringFormats.TopLeft);
                y += SatirYuksekligi * 2;
            }
            Satir(i => sutunlar[i].Baslik, kalin);
        }

        foreach (var r in rows)
            Satir(i => sutunlar[i].Deger(r) ?? "", font);
        if (g is null)
            YeniSayfa();
        y += SatirYuksekligi / 2;
        Yaz($"Toplam: {rows.Count} oturum · {rows.Sum(r => r.SureDakika)} dk", kalin, Kenar, 400);
        g!.Dispose();
        doc.Save(path);
    }
}
