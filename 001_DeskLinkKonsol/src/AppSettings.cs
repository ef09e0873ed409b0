namespace DeskLink.Konsol;

public sealed class AppSettings
{
    public const string DefaultApiUrl = "https://desklink.example";
    public const string DefaultApiKey = "YOUR_API_KEY";

    public string ApiUrl { get; set; } = DefaultApiUrl;
    public string ApiKey { get; set; } = DefaultApiKey;
}
