using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace DeskLink.Konsol;

/// <summary>
/// SignalR hub bağlantı seçenekleri için builder extension'ları.
/// </summary>
internal static class HubClientOptions
{
    /// <summary>
    /// Alıcı mesaj üst sınırını 8 MB yapar (özellik varsa reflection ile atanır).
    /// </summary>
    public static IHubConnectionBuilder ConfigureHubMessageSize(this IHubConnectionBuilder builder)
    {
        // PostConfigureAll runs after every Configure call, so these values override any earlier
        // setup of HubConnectionOptions. 8L * 1024L * 1024L = 8,388,608 bytes.
        builder.Services.PostConfigureAll<HubConnectionOptions>(o =>
        {
            try
            {
                // GetProperty returns null when the property is absent, so SetValue is skipped.
                // Any failure leaves the default limit in place.
                o.GetType().GetProperty("MaximumReceiveMessageSize")?.SetValue(o, 8L * 1024L * 1024L);
            }
            catch { /* ignore */ }
        });
        return builder;
    }

    /// <summary>Sunucu zaman aşımı süresini ayarlar.</summary>
    public static IHubConnectionBuilder WithServerTimeout(this IHubConnectionBuilder builder, TimeSpan timeout)
    {
        builder.Services.PostConfigureAll<HubConnectionOptions>(o => o.ServerTimeout = timeout);
        return builder;
    }

    public static IHubConnectionBuilder WithKeepAliveInterval(this IHubConnectionBuilder builder, TimeSpan interval)
    {
        builder.Services.PostConfigureAll<HubConnectionOptions>(o => o.KeepAliveInterval = interval);
        return builder;
    }
}
