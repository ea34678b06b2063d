/*
 * Builds three screens inside the main window: the PDF preview in the history pane, a progress
 * view for PDF-to-JPG conversion, and the local PDF editor. ShowInternalPdf rebuilds the
 * historyPreview grid with a header and a PdfReaderView, and stores delegates
 * (disposeHistoryReader, historyGoToPage) so other members can reach the current reader.
 * ShowJpgProgress hides the current body children and adds a progress panel; FinishJpgScreen must
 * follow it to remove that panel, show the hidden children again and show results. The editor
 * methods create one LiveEditor and reuse it, and fall back to the empty "edit" tool screen when
 * it holds no document.
 */
using Obsabex.Garnotia.LocalPdf;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.AppLifecycle;
using System.Runtime.InteropServices;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Data.Pdf;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Replaces the preview grid with an auto-height header row, a filling reader row and a third
    /// auto row. Does nothing if the preview grid or its frame has not been built.
    /// </summary>
    void ShowInternalPdf(PdfDocument pdf, string path, long size)
    {
        if (historyPreview is null || historyPreviewFrame is null) return;
        // Disposes the previous preview's reader before its view is cleared; the delegate is
        // pointed at the new reader further down.
        disposeHistoryReader?.Invoke();
        Grid page = historyPreview;
        page.Children.Clear(); page.RowDefinitions.Clear();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        historySelectedPath = path;
        historyPreviewFrame.Visibility = Visibility.Visible;
        // Runs after the path is stored and the frame is visible, so the layout and the list
        // highlight match the new document.
        resizeHistory?.Invoke(); UpdateHistorySelection(); SetHistoryNotice("");

        Grid heading = new() { Padding = new Thickness(14, 10, 14, 10), ColumnSpacing = 10, MinHeight = 60, Background = Brush(255,255,255), BorderBrush = Brush(221,228,236), BorderThickness = new Thickness(0,0,0,1) };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new ColumnDefinition());
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Image fileIcon = HistoryIcon("file-text", 22); heading.Children.Add(fileIcon);
        TextBlock name = HistoryText(Path.GetFileName(path), 13, true); name.MaxLines = 1; name.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(name, Path.GetFileName(path));
        StackPanel nameFile = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        nameFile.Children.Add(name); nameFile.Children.Add(HistoryText($"{pdf.PageCount} halaman · {HistoryFileSize(size)}", 11, false, true));
        Grid.SetColumn(nameFile, 1); heading.Children.Add(nameFile);
        ResponsiveWrapPanel tools = new() { Spacing = 2 };
        // OpenSelectedTools reads historySelectedPath rather than this path; the other buttons
        // capture path directly.
        Button toolsButton = HistoryButton("wrench", "Gunakan alat", true); toolsButton.Click += (_, _) => OpenSelectedTools(); tools.Children.Add(toolsButton);
        tools.Children.Add(new Border { Width = 1, Height = 20, Background = Brush(220,227,235), Margin = new Thickness(4,0,4,0) });
        Button browserButton = HistoryButton("file-text", "Buka di Pembaca PDF"); browserButton.Click += async (_, _) => await OpenPdfReaderAsync(path); tools.Children.Add(browserButton);
        Button folderButton = HistoryButton("folder", "Buka folder hasil"); folderButton.Click += async (_, _) => await OpenHistoryFolderAsync(path); tools.Children.Add(folderButton);
        // Expanding hides the document list (ResizeHistoryPanels reads historyExpanded); the same
        // button then shows the list again.
        Button expand = HistoryButton("maximize2", "Perluas preview"); expand.Click += (_, _) =>
        {
            // The label and tooltip name what the next click will do.
            historyExpanded = !historyExpanded; resizeHistory?.Invoke();
            var label = historyExpanded ? "Tampilkan daftar dokumen" : "Perluas preview";
            AutomationProperties.SetName(expand, label); ToolTipService.SetToolTip(expand, label);
        };
        tools.Children.Add(expand);
        Button close = HistoryButton("x", "Tutup preview"); close.Click += (_, _) => CloseHistoryPreview(); tools.Children.Add(close);
        Grid.SetColumn(tools, 2); heading.Children.Add(tools);
        ResponsiveLayout.Header(heading, nameFile, tools, 440, null);
        page.Children.Add(heading);
        // Below 440 pixels wide, the name moves to row 0 of column 0 with a bottom margin and may
        // wrap to two lines, while the tools span both columns beneath it. When wider, the name
        // takes a fixed width of 420 in column 1.
        heading.SizeChanged += (_, _) => { bool small = heading.ActualWidth < 440; nameFile.Margin = small ? new Thickness(0, 0, 0, 8) : new Thickness(0); nameFile.Width = small ? double.NaN : 420; Grid.SetColumn(nameFile, small ? 0 : 1); Grid.SetColumn(tools, small ? 0 : 2); Grid.SetRow(nameFile, small ? 0 : 1); Grid.SetRow(tools, 1); Grid.SetColumnSpan(tools, small ? 2 : 1); name.MaxLines = small ? 2 : 1; };
        // The reader and its viewport are stored in fields so the rest of the window can use the
        // current preview's reader.
        PdfReaderView reader = new(this, true); historyReadingView = reader;
        historyReaderViewport = reader.ReadingViewport;
        // historyReaderImage follows the page the reader selects.
        reader.PageSelected = img => { historyReaderImage = img; UpdateHistorySelection(); };
        Grid.SetRow(reader.View, 1); page.Children.Add(reader.View);
        historyGoToPage = pageNumber => reader.NavigateAsync(pageNumber);
        disposeHistoryReader = () => reader.Dispose();
        // Rendering starts without being awaited; the task is kept in historyReaderRender. The
        // reader attaches the document once its view has loaded.
        historyReaderRender = RenderHistoryReaderAsync();
        // Attaching waits for the reader's view to finish loading.
        async Task RenderHistoryReaderAsync() { await reader.WaitLoadedAsync(); await reader.AttachAsync(pdf, path, size); }
    }

    /// <summary>
    /// "Gunakan alat" from the history preview: the previewed document becomes the one chosen home
    /// document, and the document home opens to pick a job for it.
    /// </summary>
    void OpenSelectedTools()
    {
        // Ignored when nothing is previewed, while a job is active or during an import.
        if (historySelectedPath is null || active is not null || importing) return;
        // The path is added to homeFiles only if it is absent, so it never appears twice; the
        // chosen set is then reset to this one document.
        if (!homeFiles.Contains(historySelectedPath)) homeFiles.Add(historySelectedPath);
        chosenFiles.Clear(); chosenFiles.Add(historySelectedPath);
        BuildDocumentHome();
    }

    void ShowJpgProgress()
    {
        // ToArray takes a snapshot, so the progress panel added later is not in the list and stays
        // visible.
        jpgPreviousContent = body.Children.ToArray();
        foreach (UIElement item in jpgPreviousContent) item.Visibility = Visibility.Collapsed;
        jpgProgressPanel = new StackPanel { Spacing = 24, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 70, 0, 40), MaxWidth = 650 };
        jpgProgressPanel.Children.Add(new TextBlock { Text = "Mengubah PDF ke JPG…", FontSize = 28, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        jpgProgressPanel.Children.Add(new ProgressRing { IsActive = true, Width = 56, Height = 56 });
        TextBlock note = Copy("", 14); note.TextAlignment = TextAlignment.Center;
        // A one-way binding to status's Text makes each status update show here without extra
        // code.
        note.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding { Source = status, Path = new("Text"), Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay });
        jpgProgressPanel.Children.Add(note);
        Button stop = new() { Content = "Batalkan", HorizontalAlignment = HorizontalAlignment.Center };
        // The button is disabled after the first click, so cancellation is requested only once
        // from here.
        stop.Click += (_, _) => { active?.Cancel(); stop.IsEnabled = false; stop.Content = "Membatalkan…"; };
        jpgProgressPanel.Children.Add(stop);
        body.Children.Add(jpgProgressPanel);
    }

    void FinishJpgScreen(PdfReply? reply)
    {
        // Clearing the snapshot makes a second call restore nothing.
        if (jpgProgressPanel is not null) body.Children.Remove(jpgProgressPanel);
        jpgProgressPanel = null;
        foreach (UIElement item in jpgPreviousContent) item.Visibility = Visibility.Visible;
        jpgPreviousContent = [];
        // Results are shown only for a successful reply that has a result path; otherwise the
        // screen just returns to its earlier content.
        if (reply is null || !reply.Success || resultPath is null) return;
        // One page uses resultPath itself. For three pages, every .jpg file in that folder is
        // listed in ordinal, case-insensitive order, so "p1.jpg", "p10.jpg", "p2.jpg" sort in that
        // order.
        string[] pages = reply.Pages <= 1
            ? [resultPath!]
            : Directory.GetFiles(Path.GetDirectoryName(resultPath)!, "*.jpg").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        // The size is given in KB with one decimal place, so 1536 bytes reads as 1.5 KB.
        ShowCurrentResult(pages, $"{reply.Pages} gambar · {reply.Bytes / 1024.0:N1} KB");
    }

    internal async Task AuditLiveEditorAsync(string source)
    {
        // Forcing the workspace means liveEditor exists before the audit runs, even when no
        // document is open.
        ShowLiveEditor(true); await liveEditor!.AuditAsync(source);
    }

    internal void OpenEditorScreen() => ShowLiveEditor(false);

    void ShowLiveEditor(bool forceWorkspace = false)
    {
        // The "!= true" test also covers a liveEditor that has not been created yet.
        if (!forceWorkspace && liveEditor?.HasDocument != true)
        {
            ShowEmptyTool(ToolCatalog.All.First(t => t.Id == "edit"));
            return;
        }
        BeginScreen("Edit PDF", "Editor lokal");
        SetHistoryPageVisible(true);
        selected = ToolCatalog.All.First(t => t.Id == "edit"); emptyTool = null;
        LayoutCards();
        // Only the button named "Semua Alat" is highlighted; every other navigation button gets
        // the dark background.
        foreach (Button item in navigation) item.Background = AutomationProperties.GetName(item) == "Semua Alat" ? Brush(23, 104, 212) : Brush(7, 29, 61);
        historyPage.Children.Clear(); historyPage.RowDefinitions.Clear();
        // The editor is created once and reused on later visits; only its view is moved back into
        // the cleared page.
        liveEditor ??= new LiveEditor(this);
        historyPage.Children.Add(liveEditor.View);
    }

    async Task OpenEditorDocumentAsync(string input)
    {
        ShowLiveEditor(true); await liveEditor!.OpenAsync(input);
        // If opening left no document, the empty tool screen replaces the workspace and shows the
        // editor's own notice text.
        if (!liveEditor.HasDocument)
        {
            string message = liveEditor.OpenNotice; ShowEmptyTool(ToolCatalog.All.First(t => t.Id == "edit"));
            if (emptyNotice is not null) emptyNotice.Text = message;
        }
    }
}
