using MailKit;

namespace VelriLia.Services;

/// <summary>
/// Aborts a download once more than maximumBytes have arrived (or the announced total is larger)
/// and forwards the fraction done, clamped to 0-1, to the optional progress.
/// </summary>
public sealed class LimitedTransferProgress(long maximumBytes, IProgress<double>? progress) : ITransferProgress
{
    private double _lastValue;

    public void Report(long bytesTransferred)
    {
        Check(bytesTransferred);
        progress?.Report(_lastValue);
    }

    public void Report(long bytesTransferred, long totalSize)
    {
        Check(Math.Max(bytesTransferred, totalSize));
        if (totalSize > 0) _lastValue = Math.Clamp((double)bytesTransferred / totalSize, 0, 1);
        progress?.Report(_lastValue);
    }

    private void Check(long bytes)
    {
        if (bytes > maximumBytes) throw new InvalidDataException(L.Get("S0226"));
    }
}
