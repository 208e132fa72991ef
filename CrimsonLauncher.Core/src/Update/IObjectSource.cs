using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// De donde baja los objetos de archivo el core. Lo unico que cambia entre fuentes
/// es el origen de los bytes y si se soporta resume.
/// </summary>
public interface IObjectSource
{
    /// <summary>Resuelve de donde bajar un objeto.</summary>
    /// <param name="file">La entrada del manifiesto.</param>
    /// <param name="have">Bytes ya presentes del objeto.</param>
    /// <returns>El origen a usar para esta descarga.</returns>
    ObjectLocation Resolve(ManifestFile file, long have);

    /// <summary>
    /// true si la fuente soporta reanudar por Range.
    /// </summary>
    bool RequiresPartialContent { get; }

    /// <summary>true si la fuente resuelve localmente los objetos vacios.</summary>
    bool HandlesEmptyObjectsLocally { get; }

    /// <summary>true si la fuente pide que se respete el Retry-After.</summary>
    bool HonorsRetryAfter { get; }
}

/// <summary>
/// Donde bajar un objeto: la URL y el rango de bytes a pedir (<c>From</c>..<c>To</c>, ambos
/// incluidos; <c>To</c> null = hasta el final). Sin rango cuando From es 0 y To null.
/// </summary>
public readonly record struct ObjectLocation(string Url, long From, long? To);
