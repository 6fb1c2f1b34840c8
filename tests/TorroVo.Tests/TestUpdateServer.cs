using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace TorroVo.Tests;

/// <summary>
/// An update server on 127.0.0.1 for one test: serves the bytes the test puts under a path (a path with
/// its query wins over the bare path), signs manifests with a key made here, and records each request.
/// It points AppConfig at itself and, on Dispose, back at the built-in values.
/// </summary>
sealed class TestUpdateServer : IDisposable
{
    private static readonly RSA Key = new RSACryptoServiceProvider(2048);
    private static readonly string BuiltInUrl = AppConfig.UpdateBaseUrl, BuiltInPem = AppConfig.ManifestPublicKeyPem;

    private readonly HttpListener _listener = new();
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<string> Requests { get; } = new();

    public TestUpdateServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(Serve);
        AppConfig.UpdateBaseUrl = $"http://127.0.0.1:{port}/";
        AppConfig.ManifestPublicKeyPem = PublicPem(Key);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var url = ctx.Request.Url!;
            Requests.Enqueue(url.PathAndQuery);
            if (Files.TryGetValue(url.PathAndQuery, out var body) || Files.TryGetValue(url.AbsolutePath, out body))
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    /// <summary>Serves manifest.json as JSON of <paramref name="manifest"/> and its signature by <paramref name="signer"/>.</summary>
    public void PublishManifest(object manifest, RSA? signer = null)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest);
        Files["/manifest.json"] = json;
        var sig = (signer ?? Key).SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Files["/manifest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(sig));
    }

    /// <summary>Serves a legacy-mode release: one payload zip and its manifest.</summary>
    public void PublishLegacy(string version, byte[] zip)
    {
        Files["/payload.zip"] = zip;
        PublishManifest(new { Version = version, PayloadUrl = "payload.zip", PayloadSha256 = Sha256(zip), PayloadSize = zip.Length });
    }

    public static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                    w.Write(text);
        return ms.ToArray();
    }

    private static string PublicPem(RSA rsa)
    {
        var sw = new StringWriter();
        var pem = new PemWriter(sw);
        pem.WriteObject(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
        pem.Writer.Flush();
        return sw.ToString();
    }

    public void Dispose()
    {
        _listener.Close();
        AppConfig.UpdateBaseUrl = BuiltInUrl;
        AppConfig.ManifestPublicKeyPem = BuiltInPem;
    }
}
