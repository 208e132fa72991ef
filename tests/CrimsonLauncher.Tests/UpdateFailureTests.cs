/*
 * Checks UpdateFailure.Describe, which turns an exception chain into a user-facing sentence in the
 * configured language. The first test walks nested inner exceptions to find the one that decides
 * the wording. The second checks the combined wording for an origin failure followed by a mirror
 * failure, in English and Spanish. The file also declares the Global collection, which keeps every
 * class touching process-wide state from running in parallel with others.
 */
using System.Net.Http;
using System.Security.Authentication;
using CrimsonLauncher.Core.Localization;
using CrimsonLauncher.Core.Manifest;
using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.Tests;

/// <summary>Tests that touch process-wide state (Textos, LauncherLog, LauncherSettings) run one at a time.</summary>
[CollectionDefinition("Global", DisableParallelization = true)]
public class GlobalCollection;

[Collection("Global")]
public class UpdateFailureTests
{
    [Fact]
    public void Describe_walks_the_chain_and_picks_the_outermost_match()
    {
        // The language is set explicitly so the English prefixes below match.
        Textos.Configurar(Idioma.English);
        var inner = new HttpRequestException("x", new AuthenticationException());
        // The AuthenticationException sits two levels down, under an HttpRequestException, and
        // still decides the sentence.
        Assert.StartsWith("The secure connection", UpdateFailure.Describe(new IOException("io", inner)));
        Assert.StartsWith("This update was refused", UpdateFailure.Describe(
            new InvalidOperationException("w", new ManifestPathRejectedException("p"))));
        Assert.StartsWith("Your game is unchanged", UpdateFailure.Describe(new ManifestRolledBackException(1, 2)));
        // A cancellation caused by a TimeoutException is worded as a slow server.
        Assert.StartsWith("The update server took too long", UpdateFailure.Describe(
            new TaskCanceledException("t", new TimeoutException())));
        Assert.StartsWith("Could not update the game files", UpdateFailure.Describe(new IOException("a", new InvalidDataException())));
        // When nothing in the chain is recognised, the generic sentence is returned.
        Assert.Equal(UpdateFailure.Generic, UpdateFailure.Describe(new InvalidOperationException()));
    }

    [Fact]
    public void Describe_mirror_fallback_wording_in_english_and_spanish()
    {
        try
        {
            Textos.Configurar(Idioma.English);
            // When both servers are unreachable, the usual reachability sentence gets one more
            // sentence about the backup server.
            var unreachable = new MirrorFallbackFailedException(new HttpRequestException("cdn"), new HttpRequestException("mirror"));
            Assert.Equal("Could not reach the update server. Please check your internet connection and try again. The backup server could not be reached either.",
                UpdateFailure.Describe(unreachable));
            var untrusted = new MirrorFallbackFailedException(new HttpRequestException("cdn"),
                new InvalidOperationException("w", new MirrorIndexStaleException(1, 2)));
            Assert.StartsWith("The main update server could not be reached, and the backup server's data", UpdateFailure.Describe(untrusted));
            Assert.StartsWith("The main update server could not be reached, and the backup server has an older", UpdateFailure.Describe(
                new MirrorFallbackFailedException(new HttpRequestException("cdn"), new ManifestRolledBackException(null, 2))));

            Textos.Configurar(Idioma.Espanol);
            Assert.EndsWith(" Tampoco se pudo contactar al servidor de respaldo.", UpdateFailure.Describe(unreachable));
            Assert.StartsWith("No se pudo contactar al servidor principal", UpdateFailure.Describe(untrusted));
        }
        finally
        {
            Textos.Configurar(Idioma.English);
        }
    }
}
