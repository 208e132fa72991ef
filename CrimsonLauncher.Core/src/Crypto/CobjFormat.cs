using System.Security.Cryptography;

namespace CrimsonLauncher.Core.Crypto;

/// <summary>
/// Formato de los blobs cifrados (.cobj). Los blobs <c>.cobj</c> llevan una cabecera de 36 bytes:
/// <code>
///   bytes 0..3     "CPK1"        magia del formato
///   byte  4        flags         1 = AES-256-GCM
///   bytes 5..7     relleno
///   bytes 8..19    nonce         12 bytes derivados del SHA-256 del contenido
///   bytes 20..35   tag GCM       16 bytes de integridad
///   bytes 36..     ciphertext
/// </code>
/// La clave de contenido es de 32 bytes.
/// </summary>
public static class CobjFormat
{
    public static ReadOnlySpan<byte> Magic => "CPK1"u8;

    public const int HeaderSize = 36;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Valor del byte de flags que indica que el payload va encriptado con AES-256-GCM.</summary>
    public const byte FlagAesGcm = 0x01;

    /// <summary>
    /// A blob of exactly 36 bytes passes this check and decrypts to an empty payload.
    /// </summary>
    public static bool IsCobj(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize && data.Slice(0, 4).SequenceEqual(Magic);

    public static byte[] Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key32)
    {
        if (key32.Length != 32)
            throw new ArgumentException("Content key must be 32 bytes.", nameof(key32));

        // Nonce derivado del contenido: el mismo objeto produce el mismo .cobj
        // entre builds.
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(plaintext, digest);
        // The same plaintext always gives the same nonce, so identical content and key produce
        // byte-identical output.
        var nonce = digest[..NonceSize];

        // The output is always 36 bytes longer than the input. Bytes 5..7 stay zero from the array
        // allocation.
        var result = new byte[HeaderSize + plaintext.Length];
        var span = result.AsSpan();

        Magic.CopyTo(span[..4]);
        span[4] = FlagAesGcm;

        nonce.CopyTo(span[8..(8 + NonceSize)]);

        var tag = span[20..(20 + TagSize)];
        var ct = span[HeaderSize..];

        using var aes = new AesGcm(key32, TagSize);
        // The magic is passed as associated data, so Decrypt must pass the same four bytes or
        // authentication fails.
        aes.Encrypt(nonce, plaintext, ct, tag, Magic);

        return result;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> cobj, ReadOnlySpan<byte> key32)
    {
        if (!IsCobj(cobj))
            throw new InvalidDataException("Not a .cobj blob (bad magic).");

        var flags = cobj[4];
        if (flags != FlagAesGcm)
            throw new InvalidDataException($"Unsupported .cobj flags: {flags}.");

        var nonce = cobj[8..(8 + NonceSize)];
        var tag = cobj[20..(20 + TagSize)];
        var ct = cobj[HeaderSize..];

        var plain = new byte[ct.Length];
        using var aes = new AesGcm(key32, TagSize);
        // A wrong key, or any change to the nonce, tag, ciphertext or magic, makes this throw a
        // CryptographicException, and no plaintext is returned.
        aes.Decrypt(nonce, ct, tag, plain, Magic);
        return plain;
    }

    /// <summary>Clave de contenido (32 bytes aleatorios) en hex lowercase.</summary>
    public static string GenerateContentKeyHex() =>
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}

/// <summary>
/// Hashes SHA-256 en hex lowercase.
/// </summary>
public static class Hashing
{
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, useAsync: true);
        return await Sha256StreamAsync(fs, ct).ConfigureAwait(false);
    }

    public static async Task<string> Sha256StreamAsync(Stream stream, CancellationToken ct = default)
    {
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(bytes);
    }

    public static string Sha256Bytes(ReadOnlySpan<byte> data)
    {
        var bytes = SHA256.HashData(data);
        return Convert.ToHexStringLower(bytes);
    }
}
