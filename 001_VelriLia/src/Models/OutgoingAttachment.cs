using VelriLia.Services;

namespace VelriLia.Models;

/// <summary>
/// A file picked for an outgoing message, copied under the draft's own folder.
/// </summary>
public sealed class OutgoingAttachment
{
    public string FileName { get; set; } = string.Empty;
    public string LocalPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public string SizeText => Size < 1024 ? L.F("S0104", Size)
        : Size < 1024 * 1024 ? L.F("S0105", string.Format(L.Culture, "{0:0.#}", Size / 1024.0))
        : L.F("S0106", string.Format(L.Culture, "{0:0.#}", Size / 1024.0 / 1024.0));
}
