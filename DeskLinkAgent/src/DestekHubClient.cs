using System.Collections.Concurrent;
using DeskLink.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace DeskLink.Agent;

/// <summary>
/// Agent'ın hub bağlantısı: kaydolur, oturum isteklerini onaya sunar, kabul edilen izleyiciye
/// ekran kareleri gönderir ve ondan gelen girdiyi uygular.
/// </summary>
public sealed class DestekHubClient : IAsyncDisposable
{
    /// <summary>Onay sorusu; null ⇒ oturumlar sorulmadan kabul edilir (servis profili).</summary>
    public static Func<string, bool>? AcceptPromptHandler { get; set; }

    private static readonly TimeSpan KareAraligi = TimeSpan.FromMilliseconds(250);

    private readonly AgentConfig _cfg;
    private readonly ILogger<DestekHubClient> _log;
    // viewerId → kare döngüsünü durduran token
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _izleyiciler = new();
    private HubConnection? _conn;
    private string _agentToken = "";

    public DestekHubClient(AgentConfig cfg, ILogger<DestekHubClient> log)
    {
        _cfg = cfg;
        _log = log;
    }

    public bool IsConnected => _conn?.State == HubConnectionState.Connected;

    public async Task ConnectAsync(string agentToken, CancellationToken ct)
    {
        if (_conn is not null)
            await _conn.DisposeAsync();
        _agentToken = agentToken;
        var conn = new HubConnectionBuilder()
            .WithUrl(_cfg.ApiUrl.TrimEnd('/') + "/hub", o => o.Headers["X-Api-Key"] = _cfg.ApiKey)
            .WithKeepAliveInterval(TimeSpan.FromSeconds(_cfg.HeartbeatSaniye))
            .Build();
        // Onay dialog'u bloklar; hub'ın iş parçacığında sorulmaz.
        conn.On<string, string>("OturumIstegi", (viewerId, requesterName) =>
            _ = Task.Run(() => OturumIstegiAsync(viewerId, requesterName)));
        conn.On<string>("OturumBitti", Durdur);
        conn.On<string, RemoteInputEvent>("Input", (viewerId, e) =>
        {
            if (_izleyiciler.ContainsKey(viewerId))
                InputInjector.Apply(e);
        });
        _conn = conn;
        await conn.StartAsync(ct);
        await EnsureRegisteredAsync(ct);
    }

    public async Task EnsureRegisteredAsync(CancellationToken ct)
    {
        if (_conn is null) return;
        var r = await _conn.InvokeAsync<AgentKayitResponse>("RegisterAgent", new AgentKayitRequest
        {
            FirmaAdi = _cfg.FirmaAdi,
            CariKod = _cfg.CariKod,
            PcAdi = Environment.MachineName,
            Surum = typeof(DestekHubClient).Assembly.GetName().Version?.ToString() ?? "",
            AgentToken = _agentToken,
            IsServis = _cfg.IsServis
        }, ct);
        if (!r.Ok)
            _log.LogWarning("Agent kaydı reddedildi: {Mesaj}", r.Mesaj);
    }

    private async Task OturumIstegiAsync(string viewerId, string requesterName)
    {
        var conn = _conn;
        if (conn is null) return;
        var kim = string.IsNullOrWhiteSpace(requesterName) ? "Bir destek kullanıcısı" : requesterName;
        var prompt = AcceptPromptHandler;
        var kabul = prompt is null || prompt($"{kim} bu bilgisayara bağlanmak istiyor. İzin veriyor musunuz?");
        try
        {
            var cts = new CancellationTokenSource();
            if (kabul)
                _izleyiciler[viewerId] = cts;
            await conn.InvokeAsync("AnswerSession", viewerId, kabul);
            if (kabul)
                _ = Task.Run(() => KareGonderAsync(conn, viewerId, cts.Token));
        }
        catch (Exception ex)
        {
            Durdur(viewerId);
            _log.LogWarning(ex, "Oturum yanıtı gönderilemedi");
        }
    }

    private async Task KareGonderAsync(HubConnection conn, string viewerId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await conn.InvokeAsync("SendFrame", viewerId, ScreenCaptureService.CaptureFrame(), ct);
                await Task.Delay(KareAraligi, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Kare gönderilemedi");
                Durdur(viewerId);
                return;
            }
        }
    }

    private void Durdur(string viewerId)
    {
        if (_izleyiciler.TryRemove(viewerId, out var cts))
            cts.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var viewerId in _izleyiciler.Keys)
            Durdur(viewerId);
        if (_conn is not null)
            await _conn.DisposeAsync();
        _conn = null;
    }
}
