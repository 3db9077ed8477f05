/*
 * Builds the MAUI app after setting up update hooks, settings, crash diagnostics and global
 * exception handlers.
 */
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using Velopack;
using VelriLia.Services;

namespace VelriLia;

public static class MauiProgram
{
    /// <summary>
    /// Called by the platform. Velopack's install and update hooks run first, then the memory
    /// policy, before any runtime service starts.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => WindowsGeneralSettings.AfterInstall())
            .OnAfterUpdateFastCallback(_ => WindowsGeneralSettings.AfterInstall())
            .Run();
        WindowsGeneralSettings.Initialize();
        CrashDiagnostics.Initialize(FileSystem.AppDataDirectory);
        // Clearing the error log also clears the IMAP diagnostics.
        ErrorLogService.AdditionalClearAsync = ImapDiagnostics.ClearAsync;
        // Every first-chance exception is passed on, including those that are caught later.
        AppDomain.CurrentDomain.FirstChanceException += (_, e) => SafeDiagnostics.CaptureFirstChance(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Only Exception objects are recorded; any other thrown object is ignored here.
            if (e.ExceptionObject is Exception exception) CrashDiagnostics.Fatal(exception, "app.unhandled");
        };
        DarkTextureBackground.Register();
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
