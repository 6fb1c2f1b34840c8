using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

namespace ObbeNix.Core;

/// <summary>
/// Oyun kartından gelen <c>meldatix://</c> deep link'lerini ayrıştırır ve
/// zaten açık olan UYGULAMAMIZA ulaştırır (named pipe — tek örnek korunur).
/// Yalnızca Windows (kullanıcıya özel pipe adı + AllowSetForegroundWindow).
/// </summary>
public static class DeepLink
{
    public enum Kind { None, GarteNex, Game }

    /// <summary>Ayrıştırılmış ve eşleme tablosuna uyan sağlam bir link. Default() = None; IsValid yalnızca Game/GarteNex.</summary>
    public readonly record struct Target(Kind Kind, int ProductId)
    {
        public static readonly Target None = new(Kind.None, 0);
        public bool IsValid => Kind != Kind.None;
        public string ToCanonical() => Kind switch
        {
            Kind.GarteNex => "meldatix://gartenex",
            Kind.Game => "meldatix://oyun/" + ProductId,
            _ => "",
        };
    }

    // Sıkı desen: boşluk/kontrol/dosya yolu/fazladan segment YOK.
    private static readonly Regex Desen = new(
        @"^meldatix://(?:(?<p>gartenex)|oyun/(?<id>[0-9]{1,9}))/?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// This limit is applied both before and after Trim, so the 66-byte buffer in ReadMessage
    /// always holds a full link plus '\n'.
    /// </summary>
    public const int MaxLength = 64;
    public const string FocusMessage = "focus";

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false, EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>
    /// Tek ham argüman → Target. Kırpıldıktan sonra sıkı desene uymayan HER şey None.
    /// `meldatix://oyun/1/../../pay` GİBİ ÇOK-SEGMENTLİ girdi ASLA eşleşmez.
    /// </summary>
    public static Target Parse(string? raw)
    {
        // Checking the length before Trim avoids trimming an oversized argument.
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxLength)
            return Target.None;
        string v = raw.Trim();
        if (v.Length == 0 || v.Length > MaxLength)
            return Target.None;
        // Sıkı karakter kapısı: printable ASCII dışı (boşluk/kontrol/Unicode) → reddet (regex'ten ÖNCE).
        foreach (char c in v)
            if (c < '!' || c > '~')
                return Target.None;

        Match m;
        // A match that passes the 100 ms timeout counts as no match, not as an error.
        try { m = Desen.Match(v); }
        catch (RegexMatchTimeoutException) { return Target.None; }
        if (!m.Success) return Target.None;
        if (m.Groups["p"].Success) return new Target(Kind.GarteNex, 0);
        // NumberStyles.None allows digits only, with no sign or whitespace. Nine digits at most
        // (999999999) always fits in int. The id > 0 check rejects "0" and "000".
        if (int.TryParse(m.Groups["id"].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int id) && id > 0)
            return new Target(Kind.Game, id);
        return Target.None;
    }

    /// <summary>args'tan İLK geçerli deep link. En fazla ilk 8 argüman taranır.</summary>
    public static Target FromArgs(string[]? args)
    {
        if (args is null)
            return Target.None;
        int sayac = 0;
        foreach (string a in args)
        {
            // Only the first 8 arguments are parsed. A valid link in a later position is ignored.
            if (++sayac > 8) break; // çok argümana karşı tavan
            Target d = Parse(a);
            if (d.IsValid) return d;
        }
        return Target.None;
    }

    /// <summary>Kullanıcıya özel pipe adı (SID; alınamazsa kullanıcı adı).</summary>
    public static string PipeName
    {
        get
        {
            string sid;
            // Falls back to the user name when the SID is missing or cannot be read, so the pipe
            // name stays per-user.
            try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
            catch { sid = Environment.UserName; }
            return "MeldaTix.DeepLink." + sid;
        }
    }

    /// <summary>
    /// Çalışan örneğe mesaj yollar. Deep link mesajları SIKI desene uymalı;
    /// "focus" ayrı sabit kontrol mesajı.
    /// </summary>
    public static bool SendToRunning(string message, int timeoutMs = 1500)
    {
        // Only "focus" or a link that matches the strict pattern is ever written to the pipe.
        if (message != FocusMessage && !Parse(message).IsValid)
            return false;
        // Çalışan örneğin pencereyi öne getirebilmesine izin ver.
        try { AllowSetForegroundWindow(-1); } catch { }
        try
        {
            using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out,
                PipeOptions.None);
            // Throws if no server answers within timeoutMs. The catch below turns that into false.
            c.Connect(timeoutMs);
            // The '\n' terminator is what ReadMessage stops on.
            var bytes = Encoding.ASCII.GetBytes(message + "\n");
            c.Write(bytes, 0, bytes.Length);
            c.Flush();
            return true;
        }
        catch { return false; }      // çalışan örnek yoksa false
    }

    /// <summary>Tek mesajı okur (satır sonu veya EOF'a kadar, en fazla 66 bayt) ve kırpar.</summary>
    public static string ReadMessage(Stream s)
    {
        byte[] buf = new byte[66];
        int n = 0;
        while (n < buf.Length)
        {
            int r = s.Read(buf, n, buf.Length - n);
            if (r <= 0) break;
            n += r;
            // Reading stops at the first '\n'. Any bytes after it in the same read are dropped.
            if (Array.IndexOf(buf, (byte)'\n', 0, n) >= 0) break;
        }
        string msg = Encoding.ASCII.GetString(buf, 0, n);
        int nl = msg.IndexOf('\n');
        if (nl >= 0) msg = msg[..nl];
        // Trim also removes a trailing '\r'.
        return msg.Trim();
    }
}
