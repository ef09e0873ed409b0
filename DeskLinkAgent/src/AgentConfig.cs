namespace DeskLink.Agent;

/// <summary>Agent'ın sunucuya kaydolurken kullandığı ayarlar.</summary>
public sealed class AgentConfig
{
    public string ApiUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    /// <summary>Servis profili: oturumlar sorulmadan kabul edilir.</summary>
    public bool IsServis { get; set; }
    public int HeartbeatSaniye { get; set; } = 15;
}
