using System.Security.Cryptography;
using System.Text;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// OS object names (mutexes and the like) scoped to a directory, so two independent
/// installations of this launcher on the same machine don't share one object name and
/// contend with each other.
/// </summary>
public static class DirectoryScopedName
{
    /// <summary>
    /// Stable hex key for a directory. Lower-cased before hashing: on Windows two spellings
    /// of the same directory path must collapse to one key, and nothing here depends on the
    /// key being reversible.
    /// </summary>
    public static string HashOf(string directory)
    {
        string canon;
        // GetFullPath resolves relative segments and the trailing separator is dropped, so
        // "C:\Games\" and "c:\games" hash to the same key.
        try { canon = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).ToLowerInvariant(); }
        catch { canon = directory.ToLowerInvariant(); } // best-effort; a mismatch beats a crash formatting a name
        // Keeps the first 32 hex characters, which is 128 of the 256 digest bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canon)))[..32];
    }

    /// <summary><c>Local\\CrimsonPirates.&lt;purpose&gt;.&lt;hash(directory)&gt;</c> — <c>Local</c>
    /// rather than <c>Global</c>, whose creation needs a privilege a plain user account lacks.</summary>
    public static string MutexName(string purpose, string directory)
        => "Local\\CrimsonPirates." + purpose + "." + HashOf(directory);
}
