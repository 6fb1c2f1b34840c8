/*
 * Fetches an update manifest, checks its RSA signature against an embedded public key, and
 * installs new payloads when the server version is newer or the app executable is missing.
 * Updater.RunAsync calls CheckAsync and then, if needed, ApplyAsync. Each payload zip is
 * downloaded, matched against its manifest SHA-256, extracted into a staging folder and moved file
 * by file over the install, with backups and rollback. VersionInfo formats version strings,
 * compares them, and reads or writes the local version file used before and after an install.
 * Progress reaches the caller's IProgress as status text with an optional percentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorroVo;

/// <summary>
/// Güncelleme indirme + zip uygulama işlemi + bütünlük doğrulama işlemleri.
/// Arayüz iş parçacığını tutmaması için her şey async yürütülür; ilerleme
/// IProgress ile iletilir.
/// </summary>
public sealed class Updater
{
    /// <summary>
    /// A single client serves every request of this Updater: manifest, signature and payloads.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IProgress<UpdateProgress> _progress;

    /// <summary>
    /// The timeout comes from configuration, and the User-Agent carries the running assembly's
    /// version from VersionInfo.Current.
    /// </summary>
    public Updater(IProgress<UpdateProgress> progress)
    {
        _progress = progress;
        _http = new HttpClient { Timeout = AppConfig.HttpTimeout };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MeldaTix-Launcher/" + VersionInfo.Current);
    }

    /// <summary>
    /// A percent of -1 is passed for steps that have no meaningful percentage.
    /// </summary>
    private void Report(string status, int percent = -1) => _progress.Report(new UpdateProgress(status, percent));

    // ----------------------------------------------------------
    //  API
    // ----------------------------------------------------------

    /// <summary>Manifest'i indir. Gerektiğinde güncelle, sonra hazır yolu ver.</summary>
    public async Task<UpdateResult> RunAsync(CancellationToken ct = default)
    {
        // The manifest is downloaded and signature-checked on every run, even when no download
        // follows.
        var check = await CheckAsync(ct);
        if (!check.UpdateAvailable)
        {
            Logger.Info($"Güncel (yerel {check.LocalVersion}). İndirme yok.");
            Report("Başlatılıyor…", 100);
            // When nothing is installed yet, LocalVersion is null, so the server version is
            // reported instead.
            return new UpdateResult { AppExePath = check.AppExePath, Version = check.LocalVersion ?? check.ServerVersion, Updated = false };
        }

        return await ApplyAsync(check.Manifest, ct);
    }

    public async Task<UpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppConfig.InstallDir);
        Report("Güncellemeler denetleniyor…");
        // Raw bytes are kept so that the signature is checked over exactly what the server sent,
        // before any JSON parsing.
        var manifestBytes = await DownloadBytesAsync(Url(AppConfig.ManifestFileName), ct);
        await VerifyManifestSignatureAsync(manifestBytes, ct);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes)
                       ?? throw new InvalidDataException("manifest.json çözümlenemedi.");

        // A manifest is usable in either layout: the legacy single PayloadUrl, or the split layout
        // with an App entry that has a Url.
        var hasApp = !string.IsNullOrWhiteSpace(manifest.PayloadUrl) || (manifest.App is not null && !string.IsNullOrWhiteSpace(manifest.App.Url));
        if (string.IsNullOrWhiteSpace(manifest.Version) || !hasApp)
        {
            throw new InvalidDataException("manifest.json eksik alan içeriyor (version + payload/app).");
        }

        Logger.Info($"Sunucu sürümü: {manifest.Version}, mod: {(manifest.App is not null ? "split(app+runtime)" : "legacy")}");

        // A missing local version counts as older in IsNewer, and a missing exe forces an update
        // even when the versions match.
        var localVersion = VersionInfo.ReadLocalAppVersion();
        var appExePath = Path.Combine(AppConfig.InstallDir, manifest.AppExe);
        var hasAppExe = File.Exists(appExePath);
        var needsUpdate = VersionInfo.IsNewer(manifest.Version, localVersion);

        // PayloadSize prefers the split-mode app size and falls back to the legacy payload size.
        return new UpdateCheck
        {
            UpdateAvailable = needsUpdate || !hasAppExe,
            FirstInstall = !hasAppExe,
            ServerVersion = manifest.Version,
            LocalVersion = localVersion,
            Notes = manifest.Notes,
            Mandatory = manifest.Mandatory,
            PayloadSize = manifest.App?.Size ?? manifest.PayloadSize,
            AppExePath = appExePath,
            Manifest = manifest
        };
    }

    public async Task<UpdateResult> ApplyAsync(UpdateManifest manifest, CancellationToken ct = default)
    {
        // Throws before any download if a matching process runs from the install folder, because
        // open files could make the swap fail midway.
        EnsureAppNotRunning(AppConfig.InstallDir);
        Directory.CreateDirectory(AppConfig.DownloadTempDir);
        var local = VersionInfo.ReadLocalAppVersion();
        var appExePath = Path.Combine(AppConfig.InstallDir, manifest.AppExe);

        // ---- Yeni mod: küçük app + (gerekirse) runtime ----
        if (manifest.App is not null && !string.IsNullOrWhiteSpace(manifest.App.Url))
        {
            // Runtime: yoksa ya da sürüm değiştiyse indir
            if (manifest.Runtime is not null && !string.IsNullOrWhiteSpace(manifest.Runtime.Url))
            {
                // The runtime is fetched again only when the marker file's version differs from
                // the manifest's, or when the app exe is absent. A missing or unreadable marker
                // reads as an empty string, so any non-empty wanted version triggers a download.
                var marker = ReadRuntimeMarker();
                var wantRt = (manifest.Runtime.Version ?? "").Trim();
                var needRuntime = !File.Exists(appExePath) || marker != wantRt;
                if (needRuntime)
                {
                    Report(local is null ? "Çalışma zamanı kuruluyor…" : "Çalışma zamanı güncelleniyor…", 0);
                    var rtZip = await DownloadAndVerifyAsync(AbsUrl(manifest.Runtime.Url), manifest.Runtime.Sha256, manifest.Runtime.Size, "runtime.zip", ct);
                    Report("Çalışma zamanı uygulanıyor…");
                    // The runtime is applied before the app into the same folder, so any file
                    // present in both zips ends up as the app's copy.
                    ApplyPayload(rtZip, AppConfig.InstallDir);
                    try { File.Delete(rtZip); } catch { /* mevcutsa */ }
                    // The marker is written only after a successful apply; if writing fails, the
                    // next run simply downloads the runtime again.
                    WriteRuntimeMarker(wantRt);
                }
                else
                {
                    Logger.Info($"Runtime güncel (rt={marker}); indirilmedi.");
                }
            }

            Report(local is null ? "Kuruluyor…" : "Güncelleniyor…", 0);
            // The app zip is downloaded on every update in split mode, whatever the runtime
            // decision was.
            var appZip = await DownloadAndVerifyAsync(AbsUrl(manifest.App.Url), manifest.App.Sha256, manifest.App.Size, "app.zip", ct);
            Report("Uygulanıyor…");
            ApplyPayload(appZip, AppConfig.InstallDir);
            try { File.Delete(appZip); } catch { /* mevcutsa */ }
        }
        else
        {
            // ---- Eski mod: tek tam zip ----
            Report(local is null ? "Kuruluyor…" : "Güncelleniyor…", 0);
            var zipPath = await DownloadAndVerifyAsync(AbsUrl(manifest.PayloadUrl!), manifest.PayloadSha256, manifest.PayloadSize, "payload.zip", ct);
            Report("Uygulanıyor…");
            ApplyPayload(zipPath, AppConfig.InstallDir);
            try { File.Delete(zipPath); } catch { /* mevcutsa */ }
        }

        // The local version is recorded only after every payload has been applied without
        // throwing.
        VersionInfo.WriteLocalAppVersion(manifest.Version!);

        // This confirms that the applied payloads actually contained the executable named by the
        // manifest.
        if (!File.Exists(appExePath))
        {
            throw new FileNotFoundException("Kurulum sonrası uygulama bulunamadı: " + manifest.AppExe);
        }

        Logger.Info($"Güncelleme tamamlandı → {manifest.Version}");
        Report("Başlatılıyor…", 100);
        return new UpdateResult { AppExePath = appExePath, Version = manifest.Version!, Updated = true };
    }

    /// <summary>Zip'i indirip SHA-256'sını doğrular. Uyuşmazsa bir kez cache-bust
    /// parametresiyle yeniden indirir. Yine uyuşmazsa reddeder. Manifest SHA olmadan asla atlanmaz.</summary>
    private async Task<string> DownloadAndVerifyAsync(string url, string expectedSha, long size, string tmpName, CancellationToken ct)
    {
        // The temporary name is fixed per payload kind, so a leftover file from an earlier run is
        // overwritten by FileMode.Create.
        var zipPath = Path.Combine(AppConfig.DownloadTempDir, tmpName);
        string expected = (expectedSha ?? "").Trim();

        await DownloadFileAsync(url, zipPath, size, ct);
        Report("Doğrulanıyor…");

        // SHA-256 manifestte yoksa bütünlük kanıtlanamaz; sessizce kabul ETME.
        if (expected == "")
        {
            throw new SecurityException(tmpName + " icin manifestte SHA-256 yok; paket dogrulanamaz.");
        }

        // The hash is lowercase hex and is compared case-insensitively, so an uppercase hash in
        // the manifest still matches.
        var hash = await Sha256HexAsync(zipPath, ct);
        if (!hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            // Büyük ihtimal: önbellek eski dosyayı tutuyor → bir kez taze çek.
            Logger.Warn($"SHA uyuşmadı ({tmpName}) beklenen={expected} gerçek={hash}. Cache-bust ile yeniden…");
            Report("Yeniden indiriliyor…", 0);
            // The query separator depends on whether the URL already has one. For example,
            // "…/app.zip" with an expected hash "ab12" becomes "…/app.zip?cb=ab12", which changes
            // the URL so that caches are bypassed.
            var bust = url + (url.Contains('?') ? "&" : "?") + "cb=" + Uri.EscapeDataString(expected);
            await DownloadFileAsync(bust, zipPath, size, ct);
            Report("Doğrulanıyor…");
            hash = await Sha256HexAsync(zipPath, ct);

            if (!hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException(
                    $"{tmpName} SHA-256 uyuşmuyor. Beklenen={expected} Gerçek={hash}. " +
                    "Sunucudaki dosya manifest ile eşleşmiyor (yükleme eksik ya da önbellek bayat olabilir).");
            }
        }

        Logger.Info($"SHA-256 doğrulandı ({tmpName}): " + hash);
        return zipPath;
    }

    /// <summary>
    /// Any read failure is reported as an empty marker rather than thrown.
    /// </summary>
    private static string ReadRuntimeMarker() { try { return File.Exists(AppConfig.LocalRuntimeFile) ? File.ReadAllText(AppConfig.LocalRuntimeFile).Trim() : ""; } catch { return ""; } }
    /// <summary>
    /// Write errors are swallowed, and a null value is written as an empty string.
    /// </summary>
    private static void WriteRuntimeMarker(string v) { try { File.WriteAllText(AppConfig.LocalRuntimeFile, v ?? ""); } catch { /* yazılamasa da sorun değil */ } }

    private static string Url(string file) => AppConfig.UpdateBaseUrl.TrimEnd('/') + "/" + file.TrimStart('/');

    /// <summary>
    /// Manifest payload URLs may be absolute, in which case they are used unchanged, or relative to
    /// the update base URL.
    /// </summary>
    private static string AbsUrl(string maybeRelative) =>
        Uri.TryCreate(maybeRelative, UriKind.Absolute, out _) ? maybeRelative : Url(maybeRelative);

    /// <summary>
    /// Buffers the whole body in memory and throws on any non-success status; it is used only for
    /// the manifest.
    /// </summary>
    private async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    // ----------------------------------------------------------
    //  Manifest imza doğrulaması (gömülü public key)
    // ----------------------------------------------------------

    /// <summary>İmza indirme sonucu: var / yok / çok büyük.</summary>
    internal enum SignatureFetchStatus { Present, Absent, TooLarge }

    /// <summary>
    /// Content is non-null only when Status is Present.
    /// </summary>
    internal readonly record struct SignatureFetch(SignatureFetchStatus Status, string? Content);

    /// <summary>
    /// Manifest imzasını (.sig) indirir.
    ///  - HTTP hatası, ağ hatası/zaman aşımı veya boş gövde → Absent
    ///  - Boyut sınırı aşılırsa → TooLarge
    ///  - Aksi halde → Present (base64 metin)
    /// </summary>
    private async Task<SignatureFetch> FetchManifestSignatureAsync(string url, CancellationToken ct)
    {
        // The response is taken outside the try so that only the request itself is mapped to
        // Absent; later read errors propagate.
        HttpResponseMessage resp;
        try
        {
            resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // This branch covers network errors and HttpClient timeouts, which surface as
            // cancellation while the caller's token is not cancelled. A real caller cancellation
            // is not caught and propagates.
            Logger.Warn($".sig indirilemedi ({ex.GetType().Name}: {ex.Message}) → imza yok kabul edildi.");
            return new SignatureFetch(SignatureFetchStatus.Absent, null);
        }

        using (resp)
        {
            // A 404 or any other error status means "no signature", and
            // VerifyManifestSignatureAsync decides whether that is acceptable.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($".sig sunucudan alınamadı (HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}) → imza yok kabul edildi.");
                return new SignatureFetch(SignatureFetchStatus.Absent, null);
            }

            // Okumayı sınırla ki büyük bir .sig dosyası istemcinin belleğini doldurmasın.
            if (resp.Content.Headers.ContentLength is { } cl && cl > MaxSignatureBytes)
            {
                Logger.Warn($".sig gövdesi çok büyük (bildirilen {cl} bayt > {MaxSignatureBytes}).");
                return new SignatureFetch(SignatureFetchStatus.TooLarge, null);
            }

            // One byte more than the limit is allowed, so a body with no Content-Length that
            // exceeds the limit is detected. For example, 8193 bytes read means the body is too
            // large.
            var buffer = new byte[MaxSignatureBytes + 1];
            int total = 0, n;
            using (var src = await resp.Content.ReadAsStreamAsync(ct))
            {
                // The loop stops at end of stream or once the buffer is full, so at most
                // MaxSignatureBytes+1 bytes are ever read.
                while (total < buffer.Length && (n = await src.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct)) > 0)
                {
                    total += n;
                }
            }
            if (total > MaxSignatureBytes)
            {
                Logger.Warn($".sig gövdesi çok büyük (>{MaxSignatureBytes} bayt).");
                return new SignatureFetch(SignatureFetchStatus.TooLarge, null);
            }

            // The body is expected to be base64 text; surrounding whitespace such as a trailing
            // newline is removed before the emptiness check.
            var sig = Encoding.UTF8.GetString(buffer, 0, total).Trim();
            if (sig.Length == 0)
            {
                Logger.Warn(".sig gövdesi boş → imza yok kabul edildi.");
                return new SignatureFetch(SignatureFetchStatus.Absent, null);
            }
            return new SignatureFetch(SignatureFetchStatus.Present, sig);
        }
    }

    // Maks okunacak imza boyutu.
    internal const int MaxSignatureBytes = 8 * 1024;

    /// <summary>
    /// Manifest.json'un gömülü public key ile imzasını doğrular. İmza yoksa
    /// RequireSignature=false iken atlar; RequireSignature=true iken REDDEDER.
    /// </summary>
    internal async Task VerifyManifestSignatureAsync(byte[] manifestBytes, CancellationToken ct)
    {
        // Without an embedded key nothing can be verified, so the RequireSignature setting alone
        // decides between rejecting and skipping.
        var pemText = AppConfig.ManifestPublicKeyPem?.Trim();
        if (string.IsNullOrWhiteSpace(pemText))
        {
            if (AppConfig.RequireSignature)
            {
                throw new SecurityException(
                    "İmza zorunlu ancak doğrulama için gömülü public key yok (yapı hatası). Güncelleme reddedildi.");
            }
            Logger.Warn("Public key gömülü değil → imza doğrulaması atlandı (geliştirme modu).");
            return;
        }

        // The signature file sits next to the manifest under the same base URL.
        var fetch = await FetchManifestSignatureAsync(Url(AppConfig.ManifestSignatureFileName), ct);

        // An oversized signature is rejected whatever RequireSignature says, unlike an absent one.
        if (fetch.Status == SignatureFetchStatus.TooLarge)
        {
            throw new SecurityException($"Manifest imza dosyası makul boyutu aşıyor (>{MaxSignatureBytes} bayt); imza kabul edilmedi.");
        }

        if (fetch.Status == SignatureFetchStatus.Absent)
        {
            if (AppConfig.RequireSignature)
            {
                throw new SecurityException("Manifest imzası (.sig) sunucuda bulunamadı, ancak imza zorunlu.");
            }
            Logger.Warn(".sig yok, imza doğrulaması atlandı.");
            return;
        }

        // Invalid base64 becomes a SecurityException, so every signature failure surfaces as the
        // same exception type.
        byte[] signature;
        try { signature = Convert.FromBase64String(fetch.Content!); }
        catch (FormatException) { throw new SecurityException("Manifest imzası base64 olarak çözülemedi."); }

        using (var rsa = RSA.Create())
        {
            // The embedded key must be a PEM that RSA.ImportFromPem accepts; a malformed key
            // throws here.
            rsa.ImportFromPem(pemText);
            // Verifies an RSA PKCS#1 v1.5 signature over the SHA-256 of the exact manifest bytes.
            var ok = rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!ok)
                throw new SecurityException("Manifest imzası GEÇERSİZ. Güncelleme reddedildi (sahte/değiştirilmiş olabilir).");
            Logger.Info("Manifest imzası doğrulandı.");
        }
    }

    // ----------------------------------------------------------
    //  Dosya indirme (ilerlemeyi raporlayarak)
    // ----------------------------------------------------------

    private async Task DownloadFileAsync(string url, string destPath, long expectedSize, CancellationToken ct)
    {
        // Headers are read first, so the body is streamed to disk in 1 MiB chunks instead of being
        // buffered.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // The server's Content-Length is preferred; otherwise the manifest size is used; if
        // neither is known, no percentage is shown.
        var total = resp.Content.Headers.ContentLength ?? (expectedSize > 0 ? expectedSize : -1);

        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using FileStream dst = new(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);

        var buffer = new byte[1 << 20];
        long read = 0;
        int lastPercent = -1;
        int n;
        // The destination is truncated on open, so a retry with the cache-bust URL fully replaces
        // the first download.
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;

            if (total > 0)
            {
                // Integer percent is reported only when it changes. For example, 1,048,576 bytes
                // read out of 4,000,000 gives 26; the multiplication happens before the division
                // to keep precision.
                var p = (int)(read * 100 / total);
                if (p != lastPercent)
                {
                    lastPercent = p;
                    Report($"İndiriliyor… %{p}", p);
                }
            }
            else
            {
                Report("İndiriliyor…");
            }
        }
    }

    // ----------------------------------------------------------
    //  SHA-256 + zip uygulama
    // ----------------------------------------------------------

    private static async Task<string> Sha256HexAsync(string path, CancellationToken ct)
    {
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        // The stream is hashed asynchronously so that large payloads do not block the caller.
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            // Each byte becomes two lowercase hex digits, so a SHA-256 yields a 64-character
            // string.
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }

    /// <summary>Kurulum dizininden çalışan bir MeldaTix süreci varsa güncellemeyi durdurur;
    /// açık dosyalar taşımayı başarısız kılabilir, bu yüzden ön-denetim yap.</summary>
    private static void EnsureAppNotRunning(string destDir)
    {
        // The trailing separator makes "C:\App" match "C:\App\x.exe" but not "C:\App2\x.exe".
        var path = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var p in Process.GetProcesses())
        {
            string? file = null;
            try
            {
                // The current process and processes with other names are skipped before touching
                // MainModule.
                if (p.Id == Environment.ProcessId) continue;
                if (!p.ProcessName.Equals("MeldaTix", StringComparison.OrdinalIgnoreCase)) continue;
                // Reading MainModule can throw for processes of other users or other bitness; such
                // processes are skipped. The finally block disposes the Process in every case, and
                // the path is already captured as a string.
                file = p.MainModule?.FileName;  // erişim hatası olursa sessizce atla
            }
            catch
            {
                continue;
            }
            finally
            {
                p.Dispose();
            }

            // Only a process whose executable lies under the install folder blocks the update; the
            // same name elsewhere does not.
            if (file is not null && Path.GetFullPath(file).StartsWith(path, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("MeldaTix çalışıyor. Güncellemeyi uygulamak için önce kapatılmalı.");
            }
        }
    }

    /// <summary>
    /// Extraction and replacement are split so that a corrupt or malicious zip never touches the
    /// install folder.
    /// </summary>
    private static void ApplyPayload(string zipPath, string destDir)
    {
        // 1) Önce temiz bir sahneleme dizinine güvenli çıkar (Zip Slip korumasıyla).
        var stage = Path.Combine(destDir, ".stage");
        // A leftover stage from an interrupted run is cleared first, so stale files are never
        // swapped in.
        TryDeleteDir(stage);
        Directory.CreateDirectory(stage);
        try
        {
            // On extraction failure the partial stage is removed and the original exception is
            // rethrown.
            ExtractZipSafely(zipPath, stage);
        }
        catch
        {
            TryDeleteDir(stage);
            throw;
        }

        // 2) Takas: her dosyayı yerine taşı; başarısızlıkta geri al.
        try
        {
            // The stage lives inside the install folder, so File.Move stays on the same volume; it
            // is removed whether the swap succeeds or not.
            SwapIntoPlace(stage, destDir);
        }
        finally
        {
            TryDeleteDir(stage);
        }
    }

    /// <summary>
    /// Best-effort recursive delete; a locked file leaves the folder in place without raising an
    /// error.
    /// </summary>
    private static void TryDeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
        catch { /* eski dizin silinemese de sorun değil */ }
    }

    /// <summary>Stage'deki dosyaları hedefe taşır; mevcut dosyalar önce .bak-upd olarak yedeklenir.
    /// Bir hata olursa yapılan taşımalar geri alınır ve hata yeniden fırlatılır ki dışarıdaki
    /// try/finally stage'i silsin.</summary>
    private static void SwapIntoPlace(string stage, string dest)
    {
        // Each entry pairs a target with its backup path, or null when the file is new; it drives
        // both the final cleanup and the rollback.
        var undo = new List<(string Target, string? Backup)>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(stage, file);
                var target = Path.Combine(dest, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                string? backup = null;
                if (File.Exists(target))
                {
                    // An existing file is renamed aside rather than overwritten, so it can be
                    // restored; a stale backup with the same name is deleted first.
                    backup = target + ".bak-upd";
                    try { File.Delete(backup); } catch { }
                    File.Move(target, backup);
                }

                // The entry is recorded before the move, so a failing move is still rolled back
                // and its backup restored.
                undo.Add((target, backup));
                File.Move(file, target); // aynı disk — kopyalamadan taşıma
            }

            // Backups are discarded only after every file has moved successfully.
            foreach (var (_, backup) in undo)
            {
                if (backup is not null) { try { File.Delete(backup); } catch { } }
            }
        }
        catch
        {
            Logger.Warn("Takas başarısız — kurulum eski hâline geri alınıyor.");
            // Rollback runs in reverse order: each new file is deleted and its backup is moved
            // back; new files with no backup simply disappear. Errors are ignored so that as much
            // as possible is restored before rethrowing.
            for (int i = undo.Count - 1; i >= 0; i--)
            {
                var (target, backup) = undo[i];
                try { if (File.Exists(target)) { File.Delete(target); } } catch { }
                try { if (backup is not null && File.Exists(backup)) { File.Move(backup, target); } } catch { }
            }
            throw;
        }
    }

    private static void ExtractZipSafely(string zipPath, string destDir)
    {
        // Resolving the folder with a trailing separator lets the prefix test below reject sibling
        // paths that share a name prefix.
        var fullDest = Path.GetFullPath(destDir + Path.DirectorySeparatorChar);

        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Entries with an empty Name are folder entries; the needed folders are created from
            // file paths instead.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // Zip Slip koruması: çıkış dizininin dışına asla taşma.
            var outPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
            // Entry names containing ".." or absolute paths resolve outside the stage and abort
            // the whole extraction.
            if (!outPath.StartsWith(fullDest, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("Zip Slip engellendi: " + entry.FullName);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            // Overwriting lets a duplicate entry name replace the earlier one instead of failing.
            entry.ExtractToFile(outPath, overwrite: true);
        }
    }
}

/// <summary>Sürüm karşılaştırma + yerel kurulum dosyaları.</summary>
public static class VersionInfo
{
    /// <summary>Bu exe'nin sürümü (csproj &lt;Version&gt; veya assembly).</summary>
    public static string Current
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Güncellemeler menüsünde/listede gösterim için sürüm metni. Yama (son rakam) 0 ise
    /// kullanıcıya gösterilmez: "2.0.0"/"2.1.0" → "2.0"/"2.1"; yama 0 değilse olduğu gibi: 2.0.1.
    /// </summary>
    public static string Pretty(string? v)
    {
        // Null or blank input is returned as is, with null mapped to an empty string.
        if (string.IsNullOrWhiteSpace(v))
        {
            return v ?? "";
        }
        // Strings outside the N.N[.N][-rN] shape, such as "2" or "2.0.0-beta", are returned
        // trimmed but otherwise untouched.
        var t = v.Trim();
        // -rN eki (2.0.0-r4 → 2.0.0) atılır + yama 0 ise gösterilmez
        var m = Regex.Match(t, @"^(\d+)\.(\d+)(?:\.(\d+))?(?:-r\d+)?$");
        if (!m.Success)
        {
            return t;
        }
        // A missing patch counts as zero: "2.1" → "2.1", "2.0.1-r3" → "2.0.1".
        var p = m.Groups[3].Success ? m.Groups[3].Value : "0";
        return p == "0" ? $"{m.Groups[1].Value}.{m.Groups[2].Value}" : $"{m.Groups[1].Value}.{m.Groups[2].Value}.{p}";
    }

    /// <summary>
    /// Kullanıcıya dönük sürüm metni: AssemblyInformationalVersion'dan commit kısmı (+sha)
    /// atılır; yoksa <see cref="Current"/> kullanılır.
    /// </summary>
    public static string Display
    {
        // Only the text before a '+' is kept: "1.4.2+abc123" → "1.4.2". A '+' at position 0 keeps
        // the whole string.
        get
        {
            var info = Assembly.GetExecutingAssembly()
                               .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrWhiteSpace(info))
            {
                return Current;
            }
            // Falls back to Current when the informational version attribute is absent or blank.
            var plus = info.IndexOf('+');
            return plus > 0 ? info[..plus] : info; // commit kısmı (+sha) atlandı
        }
    }

    /// <summary>
    /// Returns null when the file is missing, blank or unreadable, which IsNewer and the install
    /// messages treat as "nothing installed".
    /// </summary>
    public static string? ReadLocalAppVersion()
    {
        try
        {
            if (!File.Exists(AppConfig.LocalVersionFile))
            {
                return null;
            }
            var v = File.ReadAllText(AppConfig.LocalVersionFile).Trim();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The install folder is created first, so this works even on a first install.
    /// </summary>
    public static void WriteLocalAppVersion(string version)
    {
        Directory.CreateDirectory(AppConfig.InstallDir);
        File.WriteAllText(AppConfig.LocalVersionFile, version.Trim());
    }

    /// <summary>Sunucu sürümü yerelden daha mı yeni?</summary>
    public static bool IsNewer(string serverVersion, string? localVersion)
    {
        // With no local version, any server version counts as newer.
        if (string.IsNullOrWhiteSpace(localVersion))
        {
            return true;
        }

        // Numeric comparison orders "1.10.0" above "1.9.0". If either side fails to parse, any
        // difference other than case counts as newer, so that case can also move to a lower
        // version.
        if (Version.TryParse(Normalize(serverVersion), out var server)
            && Version.TryParse(Normalize(localVersion), out var local))
        {
            return server > local;
        }

        // Sayıya çevrilemiyorsa: farklılık → güncelle
        return !string.Equals(serverVersion.Trim(), localVersion.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A leading "v" is stripped, and single numbers gain ".0" so that Version.TryParse accepts
    /// them: "v3" → "3.0".
    /// </summary>
    private static string Normalize(string v)
    {
        v = v.Trim().TrimStart('v', 'V');
        return v.Contains('.') ? v : v + ".0";
    }
}
