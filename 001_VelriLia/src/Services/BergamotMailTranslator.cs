/*
 * Translates text offline by running the external bergamot process once per step and feeding each
 * step's output into the next. Supports checks the language pair, and Steps turns it into either
 * one direct step or two steps through English. IsModelInstalled requires a config.yml for every
 * step, so TranslateAsync checks both before it starts any process. RunAsync owns one process per
 * call and turns a missing executable, a nonzero exit or a cancellation into exceptions.
 */
using System.Diagnostics;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// Offline translation with Bergamot models, one per direction, kept under the data folder in
/// bergamot/&lt;source&gt;&lt;target&gt;/ with the model's config.yml. Pairs without English go
/// through English in two steps. The engine is the bergamot command-line translator, which reads
/// text on standard input and writes the translation to standard output.
/// </summary>
public static class BergamotMailTranslator
{
    static readonly string[] Languages = ["ru", "de", "fr", "es", "it", "pt", "zh", "ja", "ko", "tr", "uk", "pl"];

    public static string ModelDirectory(string source, string target) =>
        Path.Combine(ProfileStorage.DataDirectory, "bergamot", source + target);

    /// <summary>
    /// Example: Supports("de", "fr") is true, while Supports("en", "en") is false because both
    /// sides are equal. Any code that is neither "en" nor in Languages is also false.
    /// </summary>
    public static bool Supports(string source, string target) =>
        source != target && (source == "en" || Languages.Contains(source)) && (target == "en" || Languages.Contains(target));

    public static bool IsModelInstalled(string source, string target) =>
        Supports(source, target) && Steps(source, target).All(step => File.Exists(Path.Combine(ModelDirectory(step.Source, step.Target), "config.yml")));

    public static async Task<MailTranslationResult> TranslateAsync(string text, string source, string target, CancellationToken token)
    {
        if (!Supports(source, target)) throw new InvalidOperationException(L.Get("TranslationPairUnavailable"));
        if (!IsModelInstalled(source, target)) throw new InvalidOperationException(L.Get("TranslationModelRequired"));
        // Each step replaces text. For de to fr, the German goes to the deen model, and its
        // English output goes to the enfr model.
        foreach (var (from, to) in Steps(source, target))
            text = await RunAsync(text, Path.Combine(ModelDirectory(from, to), "config.yml"), token);
        return string.IsNullOrWhiteSpace(text)
            ? throw new InvalidOperationException(L.Get("TranslationFailed"))
            : new MailTranslationResult(text.Trim(), source, target, MailTranslationEngine.Bergamot);
    }

    internal static (string Source, string Target)[] Steps(string source, string target) =>
        source == "en" || target == "en" ? [(source, target)] : [(source, "en"), ("en", target)];

    static async Task<string> RunAsync(string text, string config, CancellationToken token)
    {
        var start = new ProcessStartInfo("bergamot")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            StandardInputEncoding = System.Text.Encoding.UTF8, StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        start.ArgumentList.Add("--model-config-paths");
        start.ArgumentList.Add(config);
        Process process;
        // Process.Start throws Win32Exception when the executable cannot be started. That case
        // gets the same localized message as a null process.
        try { process = Process.Start(start) ?? throw new InvalidOperationException(L.Get("TranslationUnavailable")); }
        catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException(L.Get("TranslationUnavailable")); }
        using (process)
        {
            try
            {
                // Both output streams start draining before any input is written. Otherwise a
                // process that fills a pipe while still reading could block against this writer.
                var output = process.StandardOutput.ReadToEndAsync(token);
                var errors = process.StandardError.ReadToEndAsync(token);
                await process.StandardInput.WriteAsync(text.AsMemory(), token);
                // Closing input marks the end of the text, and the process can only finish after
                // that.
                process.StandardInput.Close();
                await process.WaitForExitAsync(token);
                // Error output is read only to keep its pipe flowing, and its text is discarded.
                await errors;
                return process.ExitCode == 0 ? await output : throw new InvalidOperationException(L.Get("TranslationFailed"));
            }
            catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } throw; }
        }
    }
}
