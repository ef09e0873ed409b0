using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DeskLink.Konsol;

/// <summary>Konsol depolaması: API, firma, kullanıcı kodu + şifre — şifre Windows DPAPI (CurrentUser) ile korunur.</summary>
internal static class LoginCredentialStore
{
    private const string KeyPath = @"Software\DeskLink\Konsol";

    public static (string apiUrl, string firmaUnvani, string kullaniciKodu, string sifre) Load()
    {
        try
        {
            using var rk = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key, like any read failure, yields four empty strings.
            if (rk is null) return ("", "", "", "");
            var api = rk.GetValue("ApiUrl") as string ?? "";
            var firma = rk.GetValue("FirmaUnvani") as string ?? "";
            var kullanici = rk.GetValue("KullaniciKodu") as string ?? "";
            var sifre = rk.GetValue("Sifre") as string ?? "";
            // An empty stored value skips DPAPI. A value that cannot be decrypted, for example
            // from another Windows user, becomes "" through Unprotect.
            var plain = string.IsNullOrEmpty(sifre) ? "" : Unprotect(sifre);
            return (api.Trim(), firma.Trim(), kullanici.Trim(), plain);
        }
        catch { return ("", "", "", ""); }
    }

    public static void Save(string apiUrl, string firmaUnvani, string kullaniciKodu, string sifre)
    {
        try
        {
            using var rk = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (rk is null) return;
            rk.SetValue("ApiUrl", (apiUrl ?? "").Trim(), RegistryValueKind.String);
            rk.SetValue("FirmaUnvani", (firmaUnvani ?? "").Trim(), RegistryValueKind.String);
            rk.SetValue("KullaniciKodu", (kullaniciKodu ?? "").Trim(), RegistryValueKind.String);
            // Only the password is encrypted. CurrentUser scope means only the same Windows user
            // can decrypt it. The other values are stored as plain text.
            rk.SetValue("Sifre", Protect(sifre ?? ""), RegistryValueKind.String);
        }
        catch { /* ignore */ }
    }

    private static string Protect(string plain)
    {
        // An empty password is stored as "", which Load returns without calling DPAPI.
        if (string.IsNullOrEmpty(plain)) return "";
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    private static string Unprotect(string encoded)
    {
        try
        {
            var raw = Convert.FromBase64String(encoded);
            // No extra entropy is used. This must stay in step with the null passed in Protect.
            var bytes = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "";
        }
    }
}
