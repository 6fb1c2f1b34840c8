/*
 * Adds two extension methods for .NET Framework: one loads an RSA public key from PEM text through
 * BouncyCastle, the other hashes a stream asynchronously.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace TorroVo;

/// <summary>
/// net48'de olmayan RSA.ImportFromPem ve HashAlgorithm.ComputeHashAsync karşılıkları.
/// </summary>
internal static class NetFxCompat
{
    /// <summary>SubjectPublicKeyInfo PEM'ini ("BEGIN PUBLIC KEY") RSA anahtarına yükler.</summary>
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        using var reader = new StringReader(pem);
        // The reader returns whatever PEM object it finds first, so any other object, or none,
        // fails this pattern and throws.
        if (new PemReader(reader).ReadObject() is not RsaKeyParameters key)
            throw new CryptographicException("PEM bir RSA public key içermiyor.");
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
    }

    public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm hash, Stream stream, CancellationToken ct)
    {
        // A single 1 MiB buffer is reused for every read.
        var buffer = new byte[1 << 20];
        int n;
        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            hash.TransformBlock(buffer, 0, n, null, 0);
        // The zero-length final block finishes the digest, and Hash is only readable after this
        // call.
        hash.TransformFinalBlock(buffer, 0, 0);
        return hash.Hash;
    }
}
