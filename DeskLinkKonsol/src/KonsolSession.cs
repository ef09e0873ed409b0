using DeskLink.Shared;

namespace DeskLink.Konsol;

/// <summary>Masaüstü oturumu — giriş sonrası ekranlar arasında paylaşılan kullanıcı bilgisi ve ApiClient.</summary>
public sealed class KonsolSession
{
    public Guid KullaniciId { get; init; }
    public string AdSoyad { get; init; } = "";
    public string KullaniciKodu { get; init; } = "";
    public string FirmaUnvani { get; init; } = "";
    public bool IsAdmin { get; init; }
    /// <summary>
    /// An instance cannot be created without an ApiClient. The other fields default to empty or
    /// false.
    /// </summary>
    public required ApiClient Api { get; init; }
}
