using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace CrimsonLauncher.Core.Diagnostics;

/// <summary>
/// Log de diagnóstico del launcher. Escribe a
/// %AppData%\BririRix\launcher-error.log con fecha, versión y entorno,
/// para poder saber qué pasó cuando algo falla.
/// <para>
/// Deliberadamente síncrono y a prueba de bombas: nunca lanza (un logger que
/// peta dentro de un catch tapa el error original).
/// </para>
/// </summary>
public static class LauncherLog
{
    /// <summary>
    /// Serializes writers so that entries from concurrent calls don't interleave, and so that Roll
    /// and the append see the same file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Note and Error share this flag. The first write of a session, and the first write after a
    /// rotation, is prefixed with the environment header.
    /// </summary>
    private static bool _headerWritten;

    /// <summary>
    /// Tope antes de rotar a <c>.1</c>: medio megabyte.
    /// </summary>
    private const long MaxBytes = 512 * 1024;

    /// <summary>
    /// Override de la carpeta de log para los tests.
    /// </summary>
    internal static string? DirOverride;

    /// <summary>
    /// DirOverride replaces the whole folder, including the BririRix subfolder.
    /// </summary>
    public static string Dir => DirOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BririRix");

    public static string FilePath => Path.Combine(Dir, "launcher-error.log");

    /// <summary>
    /// Anota un suceso que no es un error (fases de arranque, hitos) con su
    /// cabecera de entorno.
    /// </summary>
    public static void Note(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                // Roll must run before the header check, because a rotation resets _headerWritten
                // and the header then goes into the new file in this same write.
                Roll();
                var sb = new StringBuilder();
                if (!_headerWritten)
                {
                    sb.AppendLine(Header());
                    _headerWritten = true;
                }

                sb.AppendLine($"----- {DateTime.Now:yyyy-MM-dd HH:mm:ss} - note: {message}");
                File.AppendAllText(FilePath, sb.ToString());
            }
        }
        catch
        {
            /* nunca reventamos el llamador. */
        }
    }

    /// <summary>Anota un fallo con su contexto, nota opcional y la cadena de
    /// excepciones.</summary>
    public static void Error(string context, Exception? ex = null, string? note = null)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                Roll();

                var sb = new StringBuilder();
                if (!_headerWritten)
                {
                    sb.AppendLine(Header());
                    _headerWritten = true;
                }

                sb.AppendLine($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} — {context} =====");
                if (note != null) sb.AppendLine($"  note: {note}");

                // Writes one line per exception in the InnerException chain, outermost first. The
                // full ToString with stack traces follows.
                for (var e = ex; e != null; e = e.InnerException)
                    sb.AppendLine($"  {e.GetType().FullName}: {e.Message}");

                if (ex != null) sb.AppendLine(ex.ToString());
                sb.AppendLine();

                File.AppendAllText(FilePath, sb.ToString());
            }
        }
        catch
        {
            /* nunca reventamos el que llama: el logging es la última red. */
        }
    }

    /// <summary>
    /// Cabecera de cada sesión: fecha, sistema, arquitecturas, runtime,
    /// versión del launcher y cultura.
    /// </summary>
    private static string Header()
    {
        var sb = new StringBuilder();
        sb.AppendLine("##### launcher session #####");
        // If any line throws, the header stops at that point and keeps the lines already appended.
        try
        {
            sb.AppendLine($"  when      : {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
            sb.AppendLine($"  os        : {RuntimeInformation.OSDescription}");
            sb.AppendLine($"  os arch   : {RuntimeInformation.OSArchitecture}");
            sb.AppendLine($"  proc arch : {RuntimeInformation.ProcessArchitecture}");
            sb.AppendLine($"  runtime   : {RuntimeInformation.FrameworkDescription}");
            sb.AppendLine($"  launcher  : {Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?"}");
            sb.AppendLine($"  culture   : {System.Globalization.CultureInfo.CurrentCulture.Name}");
            sb.AppendLine($"  64-bit os : {Environment.Is64BitOperatingSystem}");
        }
        catch
        {
            /* si no puedo leer algo del entorno, devuelvo lo que haya. */
        }

        return sb.ToString();
    }

    /// <summary>Rota el archivo si se pasó del tope. Llamado sólo desde
    /// dentro de Gate.</summary>
    private static void Roll()
    {
        try
        {
            var fi = new FileInfo(FilePath);
            // The size is checked before appending, so the file can exceed MaxBytes by one entry.
            // Only one backup is kept, and older content is dropped.
            if (!fi.Exists || fi.Length < MaxBytes) return;
            var backup = FilePath + ".1";
            // File.Move without overwrite throws if the destination exists, so the old backup has
            // to go first.
            if (File.Exists(backup))
                File.Delete(backup);
            File.Move(FilePath, backup);
            // La cabecera de entorno de la sesión se reescribe en la próxima
            // llamada.
            _headerWritten = false;
        }
        catch
        {
            /* rotar nunca revienta el llamador. */
        }
    }
}
