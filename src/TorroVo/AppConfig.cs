/*
 * Holds the launcher's fixed settings: the update server base address and the manifest public key,
 * each taken from an environment variable when set or else from a built-in value, plus file paths
 * rooted in a per-user folder under roaming application data. Both overridable values are read
 * once when the class is first used, and their public setters let other code replace them later.
 */
using System;
using System.IO;

namespace TorroVo;

/// <summary>
/// Sabit ayarlar. Güncelleme sunucusunu değiştirmek için YALNIZCA UpdateBaseUrl satırını düzenle.
/// Tüm URL'ler bu taban adrese göre türetilir.
/// </summary>
public static class AppConfig
{
    public static string UpdateBaseUrl { get; set; } = Environment.GetEnvironmentVariable("MELDATIX_UPDATE_URL") ?? "https://guard.meldatix.example/";

    public const string AppName = "MeldaTix";

    // Kalıcı veri: %AppData%\UcuzGames (Roaming). Kullanıcı profiline yazar → Yönetici yetkisi isteme yok.
    public static string InstallDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);

    /// <summary>
    /// These paths are rebuilt on each read from InstallDir, which is fixed once, when the class is
    /// first used.
    /// </summary>
    public static string LocalVersionFile => Path.Combine(InstallDir, "version.txt");
    public static string LocalRuntimeFile => Path.Combine(InstallDir, "runtime.txt");
    public static string DownloadTempDir => Path.Combine(InstallDir, ".cache");
    public static string LogFile => Path.Combine(InstallDir, "launcher.log");

    public static TimeSpan HttpTimeout => TimeSpan.FromMinutes(10);

    /// <summary>
    /// A PEM-encoded public key; when the environment variable is set, its value replaces the
    /// entire built-in key.
    /// </summary>
    public static string ManifestPublicKeyPem { get; set; } = Environment.GetEnvironmentVariable("MELDATIX_MANIFEST_KEY") ??
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAmQKfBjO4KCBEXMIobFyS\n" +
        "Wrmv3lEMQtybmsizRwlP0Y5AWQtldrEJIxkrjjMwz89GZ27HNBHhF3NYEx9zTuAB\n" +
        "ppzqXRWn7EJF5R2dbly2v5mrlWWoernogS3jc9VrJa1Sea/BqD8pN3bHrt34aaFZ\n" +
        "7/HVEU7E3PsBhuICX4uNhcadizO8EgXNEi6L6hZRxWD5C7Bm8W3IcYQznJdwMQCE\n" +
        "3yuH47KMUCaAV14yz9eECilDTH0NpkSQPRSo0EdQFfB5DODSPV0GewW0mYcRWbuV\n" +
        "R3B4Hkic0QrVVOYS0ucBkKXX88Y522q2on55haKN72V3Mxci1HztSVidwgz5v124\n" +
        "KQIDAQAB\n" +
        "-----END PUBLIC KEY-----";
    /// <summary>
    /// Defaults to true and, like the two values above, can be changed at runtime.
    /// </summary>
    public static bool RequireSignature { get; set; } = true;

    public const string ManifestFileName = "manifest.json";
    public const string ManifestSignatureFileName = "manifest.json.sig";
}
