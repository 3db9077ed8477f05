using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace VelriLia.Tests;

/// <summary>
/// Runs the Windows host stand-in with commands typed one at a time on standard input, so a test can
/// read what the app or the cloud stand-in's outbox showed (an e-mail code, a device code) before typing on.
/// </summary>
internal sealed class CloudHost : IDisposable
{
    static readonly string Outbox = Environment.GetEnvironmentVariable("CLOUD_OUTBOX") ?? "/var/log/velrilia-servers/cloud-outbox.log";
    static readonly HashSet<string> UsedCodes = [];
    readonly Process _process;
    readonly StringBuilder _output = new();
    int _marks;

    public CloudHost(string data, string? display = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WindowsHost.dll"));
        start.Environment["VELRILIA_DATA"] = Data = data;
        start.Environment.Remove("VELRILIA_SCRIPT");
        // The screen the programs the app starts open their windows on (else the host's own virtual display).
        if (display is not null) start.Environment["DISPLAY"] = display;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Data { get; }
    public string Output { get { lock (_output) return _output.ToString(); } }

    public static string NewEmail(string job) => $"{job}-{Guid.NewGuid():N}@example.org";

    public CloudHost Do(params string[] commands)
    {
        foreach (var command in commands) _process.StandardInput.WriteLine(command);
        return this;
    }

    /// <summary>Shows the top page once every command before it has run.</summary>
    public string Show(string target = "")
    {
        var mark = "mark" + ++_marks;
        Do("show " + target, mark);
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !Output.Contains("unknown command: " + mark + "\n") && DateTime.UtcNow < deadline;) Thread.Sleep(100);
        var output = Output;
        output = output[..output.LastIndexOf("unknown command: " + mark, StringComparison.Ordinal)];
        return output[output.LastIndexOf("window: ", StringComparison.Ordinal)..];
    }

    /// <summary>Shows the top page until it holds the text (work the app does in the background takes its time).</summary>
    public string Await(string text)
    {
        for (var i = 0; i < 60; i++, Do("wait 0.5"))
            if (Show() is var page && page.Contains(text)) return page;
        throw new TimeoutException(text + "\n" + Output);
    }

    /// <summary>Waits until the output matches the pattern and answers its first group; each try shows the page
    /// anew, which also prints what the app gave the browser or launcher meanwhile.</summary>
    public string Until(string pattern, int from = 0)
    {
        for (var i = 0; i < 120; i++, Thread.Sleep(300))
            if (Regex.Match(Output[from..], pattern) is { Success: true } m) return m.Groups[1].Value;
            else Show();
        throw new TimeoutException(pattern + "\n" + Output);
    }

    /// <summary>Types the newest unused e-mail code for the address and purpose into the target.</summary>
    public CloudHost Code(string email, string purpose, string target)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        for (; DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            var text = File.Exists(Outbox) ? File.ReadAllText(Outbox) : "";
            var code = Regex.Matches(text, $@"to={Regex.Escape(email)} \S+ ID code (\d{{6}}) \(purpose {purpose},").Select(m => m.Groups[1].Value).LastOrDefault(c => !UsedCodes.Contains(c));
            if (code is null) continue;
            UsedCodes.Add(code);
            return Do($"type {target} {code}");
        }
        throw new TimeoutException(email + " " + purpose + "\n" + Output);
    }

    /// <summary>Registers a new account on the CloudAccountPage (settings open or not) and leaves it signed in and idle.</summary>
    public CloudHost Register(string email, string password = "secret123") =>
        Do("click S0696", "click S0124", "click _mode", "type _email " + email, "type _password " + password, "type _confirm " + password, "toggle _consent", "click _submit")
            .Code(email, "register", "_code").Do("click S1188").Idle();

    /// <summary>Waits until the account page shows no work running.</summary>
    public CloudHost Idle()
    {
        for (var i = 0; i < 60 && Show() is var page && (page.Contains("#_spinner") || page.Contains("EmailCodePage")); i++) Do("wait 0.5");
        return this;
    }

    public string Quit()
    {
        Do("quit");
        _process.StandardInput.Close();
        if (!_process.WaitForExit(TimeSpan.FromMinutes(2))) _process.Kill(true);
        _process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}
