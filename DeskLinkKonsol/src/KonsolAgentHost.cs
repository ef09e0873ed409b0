using DeskLink.Agent;
using DeskLink.Shared;
using Microsoft.Extensions.Logging;

namespace DeskLink.Konsol;

/// <summary>
/// <see cref="DestekHubClient"/>'i konsol profilinde başlatır:
/// otomatik onay YOK — her destek oturumu için kullanıcıdan onay istenir.
/// Bağlantı koparsa döngü periyodik olarak yeniden bağlanır.
/// </summary>
internal sealed class KonsolAgentHost : IAsyncDisposable
{
    private readonly string _apiUrl;
    private readonly string _apiKey;
    private readonly string _agentToken;
    private readonly Func<string, bool> _acceptPrompt;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private DestekHubClient? _hub;

    /// <summary>acceptPrompt(sessionId): onay dialog'u gösterir; true ⇒ oturum kabul edilir.</summary>
    public KonsolAgentHost(string apiUrl, string apiKey, string agentToken, Func<string, bool> acceptPrompt)
    {
        _apiUrl = apiUrl;
        _apiKey = apiKey;
        _agentToken = agentToken;
        _acceptPrompt = acceptPrompt;
    }

    public void Start()
    {
        // A second Start while the loop exists does nothing. After DisposeAsync resets _loop,
        // Start begins again.
        if (_loop is not null) return;
        // The handler is static and shared by every DestekHubClient. A throwing prompt counts as
        // rejection, so a failed dialog never accepts a session. DisposeAsync clears it.
        DestekHubClient.AcceptPromptHandler = sessionId =>
        {
            try { return _acceptPrompt(sessionId); } catch { return false; }
        };
        ScreenCaptureService.EnableDesktopAttach = true;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var cfg = new AgentConfig
        {
            ApiUrl = _apiUrl, ApiKey = _apiKey,
            FirmaAdi = "Konsol-Ekip", CariKod = "KONSOL",
            IsServis = false, HeartbeatSaniye = 8
        };
        using var loggerFactory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Warning));
        _hub = new DestekHubClient(cfg, loggerFactory.CreateLogger<DestekHubClient>());
        // Each turn either connects or, once connected, re-ensures registration. Errors are
        // swallowed and retried about 8 seconds later.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!_hub.IsConnected)
                    await _hub.ConnectAsync(_agentToken, ct);
                else
                    await _hub.EnsureRegisteredAsync(ct);
            }
            catch
            {
                // geçici bağlantı hatası — bir sonraki turda yeniden denenir
            }
            // Cancellation during the delay ends the loop without rethrowing.
            try { await Task.Delay(TimeSpan.FromSeconds(8), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            _cts?.Cancel();
        }
        catch { /* ignore */ }
        try
        {
            // Waits at most 2 seconds. A timeout is swallowed and disposal continues.
            if (_loop is not null)
                await _loop.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch { /* ignore */ }
        if (_hub is not null)
        {
            try { await _hub.DisposeAsync(); } catch { /* ignore */ }
            _hub = null;
        }
        DestekHubClient.AcceptPromptHandler = null;
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }
}
