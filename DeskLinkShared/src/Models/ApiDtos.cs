/*
 * Request and response shapes for the HTTP API, covering login and user management, agent
 * registration and heartbeat, device search, support requests, remote sessions and their reports,
 * connecting by code, file transfer, and remote folder and monitor listings. They are plain
 * settable property bags. Non-nullable strings start with a value, mostly empty, and lists start
 * as new empty lists, so a fresh instance holds no null there. Only KullaniciDto and
 * OturumRaporDto add computed read-only properties, which turn stored values into display text.
 */
using System.Collections.Generic;

namespace DeskLink.Shared.Models;

public sealed class ChatMessageDto
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "viewer";
    public string Kind { get; set; } = "text";
    /// <summary>
    /// Stamped with the current UTC time when the object is built; a deserialized message keeps
    /// that stamp only if the payload carries no Utc value.
    /// </summary>
    public System.DateTime Utc { get; set; } = System.DateTime.UtcNow;
    public string? Text { get; set; }
    public string? AudioBase64 { get; set; }
    public string? SenderName { get; set; }
}

// ==== /api/login ====
public sealed class LoginRequest
{
    public string FirmaUnvani { get; set; } = "";
    public string KullaniciKodu { get; set; } = "";
    public string Sifre { get; set; } = "";
}

public sealed class LoginResponse
{
    /// <summary>
    /// Ok starts false, so a response that leaves it out reads as a failed login.
    /// </summary>
    public bool Ok { get; set; }
    public System.Guid KullaniciId { get; set; }
    public string AdSoyad { get; set; } = "";
    public string Token { get; set; } = "";
    public string Mesaj { get; set; } = "";
    public string KullaniciKodu { get; set; } = "";
    public string FirmaUnvani { get; set; } = "";
    public bool IsAdmin { get; set; }
}

public sealed class FirmaDestekOzetDto
{
    public string FirmaUnvani { get; set; } = "";
    public int OturumSayisi { get; set; }
    public int ToplamDakika { get; set; }
    public System.DateTime? SonDestek { get; set; }
}

public sealed class KullaniciDto
{
    public System.Guid Id { get; set; }
    public string Kodu { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string FirmaUnvani { get; set; } = "";
    public bool Aktif { get; set; }
    public bool IsAdmin { get; set; }
    public bool Online { get; set; }
    public System.DateTime? SonGorulme { get; set; }
    /// <summary>Sadece admin listesinde — desk’te gösterilmez.</summary>
    public string? AgentToken { get; set; }
    /// <summary>
    /// Based on Online, not Aktif: an enabled account that is offline still shows "Pasif".
    /// </summary>
    public string DurumText => Online ? "Aktif" : "Pasif";
    /// <summary>
    /// Labels the action that flips the current role, so an admin row offers to remove the right.
    /// </summary>
    public string AdminButonText => IsAdmin ? "Yetkiyi kaldır" : "Yönetici yap";
}

public sealed class KullaniciAgentHazirlaRequest
{
    public System.Guid KullaniciId { get; set; }
}

public sealed class KullaniciAgentHazirlaResponse
{
    public bool Ok { get; set; }
    public string Mesaj { get; set; } = "";
    public string AgentToken { get; set; } = "";
}

public sealed class KullaniciOlusturResponse
{
    public bool Ok { get; set; }
    public string Mesaj { get; set; } = "";
    /// <summary>
    /// Id is nullable, so a response can carry no identifier.
    /// </summary>
    public System.Guid? Id { get; set; }
}

// ==== /api/agent/kaydol ====
public sealed class AgentKayitRequest
{
    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string Surum { get; set; } = "";
    public string? AgentToken { get; set; }
    public bool IsServis { get; set; }
    /// <summary>Deterministik bağlantı kodu — yeniden kayıtta ID değişimini önleyebilir.</summary>
    public string? BaglantiKodu { get; set; }
    /// <summary>Servis bilgisayarı oturum açmadan panelden IP + parola ile girilir.</summary>
    public string? BaglantiSifre { get; set; }
}

public sealed class AgentKayitResponse
{
    public bool Ok { get; set; }
    public System.Guid CihazId { get; set; }
    public string AgentToken { get; set; } = "";
    public string BaglantiKodu { get; set; } = "";
    public string Mesaj { get; set; } = "";
}

public sealed class AgentHeartbeatRequest
{
    public string AgentToken { get; set; } = "";
    /// <summary>
    /// Surum may be null here, unlike in AgentKayitRequest, where it defaults to an empty string.
    /// </summary>
    public string? Surum { get; set; }
}

// ==== /api/cihaz/ara ====
public sealed class CihazDto
{
    /// <summary>
    /// Online and SonGorulme are separate fields; the DTO does not derive one from the other.
    /// </summary>
    public System.Guid CihazId { get; set; }
    public string FirmaAdi { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string AgentToken { get; set; } = "";
    public string BaglantiKodu { get; set; } = "";
    public System.DateTime? SonGorulme { get; set; } // UTC; UI'de DateUtil.ToLocalTime ile TR'ye çevrilir
    public bool IsServis { get; set; }
    public bool Online { get; set; }
}

// ==== /api/talep (agent + desk) ====
public sealed class TalepDto
{
    public System.Guid TalepId { get; set; }
    public System.Guid? CihazId { get; set; }
    public string? AgentToken { get; set; }
    public string FirmaAdi { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string Notu { get; set; } = "";
    public string Durum { get; set; } = "";
    /// <summary>
    /// Non-nullable, so an omitted date deserializes as DateTime.MinValue.
    /// </summary>
    public System.DateTime TalepTarihi { get; set; } // UTC; UI'de TR saatine çevrilir
    public string BaglantiKodu { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a payload that leaves it out is read as already assigned to a firm.
    /// </summary>
    public bool FirmaAtandi { get; set; } = true;
}

// ==== /api/servis/baglan (desk) ====
public sealed class ServisBaglanRequest
{
    public System.Guid DestekKullaniciId { get; set; }
    public string BaglantiKodu { get; set; } = "";
    public string Sifre { get; set; } = "";
}

// ==== /api/oturum/baslat ====
public sealed class OturumBaslatResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// OturumId stays Guid.Empty unless it is filled in.
    /// </summary>
    public System.Guid OturumId { get; set; }
    public string AgentToken { get; set; } = "";
    public string Mesaj { get; set; } = "";
}

// ==== remote input ====
public sealed class InputGonderRequest
{
    public string AgentToken { get; set; } = "";
    /// <summary>
    /// Starts as a new RemoteInputEvent whose fields are all zero, which reads as a MouseMove to
    /// 0,0 with no button.
    /// </summary>
    public RemoteInputEvent Event { get; set; } = new();
}

public sealed class TalepOlusturRequest
{
    public string? Notu { get; set; }
    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string? AgentToken { get; set; }
    public System.Guid? CihazId { get; set; }
    public string? BaglantiKodu { get; set; }
}

public sealed class OturumBaslatRequest
{
    /// <summary>
    /// TalepId is optional, so this shape allows a session with no linked request, while CihazId
    /// and DestekKullaniciId are required values.
    /// </summary>
    public System.Guid? TalepId { get; set; }
    public System.Guid CihazId { get; set; }
    public System.Guid DestekKullaniciId { get; set; }
}

public sealed class OturumBitirRequest
{
    public System.Guid OturumId { get; set; }
}

public sealed class OturumRaporDto
{
    public System.Guid OturumId { get; set; }
    public System.Guid DestekKullaniciId { get; set; }
    public string KullaniciAdi { get; set; } = "";
    public string KullaniciKodu { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public System.DateTime Baslangic { get; set; }
    /// <summary>
    /// Bitis stays null while no end time has been recorded.
    /// </summary>
    public System.DateTime? Bitis { get; set; }
    public int SureDakika { get; set; }
    public string Durum { get; set; } = "";
    /// <summary>
    /// SureText is stored, not computed from SureDakika, so it shows whatever the sender filled in.
    /// </summary>
    public string SureText { get; set; } = "";
    /// <summary>Müşteri değerlendirmesi 1–5; henüz yoksa null.</summary>
    public int? MusteriPuan { get; set; }
    public string? MusteriYorum { get; set; }
    /// <summary>
    /// Shows a star only for scores 1 to 5: 4 gives "4 ★", while null, 0 or 6 all give "—".
    /// </summary>
    public string PuanText => MusteriPuan is >= 1 and <= 5 ? $"{MusteriPuan} ★" : "—";
    /// <summary>
    /// Null, empty or whitespace-only comments all show as "—".
    /// </summary>
    public string YorumText => !string.IsNullOrWhiteSpace(MusteriYorum) ? MusteriYorum : "—";
}

public sealed class FirmaDto
{
    public string CariKod { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
}

public sealed class FirmaAtaRequest
{
    public string BaglantiKodu { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
}
public sealed class IdBaglanRequest
{
    public string HedefBaglantiKodu { get; set; } = "";
    /// <summary>
    /// Optional here, unlike ServisBaglanRequest, where the support user id is required.
    /// </summary>
    public System.Guid? DestekKullaniciId { get; set; }
    public string KaynakBaglantiKodu { get; set; } = "";
    public string CihazAnahtari { get; set; } = "";
    public string FirmaUnvani { get; set; } = "";
    public string KullaniciAdi { get; set; } = "";
}

public sealed class PresenceRequest
{
    public System.Guid KullaniciId { get; set; }
}

public sealed class IdBaglanResponse
{
    public bool Ok { get; set; }
    public string Mesaj { get; set; } = "";
    public System.Guid OturumId { get; set; }
    public string AgentToken { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
}

/// <summary>API ile gönderilen dosya transferi — dosya panel cihazına indirilir.</summary>
public sealed class FileTransferBegin
{
    /// <summary>
    /// TransferId is a string, not a Guid, and the same field appears in FileTransferResult.
    /// </summary>
    public string TransferId { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// Long, so files over 2 GB can be described.
    /// </summary>
    public long TotalBytes { get; set; }
    public string DestFolder { get; set; } = "";
}

public sealed class FileTransferResult
{
    public bool Ok { get; set; }
    public string TransferId { get; set; } = "";
    public string? SavedPath { get; set; }
    public string? Error { get; set; }
}

// ==== remote file / folder / progress (agent poll) ====
public sealed class RemoteDirListing
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string Path { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so an error result still has a non-null Entries.
    /// </summary>
    public System.Collections.Generic.List<RemoteFsEntry> Entries { get; set; } = new();
}

public sealed class CreateDirResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string Path { get; set; } = "";
}

public sealed class MonitorListResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public int SelectedIndex { get; set; }
    public System.Collections.Generic.List<RemoteMonitorInfo> Monitors { get; set; } = new();
}

public sealed class RemoteFsEntry
{
    public string Name { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public System.DateTime? ModifiedUtc { get; set; }
}

public sealed class RemoteMonitorInfo
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}
