// Stand-in for the agent's Windows input injection (user32): same namespace and members, it keeps
// the events it was given instead of moving the mouse or pressing keys.
using System.Collections.Concurrent;
using DeskLink.Shared.Models;

namespace DeskLink.Agent;

public static class InputInjector
{
    public static ConcurrentQueue<RemoteInputEvent> Uygulananlar { get; } = new();

    public static void Apply(RemoteInputEvent e) => Uygulananlar.Enqueue(e);
}
