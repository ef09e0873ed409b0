/*
 * Holds the fixed API address and key, and cleans up a configured API URL, falling back to ApiUrl
 * when the input cannot be used.
 */
namespace DeskLink.Shared;

/// <summary>Sabit API adresi — ayar ekranı kaldırıldı, derlemede gömülü gelir.</summary>
public static class ProductDefaults
{
    public const string ApiUrl = "https://desklink.example";
    /// <summary>Sabit API erişim anahtarı.</summary>
    public const string ApiKey = "YOUR_API_KEY";
    public const string ApiUrlPlaceholder = ApiUrl;

    public static string NormalizeApiUrl(string? url)
    {
        // Trims whitespace first, then every trailing slash, so a value ending in "//" loses both
        // slashes.
        var u = (url ?? "").Trim().TrimEnd('/');
        if (IsMissingApiUrl(u) || !LooksLikeHttpUrl(u) || IsStaleApiUrl(u))
            return ApiUrl;
        return u;
    }

    public static bool IsMissingApiUrl(string? url) => string.IsNullOrWhiteSpace(url);

    public static bool IsStaleApiUrl(string url) =>
        url.Contains("203.0.113.10", StringComparison.OrdinalIgnoreCase) ||
        url.Contains(":5051", StringComparison.OrdinalIgnoreCase) ||
        url.Contains("localhost", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    public static bool LooksLikeHttpUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }
}
