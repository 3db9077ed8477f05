using System.Diagnostics;

namespace VelriLia.Tests;

/// <summary>Data folders for the assistant tests: a new cloud account signed in, optionally with eve's mailbox connected.</summary>
internal static class AssistantHost
{
    const string Outbox = "/var/log/velrilia-servers/cloud-outbox.log";

    /// <summary>Registers a new cloud account through the app (the e-mail code read from the stand-in's outbox).</summary>
    public static string SignedIn(bool withMail = false)
    {
        var data = AppHost.NewDataFolder();
        var email = $"a{Guid.NewGuid():N}"[..12] + "@example.org";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WindowsHost.dll"));
        start.Environment["VELRILIA_DATA"] = data;
        using var host = Process.Start(start)!;
        var output = host.StandardOutput.ReadToEndAsync();
        void Send(params string[] commands) { foreach (var c in commands) host.StandardInput.WriteLine(c); host.StandardInput.Flush(); }
        Send("wait 2", "click S0135", "click S0248", "click _mode", "type _email " + email, "type _password secret123",
            "type _confirm secret123", "toggle _consent", "click _submit");
        string? code = null;
        for (var i = 0; i < 60 && code is null; i++, Thread.Sleep(500))
            code = File.Exists(Outbox) ? File.ReadLines(Outbox).LastOrDefault(l => l.Contains("to=" + email))?.Split("code ")[1][..6] : null;
        Send("type _code " + code, "click _confirm", "wait 3", "back");
        if (withMail)
            Send("click S0696", "click SettingsDirectory/S1233", "click S1177", "click +", "click Mail.ru",
                "type AddAccountEmailEntry eve@mail.ru", "type AddAccountPasswordEntry eve-app-pass", "click AddAccountConnectButton", "wait 10");
        Send("quit");
        if (!host.WaitForExit(TimeSpan.FromMinutes(2))) host.Kill(true);
        Assert.True(code is not null, output.Result);
        return data;
    }

    /// <summary>The screens that `show` printed, in order.</summary>
    public static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();
}
