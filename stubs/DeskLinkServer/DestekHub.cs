// Stand-in for the DeskLink server: the SignalR hub between desk, viewers and agents.
using DeskLink.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace DeskLink.Server;

public sealed class DestekHub(DeskLinkVeri veri) : Hub
{
    public const string DestekGrubu = "destek";

    public Task RegisterDestekci() => Groups.AddToGroupAsync(Context.ConnectionId, DestekGrubu);

    public AgentKayitResponse RegisterAgent(AgentKayitRequest r) => veri.AgentKaydet(r, Context.ConnectionId);

    public Task JoinSession(string agentToken, string? requesterName)
    {
        var agent = veri.IzleyiciEkle(Context.ConnectionId, agentToken);
        return agent is null
            ? Clients.Caller.SendAsync("OturumYanit", false, "Cihaz çevrimdışı.")
            : Clients.Client(agent).SendAsync("OturumIstegi", Context.ConnectionId, requesterName ?? "");
    }

    public Task AnswerSession(string viewerId, bool accepted) =>
        veri.Yanitla(viewerId, Context.ConnectionId, accepted)
            ? Clients.Client(viewerId).SendAsync("OturumYanit", accepted, accepted ? "Bağlantı kabul edildi." : "Bağlantı reddedildi.")
            : Task.CompletedTask;

    public Task SendFrame(string viewerId, byte[] packet) =>
        veri.KabulEdenAgent(viewerId) == Context.ConnectionId
            ? Clients.Client(viewerId).SendAsync("Frame", packet)
            : Task.CompletedTask;

    public Task SendInput(string agentToken, RemoteInputEvent e) =>
        veri.KabulEdenAgent(Context.ConnectionId) is { } agent
            ? Clients.Client(agent).SendAsync("Input", Context.ConnectionId, e)
            : Task.CompletedTask;

    public Task LeaveSession(string agentToken) => Ayril(Context.ConnectionId);

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        veri.AgentKoptu(Context.ConnectionId);
        await Ayril(Context.ConnectionId);
    }

    private Task Ayril(string viewerId) =>
        veri.IzleyiciCikar(viewerId) is { } agent
            ? Clients.Client(agent).SendAsync("OturumBitti", viewerId)
            : Task.CompletedTask;
}
