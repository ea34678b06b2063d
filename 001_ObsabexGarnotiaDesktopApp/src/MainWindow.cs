/*
 * Holds the main window's state and a few About-panel helpers. The fields cover controls built in
 * code (with their captions, limits and defaults set in the initializers), flags for each tool
 * screen, the organizer board, history, update checks and screen navigation. The methods build the
 * About button in settings and put together a plain-text summary of the running application. That
 * summary joins a sanitized build label, the version and channel from ApplicationVersion, the
 * process architecture and the .NET runtime version into newline-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private Grid aboutOverlay;
    private Border aboutPanel;
    private Control aboutOpener;
    private Button aboutSettingsButton;
    private TextBlock aboutCopyStatus;
    private TextBox centeredSearch;
    private TextBlock centeredCount;
    private StackPanel centeredEmpty;
    private TextBlock homeFileStatus;
    private bool sidebarCollapsed;
    private bool messageOpen;
    private string activeToolControls;
    private bool mergeCloseSaveInProgress;
    private bool organizerCloseSaveInProgress;
    private bool organizerVisible;
    private string focusedFile;
    /// <summary>
    /// Static, so both counters are shared by every MainWindow instance in the process rather than
    /// kept per window.
    /// </summary>
    private static int previewStorageBackgroundCalls;
    private static int previewStorageUnsafeCalls;
    private bool openingEmptyInput;
    private ToolCard emptyTool;
    private TextBlock emptyNotice;
    private Border emptyPanel;
    private bool acceptingEmptyInput;
    private bool pickingMergeEmptyInput;
    private ScrollViewer mergeEmptyDropSurface;
    private bool mergeEmptyPreviousAllowDrop;
    private Brush mergeEmptyPreviousBackground;
    private TextBlock mergeEmptyDropHint;
    private string extractSource;
    private int extractCount;
    private int extractGeneration;
    private bool extractUpdating;
    private Action disposeHistoryReader;
    private int historyNavigationGeneration;
    private int historyFilter;
    private int historySort;
    private Grid historyShell;
    private Grid historyPreview;
    private Border historyPreviewFrame;
    private Grid historyLibrary;
    private ScrollViewer historyViewport;
    private Canvas historyCanvas;
    private TextBlock historyNotice;
    private TextBox historySearchBox;
    private Action resizeHistory;
    private Action drawHistory;
    private string historySelectedPath;
    private bool historyExpanded;
    /// <summary>
    /// Created with the window and never reassigned, so code can clear or refill it but never
    /// replace it with another list.
    /// </summary>
    private readonly List<HistoryRow> historyRows = [];
    private PdfReaderView historyReadingView;
    private int historyReaderRequest;
    private Task historyReaderRender;
    private ScrollViewer historyReaderViewport;
    private Image historyReaderImage;
    private Func<int, Task> historyGoToPage;
    private UIElement[] jpgPreviousContent;
    private StackPanel jpgProgressPanel;
    /// <summary>
    /// The history page starts collapsed, so it takes no layout space until something makes it
    /// visible.
    /// </summary>
    private readonly Grid historyPage = new() { Visibility = Visibility.Collapsed };
    private ScrollViewer standardPageScroll;
    private Grid standardPageHeader;
    private readonly Grid cards = new() { ColumnSpacing = 16, RowSpacing = 16 };
    /// <summary>
    /// As an ObservableCollection, adding or removing a path raises change notifications to any
    /// bound control.
    /// </summary>
    private readonly ObservableCollection<string> files = [];
    private readonly ListBox fileList = new() { MinHeight = 120 };
    /// <summary>
    /// MaxLength caps a typed page expression at 5000 characters. The placeholder shows the
    /// accepted shape: commas between items and a dash for a range.
    /// </summary>
    private readonly TextBox pages = new() { Header = "Halaman", PlaceholderText = "Contoh: 1,3-5", MaxLength = 5000 };
    private readonly TextBox watermark = new() { Header = "Teks watermark", MaxLength = 200 };
    /// <summary>
    /// Both password boxes cap input at 127 characters. The 8-character minimum in the second
    /// header is only caption text here.
    /// </summary>
    private readonly PasswordBox password = new() { Header = "Kata sandi PDF", MaxLength = 127 };
    private readonly PasswordBox newPassword = new() { Header = "Kata sandi baru (minimal 8 karakter)", MaxLength = 127 };
    /// <summary>
    /// Only 90, 180 and 270 are offered, and SelectedIndex 0 makes 90 the starting choice.
    /// </summary>
    private readonly ComboBox rotation = new() { Header = "Rotasi (derajat)", ItemsSource = new[] { 90, 180, 270 }, SelectedIndex = 0 };
    /// <summary>
    /// Starts at 20 points, with compact spin buttons for stepping the value.
    /// </summary>
    private readonly NumberBox margin = new() { Header = "Margin potong (pt)", Value = 20, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    private readonly TextBox outputName = new() { Header = "Nama file hasil" };
    private readonly TextBlock location = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar progress = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    private readonly Button run = new() { Content = "Proses dan simpan hasil" };
    /// <summary>
    /// Cancel starts disabled and the open-result button starts collapsed, so neither can be used
    /// before any work has run.
    /// </summary>
    private readonly Button cancel = new() { Content = "Batal", IsEnabled = false };
    private readonly Button openResult = new() { Content = "Buka hasil", Visibility = Visibility.Collapsed };
    private readonly List<Button> navigation = [];
    private ToolCard selected;
    private string folder;
    private string resultPath;
    private int columns;
    private string responsiveSignature;
    private UIElement[] responsiveChildren;
    private readonly Grid toolWorkspace = new() { ColumnSpacing = 24, RowSpacing = 24 };
    private readonly StackPanel toolOptions = new() { Spacing = 16 };
    private readonly TextBlock sidebarStatus = new();
    private string manualUpdateFixtureRoot;
    private string manualUpdateFixtureBuild;
    private HttpClient manualUpdateFixtureClient;
    private string manualUpdateFixtureDataRoot;
    private Action<string> manualUpdateFixtureStatus;
    private Action<MergeCloseDialogView> auditOrganizerCloseOpened;
    private Border mergeReadiness;
    private TextBlock mergeReadyTitle;
    private TextBlock mergeReadyDetail;
    private FontIcon mergeReadyIcon;
    private Button mergeCancelButton;
    private GridView mergeTiles;
    private bool syncingMerge;
    private TextBlock mergeSummary;
    private StackPanel mergeInput;
    private Border mergeProcessing;
    private readonly List<Screen> screens = [];
    /// <summary>
    /// Uses the default string comparer, so keys that differ only in letter case are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, ToolDraft> toolDrafts = [];
    /// <summary>
    /// -1 is not a valid index into screens, so it marks that no screen has been recorded yet.
    /// </summary>
    private int screenIndex = -1;
    private bool travelling;
    private bool allowClose;
    private bool closeCheckQueued;
    private Button backButton;
    private Button forwardButton;
    private string organizerOutput = "hasil-organize.pdf";
    private readonly InfoBar onlineUpdateBanner = new();
    /// <summary>
    /// Ticks every 30 minutes once started. Constructing the timer does not start it.
    /// </summary>
    private readonly DispatcherTimer onlineUpdateTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// A single token source created with the window, giving update work one lifetime that can be
    /// cancelled together.
    /// </summary>
    private readonly CancellationTokenSource onlineUpdateLifetime = new();
    private bool onlineUpdatesStarted;
    private bool checkingOnlineUpdate;
    private bool onlineUpdatesEnabled;
    private string dismissedOnlineVersion;
    private string offeredOnlineVersion;
    private DateTimeOffset lastOnlineAttempt;
    private TextBlock onlineUpdateStatus;
    private string onlineUpdateStatusText;
    private HttpClient notificationFixtureClient;
    private string notificationFixtureBuild;
    /// <summary>
    /// Fixed card size in device-independent pixels (184 by 250), used to lay out the organizer
    /// canvas in a grid of equal cells.
    /// </summary>
    private const double OrganizerCardWidth = 184d;
    private const double OrganizerCardHeight = 250d;
    private readonly Canvas organizerBoard = new();
    /// <summary>
    /// Cards are looked up by a long key instead of by position, so reordering the board does not
    /// have to re-key them.
    /// </summary>
    private readonly Dictionary<long, OrganizerCard> organizerCards = [];
    /// <summary>
    /// Stores the Task for each (int, int) pair rather than the finished image, so an entry can
    /// exist while its load is still pending and later callers can await that same task.
    /// </summary>
    private readonly Dictionary<(int, int), Task<ImageSource>> organizerThumbnails = [];
    private readonly List<Grid> organizerGaps = [];
    private readonly List<TextBlock> organizerSourceLabels = [];
    private readonly TextBlock organizerBlankSummary;
    /// <summary>
    /// The drop-placeholder outline is created once, hidden by default, with a 2-pixel border and
    /// rounded corners.
    /// </summary>
    private readonly Border organizerPlaceholder = new() { Visibility = Visibility.Collapsed, BorderBrush = Brush(23, 104, 212), BorderThickness = new(2), CornerRadius = new(8) };
    private bool organizerConfigured;
    private OrganizerDragOrder organizerDrag;
    private Microsoft.UI.Xaml.Input.Pointer organizerPointer;
    private Point organizerPress;
    private Point organizerPointerPosition;
    private Border organizerGhost;
    private int organizerColumns;
    private bool organizerValidDrop;
    /// <summary>
    /// An 80 ms interval gives about 12 ticks per second, for example while a dragged card is held
    /// near the board's edge.
    /// </summary>
    private readonly DispatcherTimer organizerScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private TextBlock organizerCount;
    private TextBlock organizerReady;
    private Action restoreOrganizerPresentation;
    private StackPanel organizerCanvas;
    private ScrollViewer organizerSourceViewport;
    private Button organizerUndoButton;
    private Button organizerRedoButton;
    private Point organizerGrabOffset;
    private string outputQuality = "medium";
    private TextBlock pdfDefaultStatus;
    private bool configuringPdfDefault;
    private bool pdfDefaultRefreshAttached;
    private string pdfDefaultActionMessage;
    private Grid editorDesign;
    private StackPanel editorProperties;
    private readonly Dictionary<string, Button> editorModeButtons = [];
    private Button editorSave;
    private string jpgResultFile;
    private readonly List<SavedJob> savedJobs = [];
    private string libraryNotice;
    private bool libraryUnreadable;
    private double previewScale = 1;
    private FrameworkElement organizerZoomHost;
    private bool printOpen;
    private Func<string, string, Task> auditPrintNotice;
    private bool readerFocus;
    /// <summary>
    /// OrdinalIgnoreCase makes entries that differ only in case, such as C:\A.pdf and c:\a.pdf,
    /// count as one member.
    /// </summary>
    private readonly HashSet<string> readerResults = new(StringComparer.OrdinalIgnoreCase);
    private Func<PdfReaderView, Task> auditReadDialog;
    private DispatcherQueueTimer releaseNotesTimer;
    private ReleaseNotes.Catalog startupNotes;
    private string removeSource;
    private int removeCount;
    private int removeGeneration;
    private bool removeUpdating;
    private string restartSavedLayout;
    private string defaultFolder;
    private int jpgAngle;
    private string jpgSource;
    private StackPanel sourcePreviewHost;
    private ComboBox sourceChoice;
    private string previewSource;
    private bool updatingSources;
    private SplitMode splitMode;
    private bool splitCombine;
    private int splitCount;
    private string splitSource;
    private int splitGeneration;
    private TextBox splitSelectionBox;
    private bool splitUpdating;
    private bool startupWindowPrepared;
    private WindowSizePolicy windowSizePolicy;
    private Border latestResultCard;
    private bool restartRequested;
    private ContentDialog updateCompletion;
    private bool checkingUpdate;
    private StackPanel wordSources;
    /// <summary>
    /// Stores the new button in aboutSettingsButton before returning it. The lambda reads that
    /// field when clicked, not when created, so it passes whichever button the field holds at click
    /// time to ShowAboutDrawer. After a second call, a click on the first button would pass the
    /// newer one.
    /// </summary>
    private Button BuildAboutSettingsButton()
    {
        aboutSettingsButton = ActionButton("Tentang OBSABEX GARNOTIA", () => ShowAboutDrawer(aboutSettingsButton));
        return aboutSettingsButton;
    }
    /// <summary>
    /// Returns the Display text of the running version as-is, without the ValidVersion check
    /// applied to the build label.
    /// </summary>
    private static string SafeRunningVersion()
    {
        return ApplicationVersion.Running().Display;
    }
    /// <summary>
    /// Passes the value through only when ReleaseInfo.ValidVersion accepts it. Anything rejected is
    /// replaced by the fixed label "Build pengembangan", so an unrecognised label never reaches the
    /// About text.
    /// </summary>
    private static string SanitizeRunningVersion(string value)
    {
        return Obsabex.Garnotia.Distribution.ReleaseInfo.ValidVersion(value)
            ? value
            : "Build pengembangan";
    }

    /// <summary>
    /// ProcessArchitecture reports the current process, not the machine. An x86 process on 64-bit
    /// Windows therefore shows X86, and a native ARM build shows Arm64.
    /// </summary>
    private static string AboutPlatform() =>
        "Windows Desktop · " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
    /// <summary>
    /// Builds eight newline-separated lines: two fixed title lines, then version, build ID,
    /// channel, platform, runtime and deployment. ApplicationVersion.Running() is called twice,
    /// once through SafeRunningVersion and once for Channel. A null channel shows "Belum tercatat".
    /// Environment.Version reports the version of the .NET runtime the process is running on.
    /// </summary>
    private static string SafeApplicationInfo() =>
        "OBSABEX GARNOTIA\n" +
        "Office Tools Organizer\n" +
        "Versi berjalan: " + SafeRunningVersion() + "\n" +
        "ID build: " + SanitizeRunningVersion(RunningBuildLabel()) + "\n" +
        "Channel: " + (ApplicationVersion.Running().Channel ?? "Belum tercatat") + "\n" +
        "Platform: " + AboutPlatform() + "\n" +
        "Runtime: .NET " + Environment.Version + "\n" +
        "Deployment: desktop tanpa paket (unpackaged)";
}
