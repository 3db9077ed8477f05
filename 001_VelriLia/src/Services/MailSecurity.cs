using System.Runtime.InteropServices;
using System.Text;

namespace VelriLia.Services;

/// <summary>
/// File and content rules for mail: safe local names for downloaded files, the types that are
/// never launched, the download mark on saved files and the image policy of the mail view.
/// </summary>
public static class MailSecurity
{
    private const int MaximumNameLength = 150;
    private static readonly HashSet<char> InvalidNameCharacters =
        [.. "<>:\"/\\|?*", .. Path.GetInvalidFileNameChars()];
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ade", ".adp", ".app", ".appref-ms", ".application", ".appx", ".appxbundle", ".bat", ".chm", ".cmd",
        ".com", ".cpl", ".dll", ".exe", ".gadget", ".hta", ".img", ".inf", ".ins", ".iso", ".isp", ".jar",
        ".js", ".jse", ".library-ms", ".lnk", ".msc", ".msh", ".msi", ".msix", ".msixbundle", ".msp", ".mst",
        ".ocx", ".pif", ".ps1", ".ps1xml", ".ps2", ".psc1", ".psd1", ".psm1", ".reg", ".scf", ".scr", ".sct",
        ".settingcontent-ms", ".shb", ".shs", ".sys", ".url", ".vb", ".vbe", ".vbs", ".vhd", ".vhdx", ".ws",
        ".wsc", ".wsf", ".wsh", ".xbap", ".xll"
    };

    /// <summary>
    /// Keeps only the last path segment, replaces characters Windows refuses and control
    /// characters with '_', drops trailing dots and spaces and shortens long names while keeping
    /// the extension. An empty result falls back to the default attachment name.
    /// </summary>
    public static string SafeFileName(string? name)
    {
        var file = (name ?? "").Replace('\\', '/');
        file = file[(file.LastIndexOf('/') + 1)..];
        var safe = new string(file.Select(c => c < ' ' || InvalidNameCharacters.Contains(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.', ' ');
        if (safe.Length == 0) return name == L.Get("S1723") ? "_" : SafeFileName(L.Get("S1723"));
        if (safe.Length <= MaximumNameLength) return safe;
        var extension = Path.GetExtension(safe);
        if (extension.Length > 20) extension = "";
        return safe[..(MaximumNameLength - extension.Length)].TrimEnd('.', ' ') + extension;
    }

    /// <summary>
    /// Executable and script types are never handed to the system; the check uses the name as
    /// Windows would store it, so "bill.pdf.exe." counts as ".exe".
    /// </summary>
    public static bool CanOpen(string fileName) =>
        !BlockedExtensions.Contains(Path.GetExtension(SafeFileName(fileName)));

    /// <summary>
    /// Marks a file as coming from the internet: the Zone.Identifier stream on Windows, the same
    /// record as a user extended attribute on Linux. Volumes that cannot hold the mark are skipped.
    /// </summary>
    public static async Task MarkDownloadedAsync(string path)
    {
        const string zone = "[ZoneTransfer]\r\nZoneId=3\r\n";
        if (OperatingSystem.IsWindows())
        {
            try { await File.WriteAllTextAsync(path + ":Zone.Identifier", zone); }
            catch (NotSupportedException) { }
            return;
        }
        if (!OperatingSystem.IsLinux()) return;
        // As the stream write on Windows does, marking a file not yet written creates it.
        if (!File.Exists(path)) await File.WriteAllBytesAsync(path, []);
        var value = Encoding.ASCII.GetBytes(zone);
        if (SetExtendedAttribute(path, "user.Zone.Identifier", value, value.Length, 0) == 0) return;
        var error = Marshal.GetLastPInvokeError();
        // 95: the file system has no user attributes.
        if (error != 95) throw new IOException(Marshal.GetPInvokeErrorMessage(error));
    }

    /// <summary>
    /// Content-Security-Policy for a rendered mail: no scripts, frames, forms or remote styles;
    /// embedded (data:) images always, remote images only when the user allows them.
    /// </summary>
    public static string ImageContentSecurityPolicy(bool loadExternalImages) =>
        "default-src 'none'; script-src 'none'; object-src 'none'; frame-src 'none'; base-uri 'none'; form-action 'none'; " +
        "style-src 'unsafe-inline'; font-src data:; img-src data: cid:" + (loadExternalImages ? " https: http:" : "") + ";";

    [DllImport("libc", EntryPoint = "setxattr", SetLastError = true)]
    private static extern int SetExtendedAttribute(string path, string name, byte[] value, nint size, int flags);
}
