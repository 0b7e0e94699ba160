namespace BellaNo.Application;

/// <summary>
/// Élimine les doubles lectures d'un lecteur de codes-barres : un second scan
/// du même code dans la fenêtre est ignoré.
/// </summary>
public sealed class ScanDebouncer
{
    private string? _last;
    private long _lastTicks;

    public ScanDebouncer(int windowMs)
    {
        WindowMs = windowMs;
    }

    public int WindowMs { get; set; }

    /// <returns><c>false</c> s'il s'agit d'un doublon à ignorer.</returns>
    public bool Accept(string code, long nowTicks)
    {
        // Only a repeat of the immediately previous code counts as a duplicate. The time gap is
        // measured from the last call, even one that was rejected.
        bool duplicate = code == _last
            && TimeSpan.FromTicks(nowTicks - _lastTicks).TotalMilliseconds < WindowMs;
        // Rejected reads also reset the clock, so a code read again and again with short gaps
        // stays rejected.
        _last = code;
        _lastTicks = nowTicks;
        return !duplicate;
    }
}
