/*
 * Exercises the merge tool end to end against the live window and records pass or fail results
 * into an audit scope. It writes two synthetic PDFs with different page sizes and hashes them. It
 * then feeds them to the merge panel one at a time and checks the idle, ready, invalid-name, busy
 * and cancelled states, capturing screenshots at several window sizes. Next it runs one real
 * merge, checking the saved file's page count, page order and that the sources are unchanged. A
 * second real merge is cancelled mid-run; any exception is appended as a FAIL entry to audit.txt
 * and sets a non-zero exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class MergeAuditContext
    {
        /// <summary>
        /// Folder that receives the fixtures, the captures and the audit.txt report.
        /// </summary>
        internal string output;
        internal MainWindow owner;
        /// <summary>
        /// Collected check results; the final check treats any entry starting with "FAIL" as a
        /// failed audit.
        /// </summary>
        internal List<string> report;
    }

    /// <summary>
    /// Runs every step in a fixed order because each one depends on the panel state left by the
    /// previous one, such as files accepted, the name typed or the folder chosen.
    /// </summary>
    internal async Task MergeCancelAuditAsync(string output)
    {
        var audit = new UiAuditScope { output = output, owner = this };
        // CreateDirectory does nothing if the folder already exists, so repeated runs reuse it.
        Directory.CreateDirectory(audit.output);
        audit.report = new();
        try
        {
            var first=Path.Combine(audit.output,"synthetic-first.pdf"); var second=Path.Combine(audit.output,"synthetic-second.pdf");
            // The two fixtures get different page sizes, 595x842 and 420x595, so pages in the
            // merged output can later be matched to their source by size alone.
            WriteHistoryAuditFixture(first,595,842); WriteHistoryAuditFixture(second,420,595);
            // Source hashes are taken before any merge and compared at the end to prove the merge
            // only read its inputs.
            var hashes=new[]{first,second}.Select(p=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(p)))).ToArray();
            folder = audit.output; location.Text="Folder hasil: "+folder;
            // The first file is seeded into both lists before the merge tool is shown.
            homeFiles.Add(first); chosenFiles.Add(first); ShowTool(ToolCatalog.All.Single(t=>t.Id=="merge"));
            var firstFile=await StorageFile.GetFileFromPathAsync(first);
            await AcceptMergeFilesAsync([firstFile]);
            (AppWindow.Presenter as OverlappedPresenter)?.Restore(); AppWindow.Resize(new(1400,1100));
            // With a single PDF the audit expects the primary action to stay disabled and the
            // cancel button to stay collapsed.
            audit.Check(files.Count==1 && !run.IsEnabled,"one PDF keeps native primary action disabled"); audit.Check(mergeCancelButton is not null && mergeCancelButton.Visibility==Visibility.Collapsed,"cancel hidden while idle"); await audit.CaptureAsync("one-pdf");
            var secondFile=await StorageFile.GetFileFromPathAsync(second);
            await AcceptMergeFilesAsync([secondFile]);
            // Adding the second file must enable run and set the title to "2 PDF siap
            // digabungkan.".
            audit.Check(files.Count==2 && run.IsEnabled,"two PDF readiness retains original predicate"); audit.Check(mergeReadyTitle?.Text=="2 PDF siap digabungkan.","correct readiness count"); await audit.CaptureAsync("ready");
            var mergeButton=Descendants(toolOptions).OfType<Button>().Single(x=>AutomationProperties.GetName(x)=="Gabungkan PDF");
            audit.Check(mergeButton.Content is TextBlock label && label.Text=="Gabungkan PDF" && label.TextAlignment==TextAlignment.Center && !Descendants(mergeButton).OfType<Image>().Any(),"primary action contains only centered text without Biblo or placeholder");
            audit.Check(mergeButton.HorizontalContentAlignment==HorizontalAlignment.Center && mergeButton.VerticalContentAlignment==VerticalAlignment.Center,"primary action content centered without icon gap");
            audit.Check(Descendants(mergeInput).OfType<Image>().Any() &&
                Descendants(toolWorkspace).OfType<StackPanel>().Any(p=>p.Children.OfType<TextBlock>().Any(t=>t.Text=="Hasil gabungan") && p.Children.OfType<Image>().Any()),"workspace and result headers retain Biblo");
            audit.Check(mergeButton.IsEnabled && mergeButton.MinHeight>=44 && mergeButton.Focus(FocusState.Keyboard),"native primary action binding and keyboard focus"); await audit.CaptureAsync("keyboard-focus");
            var naming=Descendants(toolOptions).OfType<TextBox>().Single(x=>AutomationProperties.GetName(x)=="Nama file hasil");
            // 112 characters plus ".pdf" gives 116. The following check expects outputName to hold
            // exactly that length, which means the suffix is not added a second time.
            naming.Text=new string('a',112)+".pdf";
            audit.Check(outputName.Text.Length==116,"long full filename retained with single pdf suffix");
            audit.Check(naming.MinHeight>=44 && naming.MaxLength==outputName.MaxLength,"scoped filename control keeps length limit and native click target");
            folder=Path.Combine(audit.output,"folder-with-a-long-name-for-native-panel-validation","another-long-destination-segment");
            Directory.CreateDirectory(folder); location.Text="Folder hasil: "+folder;
            var passwordExpander=toolOptions.Children.OfType<Expander>().Single();
            audit.Check(!passwordExpander.IsExpanded,"password collapsed by default"); passwordExpander.IsExpanded=true; await audit.CaptureAsync("long-name-folder-password"); passwordExpander.IsExpanded=false;
            // The slash makes the name invalid, so ExecuteAsync is expected to stop at validation,
            // set the status message and leave active null.
            naming.Text="invalid/name.pdf"; await ExecuteAsync();
            audit.Check(status.Text.StartsWith("Masukkan nama file yang valid",StringComparison.Ordinal) && active is null,"existing filename validation rejects invalid path before worker");
            // Both UpdateMergeReady and RefreshMergeTiles are called so that the error state is
            // checked to survive either refresh path without showing a ready card.
            UpdateMergeReady(); audit.Check(mergeReadiness is not null && mergeReadiness.Visibility==Visibility.Collapsed,"error retained without misleading ready card"); await audit.CaptureAsync("error"); RefreshMergeTiles(); audit.Check(mergeReadyTitle?.Text=="Periksa nama file hasil.","invalid filename does not advertise a ready result after list refresh");
            naming.Text=new string('a',112)+".pdf";
            using (var cts=new CancellationTokenSource())
            {
                // Reproduces the busy state by hand with a private token source, so the busy
                // layout can be inspected without starting a worker.
                active=cts; cancel.IsEnabled=true; run.IsEnabled=false; SetMergeProcessing(true,null);
                audit.Check(mergeCancelButton is not null && mergeCancelButton.Visibility==Visibility.Visible && mergeReadiness is not null && mergeReadiness.Visibility==Visibility.Collapsed,"busy exposes cancel and hides ready card");
                audit.Check(Descendants(mergeProcessing).OfType<Image>().Any(i=>i.Source is BitmapImage b && b.UriSource is not null && b.UriSource.LocalPath.EndsWith("028-gabungkan-pdf.png",StringComparison.OrdinalIgnoreCase)),"busy contains canonical Biblo bitmap");
                audit.Check(Descendants(mergeProcessing).OfType<ProgressBar>().Single().IsIndeterminate,"busy does not invent percent progress");
                await audit.CaptureAsync("busy-cancel"); cts.Cancel(); audit.Check(cts.IsCancellationRequested,"existing cancellation token usable");
                // Undoes the busy state in reverse and expects mergeProcessing to be cleared and
                // the input workspace shown again.
                active=null; cancel.IsEnabled=false; SetMergeProcessing(false,null); RefreshMergeTiles(); audit.Check(mergeProcessing is null && mergeInput.Visibility==Visibility.Visible,"cancel recovery restores input workspace");
            }
            // At each of three window sizes the view is captured at the top and again scrolled to
            // the bottom. It then scrolls back to 0 so that the next size starts from the top.
            foreach(var (width,height) in new[]{(660,810),(1000,900),(1400,1100)})
            {
                AppWindow.Resize(new(width,height)); await audit.CaptureAsync("size-"+width); audit.Check(mergeButton.ActualWidth>100,"primary action measured at window pixel width "+width);
                standardPageScroll?.ChangeView(null,standardPageScroll.ScrollableHeight,null,true); await audit.CaptureAsync("size-"+width+"-bottom");
                standardPageScroll?.ChangeView(null,0,null,true);
            }
            (AppWindow.Presenter as OverlappedPresenter)?.Maximize(); await audit.CaptureAsync("maximized");
            // Real merge into the long nested folder. The check that follows expects resultPath to
            // equal folder plus name, with no separate save step.
            outputName.Text="native-panel-merge.pdf"; var finalPath=Path.Combine(folder,outputName.Text); await ExecuteAsync();
            audit.Check(resultPath==finalPath && File.Exists(finalPath),"existing ExecuteAsync processes and saves directly to selected folder and name");
            var saved=await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(finalPath));
            // Six pages is the combined page count of the two fixtures.
            audit.Check(saved.PageCount==6,"saved merge output reopens with all six fixture pages");
            var expected=await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(first));
            var secondDocument=await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(second));
            using(var output0=saved.GetPage(0))
            using(var output3=saved.GetPage(3))
            using(var input1=expected.GetPage(0))
            using(var input2=secondDocument.GetPage(0))
            {
                // Page 0 must match the first fixture's size and page 3 the second's. This means
                // the first fixture contributes pages 0 to 2 and the inputs keep their list order.
                audit.Check(output0.Size==input1.Size && output3.Size==input2.Size,"output follows document order");
            }
            audit.Check(new[]{first,second}.Select(p=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(p)))).SequenceEqual(hashes),"both source SHA256 hashes unchanged");
            // Both lists are reset and the tool is shown again, so the cancellation run starts
            // from a fresh panel.
            homeFiles.Clear(); homeFiles.Add(first); chosenFiles.Clear(); chosenFiles.Add(first); ShowTool(ToolCatalog.All.Single(t=>t.Id=="merge"));
            var sourceOne=await StorageFile.GetFileFromPathAsync(first); var sourceTwo=await StorageFile.GetFileFromPathAsync(second);
            await AcceptMergeFilesAsync([sourceOne,sourceTwo]);
            // ExecuteAsync is deliberately not awaited here, so active can be inspected and
            // cancelled while the worker runs.
            outputName.Text="cancelled-merge.pdf"; var cancelledPath=Path.Combine(folder,outputName.Text); var task=ExecuteAsync();
            // This relies on ExecuteAsync setting active before it first yields.
            audit.Check(active is not null,"real merge enters cancellable busy state"); active.Cancel(); await task;
            // A cancelled run must leave no file at the target path and must report "dibatalkan"
            // in the status.
            audit.Check(!File.Exists(cancelledPath) && status.Text.Contains("dibatalkan",StringComparison.Ordinal),"real worker cancellation leaves no final result");
            audit.Check(mergeReadiness is not null && mergeReadiness.Visibility==Visibility.Collapsed,"cancellation message remains visible without ready card");
            RefreshMergeTiles(); outputName.Text="Laporan_gabungan.pdf"; await audit.CaptureAsync("final-ready");
            audit.Check(!audit.report.Any(x=>x.StartsWith("FAIL",StringComparison.Ordinal)),"all scoped native checks passed");
        }
        catch(Exception ex) { audit.report.Add("FAIL "+ex); File.WriteAllLines(Path.Combine(audit.output,"audit.txt"),audit.report); Environment.ExitCode=1; }
    }
}
