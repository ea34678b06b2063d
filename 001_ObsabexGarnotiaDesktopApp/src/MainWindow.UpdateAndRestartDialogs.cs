/*
 * Builds the update-ready and unsaved-work dialogs shown around an application restart, and holds
 * the state that decides whether a restart may go ahead. NewUpdateDialog makes the shared dialog
 * shell and UpdateDialogBody fills its scrolling body, which BuildUpdateCompletion and
 * BuildRestartWorkDialog then extend. RestartBusy and RestartHasSession read the busy flags and
 * handles declared here. The audit methods redirect the install root, storage paths and print
 * hooks so restart and print flows can run against fixtures; the print hooks are restored in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// These flags and the nullable handles below feed RestartBusy, so each in-flight operation
    /// must clear its own flag or handle when it ends, or a restart stays blocked.
    /// </summary>
    private bool importing;
    private bool extractLoading;
    private bool pastingDocument;
    private LiveEditor? liveEditor;
    private readonly Grid root = new();
    private readonly StackPanel body = new();
    private readonly List<FrameworkElement> editable = [];
    private CancellationTokenSource? active;
    private OrganizerCard? organizerHeld;
    /// <summary>
    /// Set by PrepareRestartAuditStorage to a file inside the restart-audit folder.
    /// </summary>
    private static string? libraryTestPath;
    private Func<ContentDialog, Task>? auditPrintDialog;
    private Func<string[]>? auditPrintPrinters;
    /// <summary>
    /// Print hooks that are assigned only while AuditWindowPrintStatesAsync runs and set back to
    /// null in its finally block.
    /// </summary>
    private Func<PrintWorker.Request, Action<int>, CancellationToken, Task<int>>? auditPrintWorker;
    private string? auditPrintStatus;
    private PdfReaderView? pdfReader;
    private bool removeLoading;
    /// <summary>
    /// When set, this replaces LocalAppUpdate.InstallRoot in RestartInstallRoot, so version folders
    /// are read from the fixture.
    /// </summary>
    private string? restartFixtureRoot;
    private static string? restartAuditPreference;

    /// <summary>
    /// The body children and the editable list are copied before ShowUnifiedResult runs, so the
    /// restore callback can put back the editor exactly as it stood at this call.
    /// </summary>
    private void ShowCurrentResult(string[] paths, string detail)
    {
        var editor = body.Children.ToArray();
        var controls = editable.ToArray();
        ShowUnifiedResult(paths, detail, () =>
        {
            body.Children.Clear();
            editable.Clear();
            foreach (var child in editor) body.Children.Add(child);
            editable.AddRange(controls);
        });
    }

    internal static string RestartRunningVersion() => RunningBuildLabel();
    /// <summary>
    /// Each control's current IsEnabled value is recorded before every control is disabled. The
    /// returned action restores those recorded values, so a control that was already disabled stays
    /// disabled.
    /// </summary>
    internal Action FreezeRestartStartup()
    {
        var controls = Descendants(Content).OfType<Control>()
            .Select(c => (c, c.IsEnabled)).ToArray();
        foreach (var item in controls) item.c.IsEnabled = false;
        return () => { foreach (var item in controls) item.c.IsEnabled = item.IsEnabled; };
    }
    private string RestartInstallRoot => restartFixtureRoot ?? LocalAppUpdate.InstallRoot;
    /// <summary>
    /// True while any import, paste, extract, remove, organizer hold, live edit or PDF reader task
    /// is in flight, or while a cancellation source is active.
    /// </summary>
    private bool RestartBusy => active is not null || importing || pastingDocument ||
        extractLoading || removeLoading || organizerHeld is not null ||
        liveEditor?.Working == true || pdfReader?.RestartBusy == true;
    private bool RestartHasSession => RestartPendingWork().Count > 0;

    /// <summary>
    /// Builds the shared dialog shell. Close is the default button, so pressing Enter dismisses the
    /// dialog instead of running the primary action.
    /// </summary>
    private ContentDialog NewUpdateDialog(string title, string icon, bool warning, string action,
        string dismiss, bool continuePrimary)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            PrimaryButtonText = action,
            CloseButtonText = dismiss,
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ElementTheme.Light
        };
        dialog.Resources["ContentDialogMaxWidth"] = 680.0;
        dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(12);
        dialog.Resources["ContentDialogBackground"] = Brush(255, 255, 255);
        // The header width follows the window, capped at 632 and floored at 80. A 1000-px root
        // gives min(632, 904) = 632, and a 150-px root gives max(80, 54) = 80.
        var header = new Grid { Width = Math.Max(80, Math.Min(632, root.ActualWidth - 96)), Margin = new(0, 0, 0, 4) };
        header.Children.Add(new Border
        {
            Width = 64, Height = 64, CornerRadius = new(14), HorizontalAlignment = HorizontalAlignment.Left,
            Background = warning ? Brush(255, 244, 222) : Brush(234, 249, 234),
            Child = HistoryIcon(icon, 36)
        });
        var close = HistoryButton("x", "Tutup dialog update dan lanjut bekerja", false, false);
        close.Width = 40; close.Height = 40;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.VerticalAlignment = VerticalAlignment.Top;
        close.Click += (_, _) => dialog.Hide();
        header.Children.Add(close);
        dialog.Title = header;
        AutomationProperties.SetName(dialog, title);
        // Once the dialog closes, it is detached from the window's XamlRoot, but only if it is
        // still attached to that same root.
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(root.XamlRoot, dialog.XamlRoot))
                dialog.XamlRoot = null;
        };
        // Focus moves to the close button on open, so keyboard users start on the dismiss control.
        dialog.Opened += (_, _) => close.Focus(FocusState.Programmatic);
        return dialog;
    }
    /// <summary>
    /// Replaces the dialog content with a scrolling stack holding a title and a description, and
    /// returns that stack so callers can append more rows. MaxHeight leaves 260 px for the chrome:
    /// a 700-px root gives 440, and anything under 320 px falls to the 60-px floor.
    /// </summary>
    private StackPanel UpdateDialogBody(ContentDialog dialog, string title, string description)
    {
        var body = new StackPanel { Spacing = 18 };
        body.Children.Add(HistoryText(title, 26, true, false));
        body.Children.Add(HistoryText(description, 16, muted: true));
        dialog.Content = new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(60, root.ActualHeight - 260)
        };
        return body;
    }
    private ContentDialog BuildUpdateCompletion(string nextVersion)
    {
        // The version is validated before it is joined into the versions/ path below.
        LocalAppUpdate.ValidateVersion(nextVersion);
        var dialog = NewUpdateDialog("Versi baru siap digunakan", "update-check", false,
            "Mulai ulang sekarang", "Lanjut bekerja", true);
        var root = UpdateDialogBody(dialog, "Versi baru siap digunakan",
            "Anda bisa melanjutkan pekerjaan. Versi baru akan digunakan setelah aplikasi ditutup dan dibuka kembali.");
        var status = new Grid { ColumnSpacing = 12 };
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        status.ColumnDefinitions.Add(new ColumnDefinition());
        status.Children.Add(HistoryIcon("update-info", 22));
        var n = HistoryText("Tidak perlu mulai ulang sekarang.", 14);
        n.Foreground = Brush(0, 86, 180);
        Grid.SetColumn(n, 1);
        status.Children.Add(n);
        root.Children.Add(new Border { Background = Brush(234, 244, 255), CornerRadius = new(8), Padding = new(16), Child = status });
        // The next version's metadata is read from its folder under the install root, which is the
        // fixture root during audits.
        var next = ApplicationVersion.ReadDirectory(LocalAppUpdate.SafePath(RestartInstallRoot, "versions/" + nextVersion), nextVersion);
        var detail = new StackPanel { Spacing = 8 };
        detail.Children.Add(HistoryText("Versi berjalan", 12, muted: true));
        detail.Children.Add(HistoryText(SafeRunningVersion(), 14));
        detail.Children.Add(HistoryText("Versi berikutnya", 12, muted: true));
        detail.Children.Add(HistoryText(next.Display, 14));
        detail.Children.Add(HistoryText(ApplicationVersion.UpdateDescription(ApplicationVersion.Running(), next), 13, muted: true));
        var expander = new Expander { Header = "Detail versi", Content = detail, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(expander, "Detail versi pembaruan");
        root.Children.Add(expander);
        return dialog;
    }
    /// <summary>
    /// Lists each pending unsaved work item as a selectable button. Clicking one passes it to
    /// choose, and the dialog stays open.
    /// </summary>
    private ContentDialog BuildRestartWorkDialog(IReadOnlyList<RestartWork> pending, Action<RestartWork> choose)
    {
        var dialog = NewUpdateDialog("Simpan perubahan dahulu", "update-document-alert", true,
            "Tinjau & simpan", "Nanti saja", false);
        var root = UpdateDialogBody(dialog, "Simpan perubahan dahulu",
            "Dokumen berikut memiliki perubahan yang belum disimpan. Tinjau dan simpan sebelum mulai ulang.");
        var list = new StackPanel { Spacing = 8 };
        var rows = new List<Button>();
        foreach (var work in pending)
        {
            var row = new Grid { ColumnSpacing = 14, RowSpacing = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(HistoryIcon("file-text", 30));
            var text = new StackPanel { Spacing = 3 };
            text.Children.Add(new TextBlock { Text = work.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush(23, 43, 70), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(HistoryText(work.Tool, 12, muted: true));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            // The reason line goes into the same text column, under the tool name.
            text.Children.Add(HistoryText(work.Reason, 12, muted: true));
            var badge = new Border { Background = Brush(255, 241, 213), CornerRadius = new(10), Padding = new(10, 6, 10, 6), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = "Belum disimpan", FontSize = 12, Foreground = Brush(133, 78, 0) } };
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);
            row.SizeChanged += (_, _) =>
            {
                // Below 440 px of row width, the badge moves under the text in column 1. Two
                // auto-height rows are added the first time the row resizes.
                var stacked = row.ActualWidth < 440;
                if (row.RowDefinitions.Count == 0) { row.RowDefinitions.Add(new() { Height = GridLength.Auto }); row.RowDefinitions.Add(new() { Height = GridLength.Auto }); }
                Grid.SetRow(badge, stacked ? 1 : 0);
                Grid.SetColumn(badge, stacked ? 1 : 2);
                badge.HorizontalAlignment = HorizontalAlignment.Left;
            };
            var button = new Button { Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, MinHeight = 74, Padding = new(14), Background = Brush(255, 255, 255), BorderBrush = Brush(218, 227, 239), BorderThickness = new(1), CornerRadius = new(8) };
            AutomationProperties.SetName(button, $"{work.Name}, {work.Tool}, belum disimpan. Pilih untuk ditinjau.");
            ToolTipService.SetToolTip(button, work.Name);
            button.Click += (_, _) =>
            {
                choose(work);
                // Only the clicked row gets the blue border, and every other row goes back to the
                // neutral border.
                foreach (var other in rows) other.BorderBrush = other == button ? Brush(0, 103, 217) : Brush(218, 227, 239);
            };
            rows.Add(button);
            list.Children.Add(button);
        }
        // The hint to choose which item to review first appears only when more than one item is
        // pending.
        if (pending.Count > 1) root.Children.Add(HistoryText("Pilih pekerjaan yang ingin ditinjau terlebih dahulu.", 13, muted: true));
        root.Children.Add(list);
        root.Children.Add(HistoryText("Aplikasi tetap terbuka sampai Anda selesai.", 13, muted: true));
        return dialog;
    }

    /// <summary>
    /// Creates a restart-audit folder next to the executable, points both static paths into it, and
    /// overwrites preferences.json with a folder preference that names that folder.
    /// </summary>
    internal static void PrepareRestartAuditStorage()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "restart-audit");
        Directory.CreateDirectory(directory);
        libraryTestPath = Path.Combine(directory, "library.json");
        restartAuditPreference = Path.Combine(directory, "preferences.json");
        File.WriteAllText(restartAuditPreference,
            JsonSerializer.Serialize(new FolderPreference(directory)));
    }
    /// <summary>
    /// Runs a real restart from an isolated fixture: the install root is redirected, settings are
    /// shown and laid out, and the restart goes ahead only when nothing is busy and no work is
    /// pending.
    /// </summary>
    internal async Task AuditNativeRestartAsync(string fixtureRoot, string next)
    {
        restartFixtureRoot = Path.GetFullPath(fixtureRoot);
        var workspaceArtifacts = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        // The separator is appended before the prefix test, so a sibling folder does not match.
        // With a base of C:\w\bin\, the parent is C:\w, so C:\w\fx passes and C:\wx\fx throws.
        if (!restartFixtureRoot.StartsWith(workspaceArtifacts + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(
                    "Fixture must remain under workspace artifacts.");
        Environment.SetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE", "1");
        // After the layout pass, the 250 ms delay lets pending UI work settle before the busy and
        // session checks.
        ShowSettings(); root.UpdateLayout(); await Task.Delay(250);
        if (RestartBusy || RestartHasSession) throw new InvalidOperationException(
            "Native restart fixture must be empty.");
        // A marker file shows that the parent process began the restart from the empty fixture.
        File.WriteAllText(Path.Combine(restartFixtureRoot, "native-parent-started.txt"),
            "Isolated empty native parent; no user instance used.");
        await RestartApplication(next);
    }
    private static string RunningBuildLabel()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "build-info.json");
        // A missing build-info.json, or any exception while reading it, gives the
        // development-build label instead of a version.
        try { return File.Exists(path) ? LocalAppUpdate.Read<LocalAppUpdate.Release>(path).Version : "Build pengembangan"; }
        catch (Exception) { return "Build pengembangan"; }
    }

    private async Task CheckLocalUpdateAsync()
    {
        // The local update check only forwards to the manual online check.
        await CheckManualOnlineUpdateAsync();
    }

    private async Task AuditWindowPrintStatesAsync(string source, Action<bool, string> check,
        Func<string, ContentDialog, Task> observe)
    {
        // The simulation needs the built-in PDF printer. Without it, the failed check is reported
        // and the method returns without installing any hook.
        var printer = PrintDevice.Names().FirstOrDefault(n => n.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
        check(printer is not null, "existing virtual driver available for dialog-only simulated states");
        if (printer is null) return;
        try
        {
            // The printer list is narrowed to that one printer, so the dialog cannot pick a
            // physical device.
            auditPrintPrinters = () => new[] { printer };
            var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            var calls = 0;
            // The worker always returns a faulted task. A non-empty auditPrintStatus simulates that
            // named failure; otherwise the generic paper error is used.
            auditPrintWorker = (request, _, _) =>
            {
                calls++;
                var failure = auditPrintStatus is { Length: > 0 };
                // The request carries the fit choice as Actual; orientation travels inside the
                // printer mode bytes.
                check(!failure || request.Actual,
                    failure ? "Size/Page Orientation settings reached the real worker request" :
                        "Current non-default settings are submitted instead of being rebuilt");
                if (!failure) completion.TrySetResult(1);
                var tcs = new TaskCompletionSource<int>();
                tcs.SetException(new InvalidOperationException(failure ? auditPrintStatus! : "Kertas sedang ada masalah. Periksa printer lalu ulangi."));
                return tcs.Task;
            };
            // The dialog hook hands each print dialog to the observer, labelled with the current
            // simulated status, or "Checking" when none is set.
            auditPrintDialog = dialog =>
            {
                observe(auditPrintStatus ?? "Checking", dialog);
                return Task.CompletedTask;
            };
            await ShowPrintAsync(source, "SIMULASI audit ukuran · Tidak mengirim job");
        }
        finally
        {
            // All four hooks are cleared even when ShowPrintAsync throws, so later real print
            // calls do not reach the simulation.
            auditPrintPrinters = null; auditPrintWorker = null; auditPrintDialog = null; auditPrintStatus = null;
        }
    }
}
