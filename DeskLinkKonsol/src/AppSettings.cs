namespace DeskLink.Konsol;

public sealed class AppSettings
{
    public const string DefaultApiUrl = "https://desklink.example";
    public const string DefaultApiKey = "YOUR_API_KEY";

    /// <summary>DESKLINK_API_URL ortam değişkeni verilirse sunucu o adrestir (ör. yerel stand-in sunucu).</summary>
    public string ApiUrl { get; set; } =
        Environment.GetEnvironmentVariable("DESKLINK_API_URL") is { Length: > 0 } url ? url : DefaultApiUrl;
    public string ApiKey { get; set; } = DefaultApiKey;
}
