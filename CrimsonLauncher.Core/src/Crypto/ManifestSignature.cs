using System.Security.Cryptography;

namespace CrimsonLauncher.Core.Crypto;

/// <summary>
/// ECDSA P-256 + SHA-256 sobre el manifest.lock tal cual.
/// </summary>
public static class ManifestSignature
{
    /// <summary>
    /// Genera un par de llaves nuevo. Devuelve (publicKeyBase64, privateKeyBase64): la
    /// publica en SPKI y la privada en PKCS#8, ambas en base64.
    /// </summary>
    public static (string PublicKeyBase64, string PrivateKeyBase64) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        var priv = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        return (pub, priv);
    }

    /// <summary>
    /// Sign recibe la llave privada en pkcs8 base64 y firma el manifest.lock tal cual.
    /// </summary>
    public static string Sign(byte[] manifestBytes, string privateKeyBase64)
    {
        // No curve is given here. The curve comes from the imported PKCS#8 key.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        // SignData defaults to the fixed-size r||s format (64 bytes for P-256). This is the raw
        // form that Verify expects.
        var sig = ecdsa.SignData(manifestBytes, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// Verify recibe la llave publica en spki base64, la firma en formato raw base64 y los bytes
    /// del manifest.lock.
    /// </summary>
    public static bool Verify(byte[] manifestBytes, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            // Malformed base64, a bad key or a non-matching signature all return false, so callers
            // can't tell these cases apart.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            var sig = Convert.FromBase64String(signatureBase64);
            return ecdsa.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
