/*
 * Reduces raw IMAP bytes, fed per direction, to one short line per protocol line and hands each
 * line to the write callback. Bytes collect until a line feed. ClientLine or ServerLine then keep
 * only the leading tokens of the line. A trailing literal marker makes the next n bytes be counted
 * off without being buffered. Each direction has its own buffers, literal counter and lock, so the
 * two sides never mix.
 */
using System.Text;
using System.Text.RegularExpressions;
using MailKit;

namespace VelriLia.Services;

/// <summary>
/// Turns raw IMAP traffic into short lines that carry no secrets and no mail content: "C " or
/// "S " plus the tag and the command or status (server lines also keep "* 12 EXISTS"-like
/// counters); everything after is cut to "…". Literal data ({n} blocks) is skipped unread.
/// </summary>
public sealed partial class SafeImapProtocolTrace(Action<string> write)
{
    /// <summary>
    /// Separate state per side keeps a half line from one side from merging with the other side's
    /// bytes.
    /// </summary>
    private readonly Direction _client = new("C "), _server = new("S ");

    public IAuthenticationSecretDetector? AuthenticationSecretDetector { get; set; }

    /// <summary>
    /// Only the host and port are written, so no path or user info of the URI reaches the log.
    /// </summary>
    public void LogConnect(Uri uri) => write("* CONNECT " + uri.Host + ":" + uri.Port);

    public void LogClient(byte[] buffer, int offset, int count)
    {
        // The blanking works on a copy, so the caller's buffer stays untouched; secret positions
        // are buffer indexes, hence the clamp to the range and the shift by offset.
        var data = buffer.AsSpan(offset, count).ToArray();
        // Detected secrets are blanked before any byte is looked at.
        if (AuthenticationSecretDetector?.DetectSecrets(buffer, offset, count) is { } secrets)
            foreach (var secret in secrets)
                for (var i = Math.Max(secret.StartIndex, offset); i < Math.Min(secret.StartIndex + secret.Length, offset + count); i++)
                    data[i - offset] = (byte)'*';
        Feed(_client, data, ClientLine);
    }

    public void LogServer(byte[] buffer, int offset, int count) =>
        Feed(_server, buffer.AsSpan(offset, count).ToArray(), ServerLine);

    private void Feed(Direction direction, byte[] data, Func<string[], string> sanitize)
    {
        lock (direction)
            foreach (var b in data)
            {
                // Literal bytes, line breaks included, are dropped without forming lines; the
                // bytes after the literal start a new line.
                if (direction.LiteralRemaining > 0) { direction.LiteralRemaining--; continue; }
                if (b == '\r') continue;
                if (b != '\n')
                {
                    // Head keeps the first 128 characters for the tokens, and Tail keeps only the
                    // last 24 to 48, which is enough to see a closing {n} on a line of any length.
                    if (direction.Head.Length < 128) direction.Head.Append((char)b);
                    direction.Tail.Append((char)b);
                    if (direction.Tail.Length > 48) direction.Tail.Remove(0, direction.Tail.Length - 24);
                    continue;
                }
                write(direction.Prefix + sanitize(direction.Head.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                // A line ending in {n} or {n+} announces n bytes of literal data.
                var literal = LiteralPattern().Match(direction.Tail.ToString());
                // A size too large for long fails to parse and yields 0, so nothing is skipped.
                direction.LiteralRemaining = literal.Success && long.TryParse(literal.Groups[1].Value, out var size) ? size : 0;
                direction.Head.Clear();
                direction.Tail.Clear();
            }
    }

    private static string ClientLine(string[] tokens)
    {
        // DONE, which ends IDLE, has no tag and is kept as it is.
        if (tokens is ["DONE"]) return "DONE";
        if (tokens.Length < 2 || !TagPattern().IsMatch(tokens[0]) || !WordPattern().IsMatch(tokens[1])) return "…";
        // Example: A7 UID FETCH 1:5 (FLAGS) gives A7 UID FETCH …, and A1 LOGIN name secret gives
        // A1 LOGIN ….
        var shown = tokens.Length > 2 && tokens[1] == "UID" && WordPattern().IsMatch(tokens[2]) ? 3 : 2;
        return string.Join(' ', tokens[..shown]) + (tokens.Length > shown ? " …" : "");
    }

    private static string ServerLine(string[] tokens)
    {
        // Untagged (*), continuation (+) and tagged lines pass; any other first token hides the
        // whole line.
        if (tokens.Length == 0 || (tokens[0] is not ("*" or "+") && !TagPattern().IsMatch(tokens[0]))) return "…";
        var shown = 1;
        if (tokens.Length > 1 && (WordPattern().IsMatch(tokens[1]) || NumberPattern().IsMatch(tokens[1])))
        {
            shown = 2;
            // Example: * 12 EXISTS keeps three tokens, A1 OK LOGIN completed gives A1 OK …, and *
            // OK [CAPABILITY gives * OK ….
            if (tokens.Length > 2 && NumberPattern().IsMatch(tokens[1]) && WordPattern().IsMatch(tokens[2])) shown = 3;
        }
        return string.Join(' ', tokens[..shown]) + (tokens.Length > shown ? " …" : "");
    }

    [GeneratedRegex(@"\{(\d+)\+?\}$")] private static partial Regex LiteralPattern();
    [GeneratedRegex("^[A-Za-z0-9.]{1,16}$")] private static partial Regex TagPattern();
    [GeneratedRegex("^[A-Z]{2,16}$")] private static partial Regex WordPattern();
    [GeneratedRegex("^[0-9]{1,10}$")] private static partial Regex NumberPattern();

    private sealed class Direction(string prefix)
    {
        public readonly string Prefix = prefix;
        public readonly StringBuilder Head = new();
        public readonly StringBuilder Tail = new();
        /// <summary>
        /// Bytes of the announced literal still to be dropped.
        /// </summary>
        public long LiteralRemaining;
    }
}
