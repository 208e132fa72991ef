using System.Globalization;

namespace CrimsonLauncher.Core.Localization;

/// <summary>
/// Idioma de los mensajes del launcher: automático (el del sistema), inglés o
/// español.
/// </summary>
public enum Idioma
{
    Automatico,
    English,
    Espanol
}

/// <summary>
/// Idioma activo del launcher y traducciones de los mensajes del core
/// (progreso de actualización, errores, avisos). Por defecto se decide por el
/// idioma de Windows; la preferencia puede fijar uno u otro.
/// </summary>
public static class Textos
{
    /// <summary>
    /// Read once when the type is first used. A later change to the Windows UI language is only
    /// picked up by calling Configurar with Automatico.
    /// </summary>
    private static bool _enEspanol = DelSistema();

    public static bool EnEspanol => _enEspanol;

    public static Idioma Actual => _enEspanol ? Idioma.Espanol : Idioma.English;

    /// <summary>
    /// Ajusta el idioma del core. Automático = usa el de Windows.
    /// </summary>
    public static void Configurar(Idioma preferencia)
    {
        // Any value other than English or Espanol, including an undefined enum value, reads the
        // system language again.
        _enEspanol = preferencia switch
        {
            Idioma.Espanol => true,
            Idioma.English => false,
            _ => DelSistema()
        };
    }

    /// <summary>
    /// Mensajes del core en el idioma activo.
    /// </summary>
    public static string T(string en, string es) => _enEspanol ? es : en;

    /// <summary>
    /// Convierte el valor guardado de la preferencia en un <see cref="Idioma"/>;
    /// cualquier valor desconocido o vacío es automático.
    /// </summary>
    public static Idioma Parsear(string? valor) =>
        (valor ?? "").Trim().ToLowerInvariant() switch
        {
            "en" or "english" or "ingles" or "inglés" => Idioma.English,
            "es" or "espanol" or "español" or "spanish" => Idioma.Espanol,
            _ => Idioma.Automatico
        };

    /// <summary>
    /// Valor a guardar para la preferencia.
    /// </summary>
    public static string Escribir(Idioma preferencia) => preferencia switch
    {
        Idioma.English => "en",
        Idioma.Espanol => "es",
        _ => "auto"
    };

    private static bool DelSistema()
    {
        try
        {
            // Only the two-letter code is compared, so every Spanish region counts as Spanish. Any
            // other language falls back to English.
            return string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                "es", StringComparison.OrdinalIgnoreCase);
        }
        catch (CultureNotFoundException) { return false; }
    }
}
