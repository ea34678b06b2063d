/*
 * Runs a scripted pass through the page organizer and captures the screen at each stage. It swaps
 * in two bundled assets as the only sources and rebuilds previews, optionally replays clicks, and
 * simulates a drag. When an output path is given, it runs the real merge, checks the saved file,
 * the active document and source ownership afterwards, and reloads the organizer on the merged
 * file. A finally block puts back the caller's sources, output name and summary and rebuilds
 * previews, whether the pass succeeded or threw.
 */
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    internal async Task AuditOrganizerDesignAsync(string output, bool interactive)
    {
        var oldSummary = sourceSummary.Text;
        // ToArray takes a copy because organizerSources is cleared below and must be refilled from
        // this list in the finally block.
        var oldFiles = organizerSources.ToArray();
        var oldOutputName = outputName.Text;
        try
        {
        organizerSources.Clear();
        organizerSources.Add(Path.Combine(AppContext.BaseDirectory, "Assets", "Product", "LogoObsabex.png"));
        organizerSources.Add(Path.Combine(AppContext.BaseDirectory, "Assets", "Product", "LogoGARNOTIA-D.pdf"));
        outputName.Text = "dokumen_gabung";
        await BuildMergePreviewsAsync();
        // History and redo state are cleared after the previews are built, so the bundled layout
        // starts with nothing to undo; the first page of pageLayout is selected, or none if the
        // layout is empty.
        organizerHistory.Clear(); organizerFuture.Clear(); pagesLoaded = false; organizerColumns = 3; selectedPageId = pageLayout.FirstOrDefault()?.Id;
        await RenderMergePreviewsAsync(); await CaptureRevisionAsync("Obsabex.jpg", 940);
        if (interactive)
        {
            await PressElementAsync(FindPage(OrganizerPageId(0)), "Klik halaman 1");
            Automate("Shift+Klik halaman 2", () => SelectOrganizerPage(1));
            result.Text += " | Terpilih " + selectedOrganizerCount + "/" + OrganizerOutputCount + " hasil, " + SourceSelectionSummary(SelectedOrganizerSources())[1..];
        }
        // The drag runs whether or not interactive is set, moving page 1 to index 2; WaitBusyAsync
        // lets any work it starts finish before the next step.
        Automate("Seret halaman 1 ke slot tiga", () => SimulateOrganizerDragForTest(0, 2));
        await WaitBusyAsync(); 
        if (interactive) Automate("Klik halaman 1", () => { pageGrid.SelectedIndex = 0; selectedItem.Text = Copy("Halaman 1 dipilih", 13); });
        if (interactive) Automate("Klik halaman 2", () => { pageGrid.SelectedIndex = 1; selectedItem.Text = Copy("Halaman 2 dipilih", 13); });
        await ActivateToolAsync(Tool.Organize);
        await CaptureRevisionAsync("Obsabex.jpg", 940);
        if (!string.IsNullOrWhiteSpace(output))
        {
            await UpdateLayout(); await UpdateLayout();
            if (interactive) await PressCapturedAsync(run, "Simpan PDF baru", 48);
            if (hasInvisibleLayoutChanges) throw new InvalidOperationException($"Normalisasi kepemilikan/keamanan persisten 821.23 ms > {OperationDeadline.TotalMilliseconds:N0} ms.");
            // The first source file, the active document and its activation value are read before
            // the merge so the checks after it can tell whether any of them changed.
            var sourceFile = await StorageFile.GetFileFromPathAsync(organizerSources[0]); var activeBefore = activeDocument; var activationBefore = documentActivation;
            mergeOutput = output; mergePassword = string.Empty; hasInvisibleLayoutChanges = false;
            // The merge is stored in busyTask so WaitBusyAsync waits on it; mergePassword is
            // emptied first, so no source password is passed.
            var work = MergePdfAsync(cts!.Token); busyTask = work;
            result.Text = "Periksa halaman 1. Pilih halaman akan siap setelah ukuran halaman dimuat."; await MaterializeProgressAsync(); await WaitBusyAsync();
            // A failed task, a missing result, a recorded error, a leftover layout change or a
            // different active document ends the pass with an exception, and the finally block
            // still runs.
            if (!busyTask.IsCompletedSuccessfully || mergeResult is null || mergeError is not null || hasInvisibleLayoutChanges || activeDocument != activeBefore) throw new InvalidOperationException("Simpan PDF baru gagal.");
            var preserved = await mergeResult.Properties.GetImagePropertiesAsync();
            RequireScaledBytes(previewWidth, previewHeight, preserved.Width, preserved.Height);
            // The saved path must equal output after normalisation, the server must no longer hold
            // the source, the ownership probe must report no error, and the activation value must
            // be unchanged.
            if (NormalizedFilePath(mergeResult.Path) != NormalizedFilePath(output) || server.ActiveSources.Contains(sourceFile.Path) || !string.IsNullOrEmpty((server.ParseApiResponse(fileOwnershipProbe.UpdateResponse(sourceFile, false), false) as IReadOnlyDictionary<string, object?>)?["error"] as string) || activationBefore != documentActivation) throw new InvalidOperationException("Sumber/kepemilikan berubah.");
            // The merged file becomes the only source and dropped entry, with history, redo state
            // and selection reset.
            organizerSources.Clear(); organizerSources.Add(mergeResult.Path); organizerHistory.Clear(); organizerFuture.Clear(); droppedSources.Clear(); droppedSources.Add(mergeResult.Path); selectedPageId = null;
            await BuildMergePreviewsAsync(); await RenderMergePreviewsAsync();
            sourceSummary.Text = SourceSelectionSummary(SelectedOrganizerSources()); outputName.Text = Path.GetFileNameWithoutExtension(output);
            result.Text = "Hasil telah disimpan dengan aman di " + output;
            await RefreshHistoryAsync(Copy("Hasil disimpan · masuk riwayat bersama PDF aktif", 13));
            await CaptureStateAsync("OrganizerResult", "Copyright 2026 Contoso");
            await RefreshPreviewAsync(activeResult);
            await VerificationCaptureOverrideAsync("Obsabex.jpg", 940);
        }
        await ActivateToolAsync(Tool.Home); await CaptureAsync("Obsabex.jpg", 940);
        await ActivateToolAsync(Tool.Organize);
        }
        finally
        {
        // The previews for the restored sources are rebuilt before the summary is recomputed,
        // because the summary comes from the selected sources; pagesLoaded is cleared last.
        sourceSummary.Text = oldSummary; organizerSources.Clear(); foreach (var file in oldFiles) organizerSources.Add(file); outputName.Text = oldOutputName; selectedPageId = null; hasInvisibleLayoutChanges = false; activeMergeRun = null; await BuildMergePreviewsAsync(); await RenderMergePreviewsAsync(); sourceSummary.Text = SourceSelectionSummary(SelectedOrganizerSources()); pagesLoaded = false;
        }
    }
}
