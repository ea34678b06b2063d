/*
 * Runs the selected tool's job on local files. It checks the inputs, the output folder and the
 * output name, builds one PdfRequest, and sends it to one of four runners chosen by the tool id.
 * While the job runs, its CancellationTokenSource is held in active, which also blocks a second
 * start, and editing, navigation and search are disabled. On success it records the result path
 * and history. The finally block always clears active and re-enables the UI before the
 * tool-specific finish screens.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obsabex.Garnotia.LocalPdf;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async Task ExecuteAsync()
    {
        // Returns silently while a job is active or when no tool is selected.
        if (active != null || selected == null) return;
        if (selected?.Id == "organize")
        {
            await ExecuteOrganizerAsync();
            return;
        }
        if (selected?.Id == "organize")
        {
            if (importing || pageLayout.Count == 0) { status.Text = "Tambahkan minimal satu halaman terlebih dahulu."; return; }
            files.Clear();
            foreach (var source in organizerSources) files.Add(source);
        }
        if (files.Count == 0) { status.Text = "Pilih file terlebih dahulu."; return; }
        if (folder == null) { status.Text = "Pilih folder hasil terlebih dahulu."; return; }
        UpdateAutomaticOutputName();
        var baseName = outputName.Text.Trim();
        // split yields an archive, pdf-jpg a JPEG, and every other tool a PDF.
        var extension = selected.Id == "split" ? ".zip" : selected.Id == "pdf-jpg" ? ".jpg" : ".pdf";
        // The name must be non-empty, free of invalid characters and free of any directory part
        // (GetFileName must return it unchanged), so "out/a.pdf" is rejected.
        if (baseName.Length == 0 || baseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || baseName != Path.GetFileName(baseName) || !baseName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) { status.Text = "Masukkan nama file yang valid dengan akhiran " + extension; return; }
        // target is the path actually written and may differ from baseName.
        var target = AvailableOutputPath(folder, baseName);
        // For merge, one angle is sent per file in file order, with 0 when a file has no entry;
        // quality applies only to images and pdf-jpg, and is otherwise "original".
        var request = new PdfRequest(selected.Id, files.ToArray(), target, pages.Text, watermark.Text, selected.Id == "pdf-jpg" ? jpgAngle : (int)rotation.SelectedItem!, margin.Value, password.Password, newPassword.Password, selected.Id == "organize" ? pageLayout.Select(p => new PagePlacement(p.Source, p.Page, p.Rotation)).ToArray() : null, selected.Id == "merge" ? files.Select(p => mergeAngles.GetValueOrDefault(p)).ToArray() : null, null, selected.Id is "images" or "pdf-jpg" ? outputQuality : "original");
        // active is cleared in finally, before the using disposes the source at method exit.
        using var cancellation = new CancellationTokenSource(); active = cancellation;
        foreach (var child in editable.OfType<Control>()) child.IsEnabled = false;
        foreach (var child in navigation) child.IsEnabled = false;
        run.IsEnabled = false; cancel.IsEnabled = true; progress.Visibility = Visibility.Visible; globalSearch.IsEnabled = false; openResult.Visibility = Visibility.Collapsed; status.Text = "Memproses lokal… Anda dapat membatalkan.";
        PdfReply? reply = null;
        PdfReply? jpg = null; PdfReply? merge = null;if (selected.Id == "merge") SetMergeProcessing(true, target);
        if (selected.Id == "pdf-jpg") ShowJpgProgress();
        try
        {
            // Only word-pdf reports progress, and it writes each label into status.
            reply = selected.Id == "pdf-jpg" ? await RunJpgExportAsync(request, cancellation.Token) : selected.Id == "word-pdf" ? await WordPdfClient.RunAsync(request, cancellation.Token, new Progress<string>(label => status.Text = label)) : selected.Id == "images" ? await ConvertImageWithQualityAsync(request, cancellation.Token) : await WorkerClient.RunAsync(request, cancellation.Token);
            // Size is Bytes / 1024.0 to one decimal, so 2560 bytes shows 2.5 KB; pdf-jpg reports
            // jpgResultFile as the saved path.
            status.Text = reply.Success ? string.Create(CultureInfo.InvariantCulture, $"{reply.Message}\n{reply.Pages} halaman • {reply.Bytes / 1024.0:N1} KB\nTersimpan: {(selected.Id == "pdf-jpg" ? jpgResultFile : target!)}") : reply.Message;
            if (reply.Success)
            {
                MarkRestartToolSaved(selected.Id);
                resultPath = selected.Id == "pdf-jpg" ? jpgResultFile : target;
                openResult.Visibility = Visibility.Visible;
                history.Insert(0, selected.Name + " — " + baseName + " — selesai lokal");
                completedActivities.Insert(0, (selected, baseName));
            }
            // merge holds the reply of every tool except pdf-jpg. If the runner throws, both stay
            // null, so the passwords are kept and no result screen appears.
            if (selected.Id == "pdf-jpg") jpg = reply;
            if (selected.Id != "pdf-jpg") merge = reply;
        }
        finally
        {
            active = null;
            // The password fields are cleared only after a successful job.
            if (jpg?.Success == true || merge?.Success == true)
            {
                password.Password = "";
                newPassword.Password = "";
            }
            foreach (var child in editable.OfType<Control>()) child.IsEnabled = true;
            foreach (var child in navigation) child.IsEnabled = true;
            run.IsEnabled = true; cancel.IsEnabled = false; progress.Visibility = Visibility.Collapsed; globalSearch.IsEnabled = true;
            // The merge screen leaves its processing state and re-checks readiness whether the job
            // succeeded or failed.
            if (selected?.Id == "merge")
            {
                 SetMergeProcessing(false);
                UpdateMergeReady();
            }
            if (merge != null && merge.Success)
            {
                // A word-pdf result with a path gets the single-file view; other successful
                // non-jpg results go to ShowMergeResult.
                if (selected?.Id == "word-pdf" && resultPath != null)
                    ShowCurrentResult(new[] { resultPath }, $"{merge.Pages} halaman · {merge.Bytes / 1024.0:N1} KB {Environment.NewLine}{merge.Message}");
                else
                    ShowMergeResult(merge);
            }
            // FinishJpgScreen also runs with a null jpg, after an exception or cancellation.
            if (selected?.Id == "pdf-jpg") FinishJpgScreen(jpg);
        }
    }
}
