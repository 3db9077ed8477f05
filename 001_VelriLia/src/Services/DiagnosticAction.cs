/*
 * Diagnostic events for app start, window focus, page opening, home rendering, mail cache and sync
 * phases, UI failures and account connection steps. Several come in start and end pairs that
 * bracket one phase.
 */
namespace VelriLia.Services;

public enum DiagnosticAction
{
    AppStart,
    MainLoaded,
    MainUnloaded,
    WindowActive,
    WindowInactive,
    OpenHome,
    OpenMail,
    OpenCalendar,
    OpenSettings,
    OpenDocuments,
    OpenAssistant,
    HomeRenderStart,
    HomeRenderEnd,
    SenderRowsRebuild,
    FilterChanged,
    FlagTapped,
    FolderMenuOpened,
    AccountFilterChanged,
    WidgetSettingsOpened,
    NavigationChanged,
    MailVisibilityChanged,
    MailCacheReloadStart,
    MailCacheReloadEnd,
    MailNavigationComplete,
    SenderRowsRebuildEnd,
    BackgroundSyncStart,
    BackgroundSyncEnd,
    UiOperationFailed,
    StartingLogin,
    StartedLinking,
    AccountConnecting,
    AccountSufficient,
    AccountInsufficient,
    AccountConnected
}
