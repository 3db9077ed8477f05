/*
 * Tells whether a navigation URL is a base64 UTF-8 HTML data URI whose decoded text equals the
 * document or ends with it after a newline.
 */
using System.Text;

namespace VelriLia.Services;

internal static class MailHtmlNavigation
{
    public static bool IsCurrentDocument(string url, string document)
    {
        const string prefix = "data:text/html;charset=utf-8;base64,";
        if (string.IsNullOrEmpty(document) || string.IsNullOrEmpty(url)) return false;
        // The prefix is compared case-insensitively, but the base64 payload is decoded exactly.
        if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var requested = Encoding.UTF8.GetString(
                Convert.FromBase64String(url[prefix.Length..]));
            return requested.Equals(document, StringComparison.Ordinal) ||
                   requested.EndsWith("\n" + document, StringComparison.Ordinal);
        }
        catch (FormatException) { return false; }
    }
}
