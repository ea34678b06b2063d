/*
 * Runs a scripted check of the merge tool's processing panel. It covers ordinary and close-save
 * modes, each at a wide and a narrow window size, and uses a long synthetic destination. For each
 * case it shows the panel, saves a PNG capture, records checks on the panel's text, progress bar,
 * image, destination line and cancel button, cancels through automation, then hides the panel.
 * Folder, output name and processing state are swapped for the run and restored in the finally
 * block, even when a step throws.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Vector3 = System.Numerics.Vector3;
using PathIO = System.IO.Path;
using Windows.Storage.Pickers;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
	private async Task VerifyMergeProcessingAsync(string output)
	{
		Directory.CreateDirectory(output);
		List<string> report = new List<string>();
		// The detail line SetMergeProcessing shows for the mode: saving wording for a close-save,
		// the file count otherwise.
		static bool IsMergeModeMessage(TextBlock text, bool closeSave) => closeSave ? text.Text == "Memproses dan menyimpan hasil di perangkat ini." : text.Text.StartsWith("Memproses ", StringComparison.Ordinal) && text.Text.EndsWith(" PDF di perangkat Anda. Persentase proses belum tersedia.", StringComparison.Ordinal);
		// Kept so the finally block can put back the user's destination folder and file name.
		string originalFolder = folder;
		string originalOutputName = outputName.Text;
		try
		{
			ShowTool(ToolCatalog.All.Single(t => t.Id == "merge"));
			// The 80-character folder and 108-character file name make the destination long enough
			// to need the two-line ellipsis checked below.
			folder = PathIO.Combine(output, "synthetic-destination-" + new string('d', 80));
			outputName.Text = new string('n', 108) + ".pdf";
			// Passed as the final target; its " (2)" suffix is what the close-save destination
			// check looks for in the shown text.
			string expectedPath = PathIO.Combine(folder, new string('n', 108) + " (2).pdf");
			if (AppWindow.Presenter is OverlappedPresenter presenter)
			{
				// Leaves any maximized or minimized state so the resizes below set the size that
				// gets captured.
				presenter.Restore();
			}
			// Two modes times two sizes gives four captures, named for example "ordinary-1400" or
			// "close-save-660".
			foreach (bool closeSave in new bool[2] { false, true })
			{
				foreach ((int Width, int Height) size in new (int Width, int Height)[2] { (1400, 1100), (660, 810) })
				{
					AppWindow.Resize(new Windows.Graphics.SizeInt32(size.Width, size.Height));
					using (CancellationTokenSource cts = new CancellationTokenSource())
					{
						// Points the shared cancel state at this run's token, so invoking the
						// panel button must cancel exactly this source, as checked after the
						// invoke.
						active = cts;
						cancel.IsEnabled = true;
						mergeCloseSaveInProgress = closeSave;
						SetMergeProcessing(busy: true, expectedPath);
						await CapturePngAsync(output, (closeSave ? "close-save" : "ordinary") + "-" + size.Width);
						// Collected once; the cancelling check later reuses these same TextBlock
						// instances.
						TextBlock[] texts = Descendants(mergeProcessing).OfType<TextBlock>().ToArray();
						RecordCheck(report, texts.Any(t => t.Text == "Sedang menggabungkan PDF…"), "processing heading present");
						RecordCheck(report, texts.Any(t => IsMergeModeMessage(t, closeSave)), "mode-specific message retained");
						RecordCheck(report, Descendants(mergeProcessing).OfType<ProgressBar>().Single().IsIndeterminate, "indeterminate without percentage or ETA");
						RecordCheck(report, Descendants(mergeProcessing).OfType<Image>().Any(i =>
						{
							BitmapImage bitmapImage = i.Source as BitmapImage;
							return bitmapImage != null && bitmapImage.UriSource != null && bitmapImage.UriSource.LocalPath.EndsWith("028-gabungkan-pdf.png", StringComparison.OrdinalIgnoreCase);
						}), "canonical Merge Biblo");
						TextBlock destination = texts.SingleOrDefault(t => AutomationProperties.GetName(t).StartsWith("Nama file hasil:", StringComparison.Ordinal));
						RecordCheck(report, closeSave ? (destination != null && destination.Text.Contains(" (2).pdf", StringComparison.Ordinal) && destination.TextTrimming == TextTrimming.CharacterEllipsis && destination.MaxLines == 2 && AutomationProperties.GetName(destination).Contains(folder, StringComparison.Ordinal)) : (destination == null), "destination only close-save with final filename and full accessible folder");
						Button cancelButton = Descendants(mergeProcessing).OfType<Button>().Single();
						RecordCheck(report, cancelButton.ActualHeight >= 44.0 && cancelButton.ActualWidth >= 44.0 && cancelButton.IsEnabled && cancelButton.Focus(FocusState.Programmatic), "cancel measured hit target and keyboard focus");
						// Disabling the main cancel command, then relaying out, shows whether the
						// panel button follows it. It is re-enabled before the invoke so the
						// invoke can take effect.
						cancel.IsEnabled = false;
						root.UpdateLayout();
						RecordCheck(report, !cancelButton.IsEnabled, "cancel retains one-way enabled binding");
						cancel.IsEnabled = true;
						root.UpdateLayout();
						((IInvokeProvider)new ButtonAutomationPeer(cancelButton).GetPattern(PatternInterface.Invoke)).Invoke();
						// Gives the click handler time to run before its effects are checked.
						await Task.Delay(50);
						RecordCheck(report, cts.IsCancellationRequested && !cancelButton.IsEnabled && texts.Any(t => t.Text == "Membatalkan proses…"), "native cancel invokes existing token and clear cancelling status");
						active = null;
						cancel.IsEnabled = false;
						// Ends processing with no path; the next check expects the panel gone and
						// the merge inputs visible again.
						SetMergeProcessing(busy: false, null);
						RecordCheck(report, mergeProcessing == null && mergeInput != null && mergeInput.Visibility == Visibility.Visible, "processing recovery restores inputs");
					}
				}
			}
		}
		finally
		{
			// Repeats the per-case teardown so an exception partway through still leaves no active
			// token or visible panel.
			active = null;
			cancel.IsEnabled = false;
			SetMergeProcessing(busy: false, null);
			mergeCloseSaveInProgress = false;
			folder = originalFolder;
			outputName.Text = originalOutputName;
		}
	}
}
