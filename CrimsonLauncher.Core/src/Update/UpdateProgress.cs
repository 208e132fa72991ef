/*
 * Describes one step of update progress, reported through IProgress.
 */
namespace CrimsonLauncher.Core.Update;

public readonly record struct UpdateProgress(
    UpdatePhase Phase,
    long BytesDone,
    long BytesTotal,
    int FilesDone,
    int FilesTotal,
    string CurrentFile)
{
    /// <summary>
    /// Zero when BytesTotal is zero or negative, avoiding division by zero.
    /// </summary>
    public double Fraction => BytesTotal <= 0 ? 0 : (double)BytesDone / BytesTotal;
}
