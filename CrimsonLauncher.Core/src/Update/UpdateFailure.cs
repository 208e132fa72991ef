/*
 * Turns an update exception into one user-facing sentence, each given to T in English and Spanish.
 * Describe hands a MirrorFallbackFailedException to DescribeMirrorFallbackFailure. Otherwise it
 * scans the whole inner-exception chain once for an AuthenticationException, then makes a second
 * scan that tests each level against the categories in order. DescribeMirrorFallbackFailure looks
 * through the backup server's failure for rollback or trust faults, and otherwise describes the
 * main server's failure through Describe with a sentence appended. GameLaunchException is the one
 * type declared here and has its own wording in Describe.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;
using CrimsonLauncher.Core.Manifest;
using static CrimsonLauncher.Core.Localization.Textos;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Maps a failed update's raw exception to a one-sentence message suitable
/// for the launcher bar. Walks the exception chain rather than matching only
/// the top-level type.
///
/// <see cref="MirrorFallbackFailedException"/> has its own path
/// (<see cref="DescribeMirrorFallbackFailure"/>).
/// </summary>
public static class UpdateFailure
{
    // Exposed so the UI's catch-all can fall back to the canonical wording.
    // Describe() falls back to exactly this string.
    public static string Generic => T(
        "Something went wrong while updating. Please try again.",
        "Algo salió mal durante la actualización. Prueba de nuevo.");

    /// <summary>
    /// The first match wins: the outermost exception that fits any category decides, and within one
    /// level the checks run top to bottom; a chain with no match yields Generic.
    /// </summary>
    public static string Describe(Exception ex)
    {
        // Only the top-level exception is checked for this type; a nested one is handled by the
        // loops below.
        if (ex is MirrorFallbackFailedException mirrorFailure)
            return DescribeMirrorFallbackFailure(mirrorFailure);

        // A separate full pass lets a TLS failure at any depth outrank its wrappers; for example,
        // an HttpRequestException wrapping an AuthenticationException gets this wording rather
        // than the could-not-reach one.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException)
            {
                return T("The secure connection to the update server could not be established. This is usually an out-of-date Windows or antivirus software inspecting HTTPS traffic.",
                         "No se pudo establecer la conexión segura con el servidor de actualizaciones. Suele ser un Windows desactualizado o un antivirus que inspecciona el tráfico HTTPS.");
            }
        }

        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is ManifestPathRejectedException)
            {
                return T("This update was refused because it asked to change files outside the game folder. Nothing was installed — please report this.",
                         "Esta actualización se rechazó porque pedía modificar archivos fuera de la carpeta del juego. No se instaló nada — por favor repórtalo.");
            }

            if (current is ManifestRolledBackException)
            {
                return T("Your game is unchanged: the update server offered an older version than the one already installed, so it was refused. Please try again later.",
                         "Tu juego quedó igual: el servidor de actualizaciones ofreció una versión más vieja que la que ya tienes instalada, así que se rechazó. Prueba más tarde.");
            }

            // Data the backup server served could not be trusted.
            if (current is MirrorIndexRejectedException
                or MirrorIndexStaleException
                or MirrorRangeIgnoredException
                or MirrorContentRangeMismatchException)
            {
                return T("The backup update server's data could not be trusted. Please try again later, or contact support if this keeps happening.",
                         "No se pudo confiar en los datos del servidor de respaldo de actualizaciones. Prueba más tarde, o contacta a soporte si esto sigue pasando.");
            }

            if (current is HttpRequestException or SocketException)
            {
                return T("Could not reach the update server. Please check your internet connection and try again.",
                         "No se pudo contactar al servidor de actualizaciones. Revisa tu conexión a internet y prueba de nuevo.");
            }

            // TaskCanceledException derives from OperationCanceledException, so this check must
            // stay above the one at the end of the loop: cancellations of this type read as a
            // timeout, others as an interruption.
            if (current is TaskCanceledException or TimeoutException)
            {
                return T("The update server took too long to respond. Please try again in a moment.",
                         "El servidor de actualizaciones tardó demasiado en responder. Prueba de nuevo en un momento.");
            }

            // File locks and permission denials share one wording that points at the game still
            // running.
            if (current is IOException or UnauthorizedAccessException)
            {
                return T("Could not update the game files. Make sure the game isn't running, then try again.",
                         "No se pudieron actualizar los archivos del juego. Asegúrate de que el juego no esté abierto y prueba de nuevo.");
            }

            if (current is IntegrityRepairException)
            {
                return T("Some game files could not be repaired. Close the game if it is open, and check whether your antivirus has quarantined anything, then try again.",
                         "Algunos archivos del juego no se pudieron reparar. Cierra el juego si está abierto, fíjate si tu antivirus puso algo en cuarentena, y prueba de nuevo.");
            }

            if (current is GameLaunchException)
            {
                return T("The game could not be started. If it is already running, close it and try again.",
                         "No se pudo iniciar el juego. Si ya está abierto, ciérralo y prueba de nuevo.");
            }

            // InvalidDataException does not derive from IOException, so the earlier file-access
            // check does not take it.
            if (current is InvalidDataException)
            {
                return T("A downloaded file did not match what the server promised. This is usually a temporary network fault — please try again.",
                         "Un archivo descargado no coincide con lo que prometía el servidor. Suele ser una falla temporal de red — prueba de nuevo.");
            }

            if (current is JsonException)
            {
                return T("The update information from the server could not be read. Please try again in a few minutes.",
                         "No se pudo leer la información de actualización del servidor. Prueba de nuevo en unos minutos.");
            }

            // Reached only by cancellations that are not TaskCanceledException at the same level.
            if (current is OperationCanceledException)
            {
                return T("The update was interrupted. Please try again.",
                         "La actualización se interrumpió. Prueba de nuevo.");
            }
        }

        return Generic;
    }

    // The main server failed and the backup server was tried as well.
    static string DescribeMirrorFallbackFailure(MirrorFallbackFailedException mf)
    {
        // Walked, not just the outermost type: a trust failure nested deeper
        // must not fall through to the plain "could not be reached" wording.
        for (var current = mf.MirrorFailure; current is not null; current = current.InnerException)
        {
            // Walking MirrorFailure inward, the first rollback or trust fault found decides the
            // wording; a null MirrorFailure skips the loop.
            if (current is ManifestRolledBackException)
            {
                return T("The main update server could not be reached, and the backup server has an older version than what you already have installed. Please try again later.",
                         "No se pudo contactar al servidor principal de actualizaciones, y el servidor de respaldo tiene una versión más vieja que la que ya tienes instalada. Prueba más tarde.");
            }

            // ManifestUntrustedException counts as a trust fault here, though Describe's own loop
            // has no case for it.
            if (current is MirrorIndexStaleException
                or MirrorIndexRejectedException
                or MirrorRangeIgnoredException
                or MirrorContentRangeMismatchException
                or ManifestUntrustedException)
            {
                return T("The main update server could not be reached, and the backup server's data could not be trusted. Please try again later, or contact support if this keeps happening.",
                         "No se pudo contactar al servidor principal de actualizaciones, y no se pudo confiar en los datos del servidor de respaldo. Prueba más tarde, o contacta a soporte si esto sigue pasando.");
            }
        }

        // No such fault was found, so the main server's failure picks the first sentence; for a
        // network error this reads as the could-not-reach message followed by this one.
        return Describe(mf.CdnFailure) + T(" The backup server could not be reached either.",
                                           " Tampoco se pudo contactar al servidor de respaldo.");
    }
}

/// <summary>The game's launch target could not be started.</summary>
public sealed class GameLaunchException : Exception
{
    /// <summary>
    /// Describe ignores this message and shows its fixed launch wording for this type.
    /// </summary>
    public GameLaunchException(string message) : base(message) { }
}
