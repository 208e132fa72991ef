namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Accion a tomar al comparar el launcher instalado con el publicado.
/// </summary>
public enum SelfUpdateAction
{
    /// <summary>
    /// None is 0, the default value of an unassigned SelfUpdateAction.
    /// </summary>
    None,
    NewerVersion,
    SameVersionDifferentBuild,
}

public enum SelfUpdateStatus
{
    UpToDate,
    Updated,
    Skipped
}
