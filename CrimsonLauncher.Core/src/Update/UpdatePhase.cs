using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Fase del proceso de actualizacion.
/// </summary>
public enum UpdatePhase
{
    /// <summary>
    /// Members are numbered 0 to 5 in declaration order, so reordering them changes their integer
    /// values.
    /// </summary>
    CheckingForUpdates,
    Downloading,
    Verifying,
    Repairing,
    UpToDate,
    Done,
}

/// <summary>
/// De donde se obtiene el manifiesto.
/// </summary>
public enum ManifestSource
{
    /// <summary>CDN, la fuente primaria.</summary>
    Cdn,

    /// <summary>Espejo.</summary>
    Mirror,
}
