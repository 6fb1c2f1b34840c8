namespace TorroVo;

/// <summary>Arayüze giden ilerleme bildirimi. Percent -1 yalnızca durum metnidir.</summary>
public readonly record struct UpdateProgress(string Status, int Percent);

/// <summary>Güncelleme sonucu: başlatılacak exe ve kurulu sürüm.</summary>
public sealed class UpdateResult
{
    public string AppExePath { get; init; } = "";
    public string Version { get; init; } = "";
    public bool Updated { get; init; }
}

/// <summary>Manifest denetimi: sunucu ve yerel sürüm, güncelleme gerekip gerekmediği.</summary>
public sealed class UpdateCheck
{
    public bool UpdateAvailable { get; init; }
    public bool FirstInstall { get; init; }
    public string ServerVersion { get; init; } = "";
    public string? LocalVersion { get; init; }
    public string? Notes { get; init; }
    public bool Mandatory { get; init; }
    public long PayloadSize { get; init; }
    public string AppExePath { get; init; } = "";
    public UpdateManifest Manifest { get; init; } = new();
}

/// <summary>
/// Sunucudaki manifest.json. Eski mod: tek Payload* zip'i; yeni (split) mod: App + Runtime paketleri.
/// JSON anahtarları özellik adlarıdır.
/// </summary>
public sealed class UpdateManifest
{
    public string? Version { get; set; }
    public string? Notes { get; set; }
    public bool Mandatory { get; set; }
    public string AppExe { get; set; } = "MeldaTix.exe";

    public string? PayloadUrl { get; set; }
    public string? PayloadSha256 { get; set; }
    public long PayloadSize { get; set; }

    public UpdatePackage? App { get; set; }
    public UpdatePackage? Runtime { get; set; }
}

/// <summary>Split moddaki tek paket (app.zip ya da runtime.zip).</summary>
public sealed class UpdatePackage
{
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public long Size { get; set; }
    public string? Version { get; set; }
}
