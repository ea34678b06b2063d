/*
 * Closes the selected tool's document, resets that tool's state, and hosts two other dialog flows:
 * registering the app as a PDF handler and offering an app update. Close_Document checks whether
 * the tool has unsaved work. If so, it asks whether to save, run the tool, or go back. A save
 * counts only when a new result file exists and the saved snapshot matches the current state. The
 * messageOpen flag is shared by every flow here: it stops a second dialog from opening while one
 * is still on screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obsabex.Garnotia.LocalPdf;
using Windows.System;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
 async Task Close_Document()
 {
    // Returns without effect while another dialog is open or when no tool card is selected.
    if (this.messageOpen || this.selected is null)
    {
      return;
    }
    if (this.RestartBusy)
    {
      await this.MenuMessageAsync("Pekerjaan sedang berjalan", "Tunggu atau batalkan proses sebelum menutup dokumen.");
      return;
    }
    // Set before the first dialog await; the finally block clears it on every exit path, including
    // early returns.
    this.messageOpen = true;
    ToolCard card = this.selected;
    string? publishedMergeName = null;
    try
    {
      // Organize compares its page layout and counts a typed password. Other tools count as
      // unchanged once their session is in closedToolSessions. Otherwise they compare the current
      // draft with the saved one, or count any typed password; split looks only at its own
      // password box.
      bool changed = card.Id == "organize"
        ? this.RestartLayoutChanged() || this.password.Password.Length > 0
        : !this.closedToolSessions.Contains(card.Id) && (this.RestartToolChanged(card.Id, this.CurrentToolDraft()) || (card.Id == "split" ? this.splitPassword.Password.Length > 0 : this.password.Password.Length > 0 || this.newPassword.Password.Length > 0));
      if (changed)
      {
        ContentDialogResult choice;
        if (card.Id is "merge" or "organize")
        {
          choice = await this.ShowMergeCloseConfirmation(card.Id == "organize");
        }
        else
        {
          ContentDialog closeConfirmation = new()
          {
            XamlRoot = this.root.XamlRoot,
            Title = "Tutup dokumen?",
            Content = CatalogName(card) + ": perubahan belum disimpan. Simpan hasil atau tutup tanpa menyimpan. File asli dan hasil yang sudah disimpan tetap tersedia.",
            PrimaryButtonText = "Proses dan simpan",
            SecondaryButtonText = "Tutup tanpa menyimpan",
            CloseButtonText = "Kembali mengedit",
            DefaultButton = ContentDialogButton.Close,
          };
          ConfigureDocumentCloseDialog(closeConfirmation);

          choice = await closeConfirmation.ShowAsync();
        }
        // None means the dialog was dismissed with the close button, so the document stays open
        // untouched.
        if (choice == ContentDialogResult.None)
        {
          return;
        }
        if (choice == ContentDialogResult.Primary)
        {
          // The result path is captured before the tool runs, so only a path produced by this run
          // counts as a new save.
          string? publishedBaseline = this.resultPath;
          // These flags are cleared in the finally block whatever the run does.
          this.mergeCloseSaveInProgress = card.Id == "merge";
          this.organizerCloseSaveInProgress = card.Id == "organize";
          switch (card.Id)
          {
            case "organize": await this.ExecuteOrganizerAsync(); break;
            case "split": await this.ExecuteSplitAsync(); break;
            case "remove": await this.ExecuteRemoveAsync(); break;
            case "extract": await this.ExecuteExtractAsync(); break;
            default: await this.ExecuteAsync(); break;
          }
          // After the run, the saved snapshot must exist and match the current state. This shows
          // that the state the user saw is what got written.
          bool sameSave = card.Id == "organize"
            ? this.restartSavedLayout is not null && !this.RestartLayoutChanged()
            : this.restartSavedTools.ContainsKey(card.Id) && !this.RestartToolChanged(card.Id, this.CurrentToolDraft());
          // Every condition must hold for the close to go ahead. For example, if the run threw
          // inside the tool or left resultPath equal to the baseline, the else branch keeps the
          // document open.
          if (!this.RestartBusy && sameSave && this.resultPath is not null && this.resultPath != publishedBaseline && File.Exists(this.resultPath))
          {
            if (card.Id is "merge" or "organize")
            {
              // The path is kept here because resultPath is cleared below; only merge and organize
              // show a saved notice.
              publishedMergeName = this.resultPath;
            }
          }
          else
          {
            this.status.Text = "Dokumen tetap terbuka. Hasil belum berhasil disimpan.";
            return;
          }
        }
      }
      // The dialog and the save both awaited, so a job may have started or another tool may be
      // selected by now. Either case stops the reset, which would otherwise clear the wrong tool.
      if (this.RestartBusy || this.selected?.Id != card.Id)
      {
        return;
      }
      // A copy is taken because both source lists are cleared further down.
      string[] files = card.Id == "organize" ? [.. this.organizerSources] : [.. this.files];
      foreach (string file in files)
      {
        this.chosenFiles.Remove(file);
      }
      // Marking the session closed makes the change check treat this tool as unchanged until it is
      // opened again elsewhere.
      this.closedToolSessions.Add(card.Id);
      this.removedToolInputs.Remove(card.Id);
      this.toolSessionSecrets.Remove(card.Id);
      this.activeToolControls = null;
      this.organizerVisible = false;
      this.CancelOrganizerDrag();
      this.files.Clear();
      this.toolDrafts.Remove(card.Id);
      this.resultPath = null;
      this.toolOptions.Visibility = Visibility.Visible;
      this.restartSavedTools.Remove(card.Id);
      this.password.Password = "";
      this.newPassword.Password = "";
      this.pages.Text = "";
      this.watermark.Text = "";
      this.outputName.Text = "";
      this.rotation.SelectedIndex = 0;
      this.margin.Value = 20;
      this.outputQuality = "medium";
      if (card.Id == "split")
      {
        this.splitPassword.Password = "";
        // The generation counter is bumped here and for remove and extract. Preview work still
        // running can then compare it and see that its session has ended.
        this.splitGeneration++;
        this.splitSource = null;
        this.splitCount = 0;
        this.splitRanges.Clear();
        this.splitSelection = "";
        this.splitCombine = false;
        this.splitPreviewSecret = "";
        this.splitPreviewKey = "";
        this.splitPreviewBitmaps.Clear();
        this.splitTiles.Clear();
      }
      if (card.Id == "merge")
      {
        this.mergeAngles.Clear();
      }
      if (card.Id == "pdf-jpg")
      {
        this.jpgAngle = 0;
        this.jpgSource = null;
      }
      if (card.Id == "remove")
      {
        this.removeGeneration++;
        this.removeSource = null;
        this.removeSelection.Clear();
        this.removeTiles.Clear();
      }
      if (card.Id == "extract")
      {
        this.extractGeneration++;
        this.extractSource = null;
        this.extractSelection.Clear();
        this.extractTiles.Clear();
      }
      if (card.Id == "organize")
      {
        this.pageLayout.Clear();
        this.organizerSources.Clear();
        this.layoutUndo.Clear();
        this.layoutRedo.Clear();
        this.chosenPages.Clear();
        this.restartSavedLayout = null;
        this.restartSourcePageCounts.Clear();
        this.sourceSummary.Children.Clear();
        this.organizerSourceLabels.Clear();
        this.organizerThumbnails.Clear();
        this.RenderOrganizerCards();
        this.organizerOutput = "hasil-organize.pdf";
      }
      // The empty card is shown first, so the notice can be inserted just before it.
      this.ShowEmptyTool(card);
      if (publishedMergeName is not null)
      {
        this.ShowMergeClosedSavedNotice(publishedMergeName, card.Id == "organize");
      }
    }
    catch (Exception ex)
    {
      // A failure partway through can leave the reset half done. Only the status line reports it;
      // files on disk are not touched.
      LocalDiagnostics.Record("close-document", ex);
      this.status.Text = "Dokumen belum dapat ditutup. Coba kembali. File di komputer tidak dihapus.";
    }
    finally
    {
      this.mergeCloseSaveInProgress = false;
      this.organizerCloseSaveInProgress = false;
      this.messageOpen = false;
    }
 }

 /// <summary>
 /// The notice holds the saved path itself, so Buka hasil and the folder action still reach the
 /// file after the session and resultPath are cleared. It sits above the empty start card.
 /// </summary>
 void ShowMergeClosedSavedNotice(string savedPath, bool organize)
 {
    // The status line starts hidden; the handlers on the scope can use it later to report results
    // of opening or revealing the file.
    var scope = new ResultBannerScope { owner = this, immutablePath = savedPath, statusLine = HistoryText("", 13, muted: true) };
    scope.statusLine.Visibility = Visibility.Collapsed;
    var open = HistoryButton("file-text", "Buka hasil", true, true);
    var folder = HistoryButton("folder", "Tampilkan di folder", true);
    open.Click += scope.OpenClick;
    folder.Click += scope.RevealClick;
    var content = new StackPanel { Spacing = 8 };
    content.Children.Add(HistoryText((organize ? "Susunan PDF tersimpan: " : "PDF gabungan tersimpan: ") + Path.GetFileName(savedPath), 15, strong: true));
    content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { open, folder } });
    content.Children.Add(scope.statusLine);
    scope.banner = new Border { Child = content, Padding = new Thickness(16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = Brush(73, 168, 108), Background = Brush(241, 250, 245) };
    // The banner's Tag keeps the path, both buttons, the status line, and the two actions together
    // with the banner element.
    scope.banner.Tag = new MergeClosedNoticeState(savedPath, open, folder, scope.statusLine, scope.OpenResultAsync, scope.RevealResult);
    // IndexOf returns -1 when emptyPanel is not in body, so Math.Max falls back to inserting at
    // the top.
    this.body.Children.Insert(Math.Max(0, this.body.Children.IndexOf(this.emptyPanel)), scope.banner);
 }

 /// <summary>
 /// Registers the app as a PDF handler for the current Windows account unless running portable,
 /// then opens the Windows default-apps settings so the user can pick it.
 /// </summary>
 async Task ConfigurePdfDefaultAsync()
 {
    // Stops a second run while one is in progress or while a dialog is open.
    if (this.configuringPdfDefault || this.messageOpen)
    {
      return;
    }
    this.configuringPdfDefault = true;
    bool optedIn = false;
    try
    {
      try
      {
        if (this.pdfDefaultStatus is not null)
        {
          this.pdfDefaultStatus.Text = "Mendaftarkan pembuka PDF untuk akun Windows ini…";
        }
        // Portable builds skip registration, so optedIn stays false and only the general settings
        // page is tried.
        if (!PortableProfile.IsPortable)
        {
          try
          {
            // Registration runs on a worker thread. A failure here is recorded, and the flow goes
            // on to open settings without an app-specific page.
            await Task.Run(PdfAssociation.Register);
            optedIn = true;
          }
          catch (Exception ex)
          {
            LocalDiagnostics.Record("pdf-default-registration", ex);
          }
        }
        bool primaryOpened = optedIn;
        // The app-specific settings URI is tried only after a successful registration; the &&
        // skips the launch otherwise.
        bool directOpened = primaryOpened && await Launcher.LaunchUriAsync(PdfAssociation.SettingsUri);
        // If the registered app's Settings page could not start, fall back to
        // the general default-apps page.
        bool opened = directOpened || await Launcher.LaunchUriAsync(new Uri("ms-settings:defaultapps"));
        // Three outcomes: settings opened after registering, settings opened without registering,
        // or no settings page could be launched.
        this.pdfDefaultActionMessage = opened
          ? optedIn
            ? "Pilih GARNOTIA untuk .pdf di Pengaturan Windows. Pilihan default belum dikonfirmasi."
            : "Pengaturan Windows dibuka. Build ini belum terdaftar; pilih GARNOTIA terpasang jika tersedia."
          : "Pengaturan Windows belum dapat dibuka. Buka Aplikasi → Aplikasi default → .pdf secara manual.";
        if (this.pdfDefaultStatus is not null)
        {
          this.pdfDefaultStatus.Text = opened
            ? "Pada Windows, pilih .pdf → OBSABEX GARNOTIA → Tetapkan default / Selalu. Jika halaman umum terbuka, cari OBSABEX GARNOTIA atau .pdf."
            : "GARNOTIA sudah terdaftar. Buka Pengaturan Windows → Aplikasi → Aplikasi default → .pdf → OBSABEX GARNOTIA. Atau klik kanan PDF → Buka dengan → OBSABEX GARNOTIA → Selalu.";
        }
      }
      catch (Exception ex)
      {
        // Reached when something outside the registration call fails, such as a settings launch
        // throwing.
        this.pdfDefaultActionMessage = "Pengaturan atau pendaftaran belum selesai. Pilihan default Windows tetap tidak diubah otomatis.";
        LocalDiagnostics.Record("pdf-default-registration", ex);
        if (this.pdfDefaultStatus is not null)
        {
          this.pdfDefaultStatus.Text = optedIn
            ? "GARNOTIA sudah terdaftar, tetapi Pengaturan Windows belum terbuka. Buka Pengaturan Windows → Aplikasi → Aplikasi default → .pdf → OBSABEX GARNOTIA."
            : "Pendaftaran belum selesai. Pastikan update terpasang dan buka aplikasi dari shortcut desktop, lalu coba lagi. Pilihan default Windows tetap tidak diubah otomatis.";
        }
      }
    }
    finally
    {
      this.configuringPdfDefault = false;
    }
 }

 /// <summary>
 /// Shows an update offer and returns true only when the primary action is chosen. Choosing the
 /// details button shows the release history and then rebuilds and shows the offer again.
 /// </summary>
 async Task<bool> PromptAppUpdateAsync(string title, ApplicationVersion.Identity next, ReleaseNotes.Catalog? notes, string action, string explanation)
 {
    while (true)
    {
      StackPanel content = new() { Spacing = 16 };
      content.Children.Add(MainWindow.Copy("Versi saat ini: " + SafeRunningVersion(), 14));
      content.Children.Add(new TextBlock { Text = "Versi tujuan: " + next.Display, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
      content.Children.Add(NotesSummary(notes));
      // The button's own action is empty; the Click handler added below records the request and
      // hides the dialog.
      Button detail = ActionButton("Lihat detail perubahan", () => { /* state read after dialog closes */ });
      bool requestDetail = false;
      // Declared before the handler so the lambda can capture it; it is assigned right after.
      ContentDialog? dialog = null;
      detail.Click += (_, _) =>
      {
        requestDetail = true;
        dialog?.Hide();
      };
      content.Children.Add(detail);
      content.Children.Add(Copy(explanation, 13));
      ScrollViewer scroll = new() { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
      dialog = new ContentDialog
      {
        XamlRoot = this.root.XamlRoot,
        Title = title,
        Content = scroll,
        PrimaryButtonText = action,
        CloseButtonText = "Nanti",
        DefaultButton = ContentDialogButton.Close,
      };
      ResponsiveLayout.BoundDialog(dialog, scroll, this.root);
      // Focus is saved before showing and restored in finally, even when ShowAsync throws.
      Control? previousFocus = FocusManager.GetFocusedElement(this.root.XamlRoot) as Control;
      bool result;
      this.messageOpen = true;
      try
      {
        result = await dialog.ShowAsync() == ContentDialogResult.Primary;
      }
      finally
      {
        this.messageOpen = false;
        previousFocus?.Focus(FocusState.Programmatic);
      }
      // Hide makes ShowAsync return None, so result is false here. The loop then discards it,
      // shows the history, and opens a fresh dialog.
      if (requestDetail)
      {
        // When no notes were given, an empty catalog for the target version is passed instead.
        await this.ShowReleaseHistoryAsync(notes ?? new ReleaseNotes.Catalog(1, next.ProductVersion ?? "", []));
        continue;
      }
    return result;
    }
 }
}
