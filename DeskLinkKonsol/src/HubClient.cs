using DeskLink.Shared;
using DeskLink.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace DeskLink.Konsol;

/// <summary>
/// DeskLink hub bağlantısı: masada yeni talep bildirimleri, uzak oturum penceresinde
/// izleyici tarafı (katılma, kareler, girdi, ayrılma).
/// </summary>
public sealed class HubClient : IAsyncDisposable
{
    private HubConnection? _conn;

    public event Action<TalepDto>? TalepYeni;
    /// <summary>Agent'ın oturum isteğine yanıtı: (kabul, mesaj).</summary>
    public event Action<bool, string>? OturumYanit;
    /// <summary>Ekran karesi (MediaPacket).</summary>
    public event Action<byte[]>? Frame;

    public async Task ConnectAsync(string apiUrl)
    {
        var conn = new HubConnectionBuilder()
            .WithUrl(apiUrl.TrimEnd('/') + "/hub", o => o.Headers["X-Api-Key"] = ProductDefaults.ApiKey)
            .ConfigureHubMessageSize()
            .WithServerTimeout(TimeSpan.FromSeconds(60))
            .WithKeepAliveInterval(TimeSpan.FromSeconds(15))
            .Build();
        conn.On<TalepDto>("TalepYeni", t => TalepYeni?.Invoke(t));
        conn.On<bool, string>("OturumYanit", (ok, mesaj) => OturumYanit?.Invoke(ok, mesaj));
        conn.On<byte[]>("Frame", p => Frame?.Invoke(p));
        _conn = conn;
        await conn.StartAsync();
    }

    public Task RegisterDestekciAsync() => Hub.InvokeAsync("RegisterDestekci");

    public Task JoinSessionAsync(string agentToken, string? requesterName) =>
        Hub.InvokeAsync("JoinSession", agentToken, requesterName);

    public Task SendInputAsync(string agentToken, RemoteInputEvent e) => Hub.SendAsync("SendInput", agentToken, e);

    public Task LeaveSessionAsync(string agentToken) => Hub.InvokeAsync("LeaveSession", agentToken);

    private HubConnection Hub => _conn ?? throw new InvalidOperationException("Hub bağlı değil.");

    public async ValueTask DisposeAsync()
    {
        if (_conn is not null)
            await _conn.DisposeAsync();
        _conn = null;
    }
}
