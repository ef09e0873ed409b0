using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using DeskLink.Agent;

namespace DeskLink.Konsol;

/// <summary>
/// Konsol tek EXE: çalışan exe'nin üzerine yeni EXE yazılamaz (Windows dosya kilidi).
/// Çözüm:
/// 1) manifest'ten sürümü oku; yeni sürüm varsa EXE'yi <c>%ProgramData%\DeskLink\KonsolUpdate</c> altına (olmazsa %LocalAppData%) indir;
/// 2) indirilen dosyanın FileVersion'ını ve Authenticode imzasını (çalışan EXE ile aynı yayıncı) doğrula;
/// 3) kısa bir .bat yaz: bu process'in kapanmasını bekle, hedef dosyaya kopyala, yeni exe'yi <c>/noupdate</c> ile başlat → döngü YOK.
/// </summary>
internal static class KonsolAutoUpdate
{
    /// <summary>
    /// A null Remote with Outdated false means the check failed or the manifest had no parsable
    /// version.
    /// </summary>
    public sealed record VersionCheckResult(Version Current, Version? Remote, bool Outdated, string? DownloadUrl);

    public static Version CurrentVersion => GetCurrentVersion();
    public static string DisplayVersion     { get { var v = CurrentVersion; return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}"; } }

    private const string ManifestUrl = "https://setup.desklink.example/DeskLinkKonsol.version.json";
    private const string DefaultUrl  = "https://setup.desklink.example/DeskLinkKonsol.exe";

    /// <summary>Arka planda sürüm kontrolü — UI'ı bekletmez.</summary>
    public static async Task<VersionCheckResult> CheckRemoteAsync(CancellationToken ct = default)
    {
        // Never throws. Network, timeout and parse failures all yield a not-outdated result.
        var current = GetCurrentVersion();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
            var json = await http.GetStringAsync(ManifestUrl, ct);
            if (string.IsNullOrWhiteSpace(json)) return new(current, null, false, null);
            var verStr = ReadJsonString(json, "version");
            if (string.IsNullOrWhiteSpace(verStr) || !Version.TryParse(NormalizeVer(verStr), out var remote))
                return new(current, null, false, null);
            var url = ReadJsonString(json, "url");
            if (string.IsNullOrWhiteSpace(url)) url = DefaultUrl;
            return new(current, remote, remote > current, url);
        }
        catch { return new(current, null, false, null); }
    }

    /// <returns>true → Bu process kapatılacak, yeni exe batch ile başlatılacak; false → güncelleme yok / hata.</returns>
    public static bool TryApplyUpdate()
    {
        try
        {
            // The batch relaunches the new exe with /noupdate, so the freshly started copy skips
            // this check.
            if (Environment.CommandLine.Contains("/noupdate", StringComparison.OrdinalIgnoreCase)) return false;

            var current = GetCurrentVersion();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
            // Blocks the calling thread, for up to the 20-second timeout per request.
            var json = http.GetStringAsync(ManifestUrl).GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(json)) return false;

            var verStr = ReadJsonString(json, "version");
            if (string.IsNullOrWhiteSpace(verStr) || !Version.TryParse(NormalizeVer(verStr), out var remote)) return false;
            if (remote <= current) return false;

            var url = ReadJsonString(json, "url");
            if (string.IsNullOrWhiteSpace(url)) url = DefaultUrl;
            // Adds v=<remote>&t=<ticks> so caches serve a fresh file. Uses & when the url already
            // has a query.
            url = AppendCacheBust(url, remote.ToString());

            // Önce %ProgramData%, oluşturulamazsa %LocalAppData%
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeskLink", "KonsolUpdate");
            // If the fallback folder also fails, the exception reaches the outer catch and the
            // method returns false.
            try { Directory.CreateDirectory(dir); }
            catch
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskLink", "KonsolUpdate");
                Directory.CreateDirectory(dir);
            }

            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath)) exePath = Path.Combine(AppContext.BaseDirectory, "DeskLinkKonsol.exe");
            var exeName = Path.GetFileName(exePath) ?? "DeskLinkKonsol.exe";
            // For example, DeskLinkKonsol.exe becomes DeskLinkKonsol.exe.new in the update folder.
            var stagePath = Path.Combine(dir, exeName + ".new");

            try
            {
                // Removes a leftover from an earlier attempt. If deletion fails, WriteAllBytes
                // below overwrites the file.
                if (File.Exists(stagePath)) File.Delete(stagePath);
            }
            catch { /* ignore */ }

            // İndir; 200 KB altındaki yanıtlar geçerli EXE sayılmaz
            var bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            if (bytes is null or { Length: < 200_000 }) return false;
            File.WriteAllBytes(stagePath, bytes);

            // İndirilen dosya manifest'teki sürümden eski, mevcut sürümden yeni değil ya da aynı yayıncının geçerli imzasını taşımıyorsa reddet
            var stagedVer = GetFileVersion(stagePath);
            // The staged file must be at least the manifest version, newer than the running one,
            // and signed by the same subject. Otherwise it is deleted.
            if (stagedVer is null || stagedVer < remote || stagedVer <= current || !AyniYayinciImzali(stagePath, exePath))
            {
                try { File.Delete(stagePath); } catch { /* ignore */ }
                return false;
            }

            // apply .bat — yollar CmdSafePath üzerinden
            var batPath = Path.Combine(dir, "apply-konsol-" + Environment.ProcessId + ".bat");
            // The PID in the batch name keeps concurrent instances from sharing one script.
            var myPid = Environment.ProcessId;
            string stageCmd = CmdSafePath.ForCmd(stagePath);
            string exeCmd = CmdSafePath.ForCmd(exePath);

            var bat = new StringBuilder();
            bat.AppendLine("@echo off");
            bat.AppendLine("setlocal");
            // The batch is written as UTF-8, so this code page lets non-ASCII path characters
            // resolve.
            bat.AppendLine("chcp 65001 >nul");
            bat.AppendLine(":wait");
            bat.AppendLine("timeout /t 1 /nobreak >nul");
            // Loops once a second while tasklist still lists this PID. find returns errorlevel 0
            // while the process exists.
            bat.AppendLine("tasklist /FI \"PID eq " + myPid + "\" 2>nul | find \"" + myPid + "\" >nul");
            bat.AppendLine("if not errorlevel 1 goto wait");
            bat.AppendLine("copy /Y \"" + stageCmd + "\" \"" + exeCmd + "\" >nul");
            // One retry after about 2 seconds (ping -n 3), in case the target exe is still locked
            // just after exit.
            bat.AppendLine("if errorlevel 1 (");
            bat.AppendLine("  ping -n 3 127.0.0.1 >nul");
            bat.AppendLine("  copy /Y \"" + stageCmd + "\" \"" + exeCmd + "\" >nul");
            bat.AppendLine(")");
            // The empty "" is start's window-title argument. Without it, the quoted exe path would
            // be taken as the title.
            bat.AppendLine("start \"\" \"" + exeCmd + "\" /noupdate");
            bat.AppendLine("del \"" + stageCmd + "\" >nul 2>&1");
            // %~f0 is the script's own full path, so the batch removes itself last.
            bat.AppendLine("del \"%~f0\" >nul 2>&1");
            // No BOM, otherwise cmd would read the BOM bytes as part of "@echo off".
            File.WriteAllText(batPath, bat.ToString(), new UTF8Encoding(false));

            // After a true return the caller must exit. Otherwise the batch keeps waiting for this
            // PID.
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                WorkingDirectory = dir
            });

            // Çağıran process kapanmalı; batch onun bitmesini bekleyip yeni EXE'yi kopyalar ve başlatır.
            return true;
        }
        catch { return false; }
    }

    /// <summary>İmza geçerli ve güvenilir mi (WinVerifyTrust), imzalayan çalışan EXE'yi imzalayanla aynı mı.</summary>
    private static bool AyniYayinciImzali(string path, string currentPath)
    {
        // Both unmanaged blocks are freed in finally, whatever the outcome.
        var yol = Marshal.StringToHGlobalUni(path);
        var dosya = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = yol }, dosya, false);
            var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2 /* WTD_UI_NONE */, dwUnionChoice = 1 /* WTD_CHOICE_FILE */, pFile = dosya };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // A nonzero result means no valid trusted signature.
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
#pragma warning disable SYSLIB0057 // imzalı dosyadan sertifika okumanın başka yolu yok
            // Throws if either file is unsigned. The catch turns that into false, so an unsigned
            // running exe never accepts an update.
            return X509Certificate.CreateFromSignedFile(path).Subject == X509Certificate.CreateFromSignedFile(currentPath).Subject;
#pragma warning restore SYSLIB0057
        }
        catch { return false; }
        finally
        {
            Marshal.FreeHGlobal(dosya);
            Marshal.FreeHGlobal(yol);
        }
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Field order and types must match the native WinTrust structures. cbStruct carries the
    /// managed size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>Assembly sürümü; yoksa EXE FileVersion; o da yoksa 1.0.0.0.</summary>
    private static Version GetCurrentVersion()
    {
        try
        {
            var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (asmVer is not null) return asmVer;
        }
        catch { /* ignore */ }

        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                var fv = GetFileVersion(exePath);
                if (fv is not null) return fv;
            }
        }
        catch
        {
            // fallback
        }

        return new Version(1, 0, 0, 0);
    }

    /// <summary>EXE FileVersion; okunamazsa ProductVersion.</summary>
    private static Version? GetFileVersion(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;

            var info = FileVersionInfo.GetVersionInfo(path);
            if (Version.TryParse(NormalizeVer(info.FileVersion), out var v)) return v;
            if (Version.TryParse(NormalizeVer(info.ProductVersion), out v)) return v;
        }
        catch
        {
            // ignore
        }
        return null;
    }

    private static string NormalizeVer(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "0.0.0.0";
        s = s.Trim();
        var plus = s.IndexOf('+');
        if (plus > 0) s = s[..plus];
        var parts = s.Split('.');
        if (parts.Length == 3) return s + ".0";
        if (parts.Length == 2) return s + ".0.0";
        if (parts.Length == 1) return s + ".0.0.0";
        if (parts.Length > 4) return string.Join(".", parts[0], parts[1], parts[2], parts[3]);
        return s;
    }

    private static string ReadJsonString(string json, string key)
    {
        // Takes the first "key": "value" pair anywhere in the text, case-insensitive. Empty or
        // non-string values do not match and yield "".
        var m = Regex.Match(json,
            "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]+)\"",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    private static string AppendCacheBust(string url, string ver)
    {
        var sep = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        // Ticks make every request URL unique.
        return url + sep + "v=" + Uri.EscapeDataString(ver) + "&t=" + DateTime.UtcNow.Ticks;
    }
}
