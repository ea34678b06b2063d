/*
 * Helpers for scripted audit scenarios of the merge tool. They settle layout, render an element or
 * the whole window to PNG files in an output folder, press buttons in the open ContentDialog
 * through UI automation, and load two source files into the merge tool. MergeCloseAuditScope
 * drives a scenario through its owner window's fields. ReaderOpenState records reader-open
 * callbacks. DialogCaptureState sends dialog captures back through the scenario stored in
 * ReaderOpenState, so that scenario must be assigned first. MergeProcessingAuditScope records
 * pass/fail checks.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window {
  private sealed partial class MergeCloseAuditScope {
    /// <summary>
    /// Lays out, waits 200 ms so queued rendering and popups can catch up, then lays out again so
    /// their changes are measured before a capture or check.
    /// </summary>
    internal async Task SettleLayoutAsync() {
      owner.root.UpdateLayout();
      await Task.Delay(200);
      owner.root.UpdateLayout();
    }

    /// <summary>
    /// Renders the element at its current pixel size and writes it as name.png in output, replacing
    /// any file of that name. The pixels come back as premultiplied BGRA8, which is the format the
    /// encoder is given, at 96 DPI.
    /// </summary>
    internal async Task CaptureElementAsync(UIElement element, string name) {
      await SettleLayoutAsync();
      RenderTargetBitmap bitmap = new();
      await bitmap.RenderAsync(element);
      StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(output);
      StorageFile file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
      using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
      BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
      uint pixelWidth = (uint)bitmap.PixelWidth;
      uint pixelHeight = (uint)bitmap.PixelHeight;
      IBuffer pixels = await bitmap.GetPixelsAsync();
      encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
        pixelWidth, pixelHeight, 96d, 96d, pixels.ToArray());
      await encoder.FlushAsync();
    }

    /// <summary>
    /// Searches every open popup on the root's XamlRoot, including each popup's own child, and
    /// returns the first ContentDialog found. First throws if no dialog is open.
    /// </summary>
    internal ContentDialog OpenDialog() =>
      VisualTreeHelper.GetOpenPopupsForXamlRoot(owner.root.XamlRoot)
        .SelectMany(popup => Descendants(popup.Child).Prepend(popup.Child))
        .OfType<ContentDialog>()
        .First();

    /// <summary>
    /// Single throws unless exactly one Button in the dialog has this name. Invoking through the
    /// automation peer raises Click the way a user press would.
    /// </summary>
    internal void InvokeDialogButton(string name) {
      Button button = Descendants(OpenDialog()).OfType<Button>().Single(item => item.Name == name);
      ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    }

    internal async Task OpenMergeAsync(string name, bool missing = false) {
      // The flag stays set only while ShowTool runs, and finally clears it even if ShowTool
      // throws.
      owner.openingEmptyInput = true;
      try { owner.ShowTool(tool); } finally { owner.openingEmptyInput = false; }
      owner.folder = output;
      IStorageItem first = await StorageFile.GetFileFromPathAsync(firstPath);
      StorageFile second = await StorageFile.GetFileFromPathAsync(secondPath);
      await owner.AcceptMergeFilesAsync([first, second]);
      // With missing set, the second path in files is swapped, after acceptance, for missing.pdf
      // under output, so later steps see a path other than the accepted file.
      if (missing) {
        owner.files.Remove(secondPath);
        owner.files.Add(Path.Combine(output, "missing.pdf"));
      }
      owner.outputName.Text = name;
      await SettleLayoutAsync();
    }
  }

  private sealed class ReaderOpenState {
    public bool openedSource;
    public bool previewOpened;
    public MergeCloseAuditScope scenario = null!;

    internal Task MarkSourceOpened(PdfReaderView view) {
      openedSource = true;
      return Task.CompletedTask;
    }

    internal Task MarkPreviewOpened(PdfReaderView view) {
      previewOpened = true;
      return Task.CompletedTask;
    }
  }

  private sealed class DialogCaptureState {
    public int width;
    public ReaderOpenState readerState = null!;
    public Func<ContentDialog, string, Task> captureDialog = null!;

    /// <summary>
    /// Captures only the dialog part named BackgroundElement and adds the width to the file name.
    /// For example, "confirm" at width 800 becomes confirm-800.png.
    /// </summary>
    internal async Task CaptureDialogAsync(ContentDialog dialog, string name) {
      FrameworkElement background = Descendants(dialog).OfType<FrameworkElement>()
        .First(element => element.Name == "BackgroundElement");
      await readerState.scenario.CaptureElementAsync(background, name + "-" + width.ToString());
    }
  }

  private sealed partial class MergeProcessingAuditScope {
    public List<string> report = null!;
    public string output = null!;
    public MainWindow window = null!;

    /// <summary>
    /// Rewrites the whole report after every check, so audit.txt holds all results up to a failing
    /// check even when the exception ends the scenario.
    /// </summary>
    internal void Check(bool condition, string label) {
      report.Add((condition ? "PASS " : "FAIL ") + label);
      File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
      if (!condition) throw new InvalidOperationException(label);
    }

    /// <summary>
    /// Same capture as CaptureElementAsync, but of the whole root and after a 250 ms settle.
    /// </summary>
    internal async Task CaptureWindowAsync(string name) {
      window.root.UpdateLayout();
      await Task.Delay(250);
      window.root.UpdateLayout();
      RenderTargetBitmap bitmap = new();
      await bitmap.RenderAsync(window.root);
      StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(output);
      StorageFile file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
      using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
      BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
      uint pixelWidth = (uint)bitmap.PixelWidth;
      uint pixelHeight = (uint)bitmap.PixelHeight;
      IBuffer pixels = await bitmap.GetPixelsAsync();
      encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
        pixelWidth, pixelHeight, 96d, 96d, pixels.ToArray());
      await encoder.FlushAsync();
    }
  }
}
