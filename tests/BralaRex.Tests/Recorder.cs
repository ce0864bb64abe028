namespace BralaRex.Tests;

/// <summary>
/// Keeps every progress report as it is made, on whichever thread makes it.
/// </summary>
internal class Recorder<T> : IProgress<T>
{
    public readonly List<T> Reports = new();
    public void Report(T value) { lock (Reports) Reports.Add(value); }
}
