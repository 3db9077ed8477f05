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
    int _ran;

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

    /// <summary>Sends the commands and a mark after them, and answers where the host's answer to the mark begins once it came.</summary>
    int Mark(int seconds, params string[] commands)
    {
        var mark = "mark" + ++_marks;
        Do([.. commands, mark]);
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(100))
            if (Output.IndexOf("unknown command: " + mark + "\n", StringComparison.Ordinal) is var at and >= 0) return at;
        throw new TimeoutException(mark + "\n" + Output);
    }

    /// <summary>Runs the commands and answers what the host printed since the previous batch, once it has done them all.</summary>
    public string Run(params string[] commands)
    {
        var at = Mark(180, commands);
        var printed = Output[_ran..at];
        _ran = Output.IndexOf('\n', at) + 1;
        return printed;
    }

    /// <summary>Shows the top page once every command before it has run.</summary>
    public string Show(string target = "")
    {
        var at = Mark(60, "show " + target);
        var output = Output[..at];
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
        Do("click S0696", "click S0124").Registering(email, password).Do("click S1188").Idle();

    /// <summary>Fills the register form of the sign-in page shown and types the code e-mailed to the address.</summary>
    CloudHost Registering(string email, string password) =>
        Do("click _mode", "type _email " + email, "type _password " + password, "type _confirm " + password, "toggle _consent", "click _submit")
            .Code(email, "register", "_code");

    /// <summary>Registers a new cloud account on the sign-in page shown and goes back to the page that asked for it.</summary>
    public void SignIn() => Registering($"j8-{Guid.NewGuid():N}@example.org", "doc-pass-1").Run("click _confirm", "wait 2", "back");

    /// <summary>A new data folder with a new cloud account signed in through the assistant, optionally with eve's mailbox connected.</summary>
    public static string SignedIn(bool withMail = false)
    {
        using var host = new CloudHost(AppHost.NewDataFolder());
        host.Do("wait 2", "click S0135", "click S0248").Registering($"a{Guid.NewGuid():N}"[..12] + "@example.org", "secret123").Do("click _confirm", "wait 3", "back");
        if (withMail)
            host.Do("click S0696", "click SettingsDirectory/S1233", "click S1177", "click +", "click Mail.ru",
                "type AddAccountEmailEntry eve@mail.ru", "type AddAccountPasswordEntry eve-app-pass", "click AddAccountConnectButton", "wait 10");
        host.Quit();
        return host.Data;
    }

    /// <summary>Follows the link the app opened in the browser last and reads the code the page shows.</summary>
    public static string CodeFrom(string printed)
    {
        var url = Regex.Matches(printed, @"browser: (\S+[^\n]*)")[^1].Groups[1].Value.Trim().Replace(" ", "%20");
        using var http = new HttpClient();
        return Regex.Match(http.GetStringAsync(url).Result, @"id=result>(\d+)").Groups[1].Value;
    }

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

    /// <summary>Quits the app as the user does, unless it has ended already.</summary>
    public void Dispose()
    {
        if (!_process.HasExited) Quit();
        _process.Dispose();
    }
}
