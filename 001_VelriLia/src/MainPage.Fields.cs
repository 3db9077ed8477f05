/*
 * Declares the state that the main page's partial files share: the mail services, account and sync
 * bookkeeping, the mail list window and selection, bulk actions, rules, settings, calendar,
 * document and assistant state. Most fields are plain values that the UI thread reads and writes.
 * The concurrent dictionaries, the semaphores and the Interlocked sync counter are the parts that
 * folder syncs running on worker threads also touch. Several cancellation sources hold only the
 * latest run of a repeating job: for example, the cache reload and periodic sync cancel the
 * previous source before they store a new one.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    // Layout sizes shared by the desktop, tablet and phone layouts.
    private const double WideLayoutBreakpoint = 900;
    private const double MobilePaneWidth = 440;
    private const double TabletPaneWidth = 1180;
    private const double ExpandedDesktopWidth = 1280;
    /// <summary>
    /// Preference key under which the sender-grouping choice of the mail list is stored.
    /// </summary>
    private const string GroupSendersPreference = "mail.group-senders";

    // Services, set by the constructor.
    private ImapMailService _imapMailService;
    private MailOperationService _mailOperationService;
    private MailCacheService _mailCacheService;
    private MailRuleService _mailRuleService;
    private MailDraftService _mailDraftService;
    private MailCredentialService _credentialService;
    private MailOperationQueueService _operationQueue;
    private MailQueueProcessor _queueProcessor;
    private MailAutomationRuleService _mailAutomation;
    private CalendarService _calendarService;
    private AssistantClient _assistantClient;
    private AssistantHistoryService _assistantHistory;
    /// <summary>
    /// Expression-bodied, so every read builds a new MailBackgroundRefresh bound to this page; the
    /// helper keeps no state besides the page reference.
    /// </summary>
    private MailBackgroundRefresh _mailBackgroundService => new(this);

    // Mail accounts, sync and IDLE.
    private IReadOnlyList<MailProviderSettings> _connectedAccounts;
    /// <summary>
    /// Used as a concurrent set of AccountId values: only presence counts, and the byte value is
    /// ignored. Deleting an account adds its id (value 0), and a successful connect removes it.
    /// </summary>
    private ConcurrentDictionary<string, byte> _disconnectedAccounts;
    private ConcurrentDictionary<string, ImapIdleService> _idleServices;
    /// <summary>
    /// One SemaphoreSlim(1, 1) per trimmed account address, created on first use by
    /// GetMailSyncLock; holding it serializes folder syncs, rule changes and undo moves of that
    /// account.
    /// </summary>
    private ConcurrentDictionary<string, SemaphoreSlim> _mailSyncLocks;
    private ConcurrentDictionary<string, byte> _mailBodyPrefetchAccounts;
    private SemaphoreSlim _foregroundMailConnectionGate;
    private SemaphoreSlim _resumeSyncGate;
    /// <summary>
    /// Linked into every folder sync and the periodic worker; cancelling it stops them, and their
    /// catch blocks treat that cancellation as a quiet stop rather than an error.
    /// </summary>
    private CancellationTokenSource _mailLifetimeCancellation;
    private CancellationTokenSource? _periodicSyncCancellation;
    /// <summary>
    /// Task of the running five-minute sync loop; StartPeriodicSync replaces it after cancelling
    /// the previous loop through _periodicSyncCancellation.
    /// </summary>
    private Task? _periodicSyncWorker;
    private CancellationTokenSource? _bodyLoadCancellation;
    private CancellationTokenSource? _mailCacheReloadCancellation;
    private CancellationTokenSource? _accountIconAnimationCancellation;
    /// <summary>
    /// Number of syncs and body downloads in flight, changed only through Interlocked in
    /// BeginMailSync and EndMailSync and reset to 0 if it drops below 0; while it is above 0 the
    /// header sync indicator can run.
    /// </summary>
    private int _activeMailSyncOperations;
    /// <summary>
    /// Cache window per list scope and account, keyed "&lt;scope&gt;|&lt;lowercased address&gt;",
    /// holding the rows shown and the keyset cursor for the next page; each load drops the entries
    /// of other scopes.
    /// </summary>
    private Dictionary<string, MailWindow> _mailWindows;
    private Dictionary<string, string> _mailRetryResults;
    private HashSet<string> _soundInitializedFolders;
    private HashSet<string> _changingMailFlags;
    private Dictionary<string, Task<IReadOnlyList<string>>> _moveFolderRefreshes;
    private Task<IReadOnlyList<LocalMailFolder>>? _preloadedMoveFolders;
    /// <summary>
    /// Estimate for the account whose settings are open; a MessageCount of 0 makes the
    /// clear-history button do nothing.
    /// </summary>
    private MailCacheService.CleanupEstimate _cleanupEstimate;
    /// <summary>
    /// Account whose settings panel is open, or null while the account list is shown; the download
    /// switches and deletion read it.
    /// </summary>
    private MailProviderSettings? _settingsProvider;
    private string _selectedProviderKey;
    private DateTime _lastBodyCacheCheckUtc;
    /// <summary>
    /// Command-line arguments without the first entry, which is the program's own path.
    /// </summary>
    private string[] _initialStartArguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
    private Window? _applicationWindow;
    /// <summary>
    /// While false, the periodic sync skips its round and BeginMailSync does not start the sync
    /// indicator.
    /// </summary>
    private bool _isWindowActive;

    // Mail list, folders, selection and search.
    private string _selectedFolderId;
    /// <summary>
    /// When set, the list loads the inbox filtered by this local folder's view rules and shows it
    /// as a virtual folder, instead of loading _selectedFolderId.
    /// </summary>
    private int? _selectedLocalFolderId;
    private MailMessageSummary? _selectedMessage;
    private int _detailRequestVersion;
    private bool _startupSectionOpened;
    private string? _homeMailScope;
    /// <summary>
    /// True while a cache reload runs; only the newest reload clears it, so an older cancelled
    /// reload cannot mark loading as finished early.
    /// </summary>
    private bool _mailPageLoading;
    private bool _mailPageScrollRequested;
    private bool _openingMailTab;
    private bool _loadingServerFolders;
    private bool _markAllBusy;
    private int _markAllVersion;
    private UiRefreshCoordinator? _folderMenuRefresh;
    private string? _folderMenuSnapshot;
    private CancellationTokenSource? _searchCancellation;
    private int _searchResultLimit;
    private bool _suppressSearch;
    private bool _senderGrouping;
    private bool _senderGroupsReady;
    private bool _senderRebuildQueued;
    private int _senderRebuildVersion;
    private IReadOnlyList<MailSenderGroup> _senderGroups;
    private ObservableRangeCollection<object> _senderRows;
    private HashSet<string> _expandedSenders;
    private HashSet<MailMessageSummary> _observedSenderMessages;

    // Bulk actions and antivirus.
    private Dictionary<string, MailMessageSummary> _bulkSelection;
    private string? _bulkAnchorKey;
    private bool _bulkBusy;
    private DateTime _bulkSuppressTapUntil;
    private int _bulkInteractionVersion;
    private CancellationTokenSource? _bulkCancellation;
    private IDispatcherTimer? _bulkResultTimer;
    private Label _bulkCount;
    private Label _bulkStatus;
    private ProgressBar _bulkProgress;
    /// <summary>
    /// The bulk progress strip and undo button exist from the start but stay hidden until a bulk
    /// action shows them.
    /// </summary>
    private ProgressBar _bulkCountdownBar = new() { IsVisible = false, HeightRequest = 2 };
    private HorizontalStackLayout _bulkButtons = new() { Spacing = 4 };
    private Button _bulkCancel = new();
    private Button _bulkUndo = new() { IsVisible = false };
    private Button _bulkAntivirus = null!;
    private List<BulkMailService.UndoMove> _bulkUndoMoves;
    private List<MailAutomationRule> _bulkCreatedFilters;
    private HashSet<string> _antivirusInFlight;
    private SemaphoreSlim _antivirusWorkers;
    private bool _isPickingFile;

    // Mail rules, managed folders and notifications.
    private int? _editingMailRuleId;
    private int? _managedMailFolderId;
    private string _managedMailFolderName;
    private bool _creatingRuleFolder;
    private bool _returnToManagedRule;
    private int _ruleAttachmentMode;
    private bool _rulesSettingsFromFolders;
    private bool _selectingSenderSuggestion;
    private CancellationTokenSource? _senderSuggestionCancellation;
    private bool _notificationSettingsReady;
    private bool _refreshingNotificationSettings;
    private bool _refreshingManagedFolderNotification;
    private bool _refreshingPushNotifications;

    // Sections and layout.
    private bool _isWideLayout;
    private bool _isCalendarOpen;
    private bool _isMoreOpen;
    private bool _isDocumentsOpen;
    private bool _isAssistantOpen;
    private string _startupSection;
    private string _helpOrigin;
    private StartupLoadingView _startupLoading;
    private bool _homeAttached;
    private int _homeGeneration;
    private UiRefreshCoordinator _homeRefresh = null!;
    private UiRenderSnapshot _homeSnapshot;
    private IDispatcherTimer? _cloudTimer;
    private bool _cloudLogoutPending;

    // Settings.
    private string? _settingsSection;
    private Label _settingsTitle;
    private Label _settingsTabletTitle;
    private Border _settingsBack = null!;
    private Grid? _settingsBodyHost;
    private BoxView _settingsSplitDivider;
    private ContentView _embeddedSettingsHost;
    private ContentView _settingsTabletHeaderHost;
    private EmbeddedSettingsPage? _embeddedSettingsPage;
    private CloudConnectionsSettingsView _cloudConnections;
    private CalendarConnectionHost? _calendarConnectionsHost;
    private bool _calendarConnectionsFromSettings;
    private bool _cloudSettingsFromDocuments;
    private bool _mailSettingsFromMail;
    private bool _refreshingGeneralSettings;
    /// <summary>
    /// Starts true, unlike the other refreshing flags, so the performance settings count as being
    /// refreshed until code clears it.
    /// </summary>
    private bool _refreshingPerformanceSettings = true;
    private bool _updatingExternalMailImages;
    private bool _changingUnreadFilter;

    // Calendar.
    private DateTime _selectedCalendarDate;
    private DateTime _displayedCalendarMonth;
    private int _calendarMonthPickerYear;
    private int _calendarMonthPickerLoadVersion;
    private int _calendarMonthRenderVersion;
    private int _calendarDayRenderVersion;
    private int _groupRenderVersion;
    private bool _isCalendarDetailVisible;
    private bool _rememberCalendarDetail;
    private bool _buildingCalendar;
    private bool _calendarSaving;
    private bool _calendarSyncRunning;
    private bool _calendarDeleteConfirmationOpen;
    private bool _calendarTaskConfirmationOpen;
    private bool _calendarGroupBusy;
    private bool _calendarGroupsMode;
    private string _calendarGroupFilter;
    private string _calendarGroupId;
    private string _viewedCalendarGroup;
    private int? _editingCalendarEntryId;
    private CalendarEntryKind _editingCalendarEntryKind;
    private bool _editingExternalCalendar;
    private IReadOnlyList<CalendarEntryOccurrence> _timedCalendarEntries;
    private IDispatcherTimer? _calendarClockTimer;
    private DateTime _lastAgendaMinute;
    private Microsoft.UI.Xaml.Controls.TimePickerFlyout? _calendarTimeFlyout;

    // Documents.
    private DocumentViewer? _activeDocumentViewer;
    private ContentPage? _documentPage;
    private bool _documentFullScreen;
    private bool _documentReturnsToMail;
    private bool _pickingDocument;

    // Assistant.
    private string _assistantOwner;
    private string _assistantHistoryOwner;
    private Dictionary<AssistantRequestCard, AssistantHistoryEntry> _assistantHistoryCards;
    private CancellationTokenSource? _assistantCancellation;
    private int _assistantGeneration;
    private bool _assistantPreparing;
    private bool _assistantEditing;
    private bool _assistantHistoryLoading;
    private bool _assistantHistoryWarning;
    private Grid? _assistantResults;
    private ContentPage? _assistantResultsPage;
    private ObservableCollection<MailMessageSummary>? _assistantMailItems;
    private ObservableCollection<CalendarEntryOccurrence>? _assistantCalendarItems;

    /// <summary>Refreshes the unread counts after queued operations finish off the UI thread.</summary>
    private sealed class MailBackgroundRefresh(MainPage page)
    {
        /// <summary>
        /// Runs both refreshes on the main thread, folder counts first and then the notification
        /// badge; the returned task completes after both.
        /// </summary>
        public Task RefreshUnreadCountsAsync() => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await page.UpdateFolderCountsAsync();
            await page.RefreshNotificationBadgeAsync();
        });
    }
}
