/*
 * Saves PNG snapshots of the window's root element and handles per-tile actions for merge inputs.
 * SnapshotStateMachine runs SaveSnapshotAsync through MoveNext, and CenteredLayoutScope.SnapAsync
 * follows the same path with a longer settle delay. Both paths refresh layout, pause, render with
 * RenderTargetBitmap and write name plus ".png" into the output folder, replacing any existing
 * file. MergeTileScope works on one input path, keeping its rotation in window.mergeAngles and its
 * order in window.files.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    sealed partial class SnapshotAuditScope {
    internal sealed partial class SnapshotStateMachine : IAsyncStateMachine {
    /// <summary>
    /// Holds 0 while suspended on the save, -1 after resuming, and -2 once the builder has been
    /// completed.
    /// </summary>
    public int state;
    public TaskAwaiter pendingAwaiter;
    public AsyncTaskMethodBuilder builder;
    public SnapshotAuditScope owner = null!;
    public string name = null!;
    /// <summary>
    /// Resumes after the snapshot await when state is 0; any other value starts it. state becomes -2
    /// once finished, whether it succeeded or failed.
    /// </summary>
    void IAsyncStateMachine.MoveNext() {
      TaskAwaiter awaiter;
      try {
        if (state == 0) {
          awaiter = pendingAwaiter;
          // Clears the stored awaiter after taking it, so the machine no longer holds the finished
          // task.
          pendingAwaiter = default;
          state = -1;
        } else {
          awaiter = SaveSnapshotAsync().GetAwaiter();
          if (!awaiter.IsCompleted) {
            state = 0;
            pendingAwaiter = awaiter;
            var machine = this;
            // Suspends here and re-enters MoveNext at state 0 when the save completes.
            builder.AwaitUnsafeOnCompleted(ref awaiter, ref machine);
            return;
          }
        }
        // Rethrows any failure from the save, and the catch hands it to the builder as the task's
        // exception.
        awaiter.GetResult();
      } catch (Exception ex) {
        state = -2;
        builder.SetException(ex);
        return;
      }
      state = -2;
      builder.SetResult();
    }

    async Task SaveSnapshotAsync() {
      owner.window.root.UpdateLayout();
      // The second UpdateLayout after the 250 ms pause lets layout work queued meanwhile finish
      // before rendering.
      await Task.Delay(250);
      owner.window.root.UpdateLayout();
      var bitmap = new RenderTargetBitmap();
      await bitmap.RenderAsync(owner.window.root);
      var folder = await StorageFolder.GetFolderFromPathAsync(owner.output);
      var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
      using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
      var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
      // These must be the rendered pixel size, because SetPixelData expects a buffer exactly width
      // × height × 4 bytes of BGRA.
      var width = (uint)bitmap.PixelWidth;
      var height = (uint)bitmap.PixelHeight;
      var pixels = await bitmap.GetPixelsAsync();
      encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, width, height, 96.0, 96.0, pixels.ToArray());
      await encoder.FlushAsync();
    }
    
    [DebuggerHidden]
    void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
    }
  }
}
    sealed class CenteredLayoutScope {
    public MainWindow window;
    public string output;
    public Func<Microsoft.UI.Xaml.Controls.Grid, double> measureTop;
    internal async Task SettleAsync() { window.root.UpdateLayout(); await Task.Delay(350); window.root.UpdateLayout(); }
internal async Task SnapAsync(string name){ await SettleAsync(); var r = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap(); await r.RenderAsync(window.root); var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(output); var f = await folder.CreateFileAsync(name + ".png", Windows.Storage.CreationCollisionOption.ReplaceExisting); using var s = await f.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite); var e = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, s); var b = (uint)r.PixelWidth; var h = (uint)r.PixelHeight; var px = await r.GetPixelsAsync(); e.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, b, h, 96, 96, px.ToArray()); await e.FlushAsync(); }
/// <summary>
/// Maps c's top-left origin into centeredGrid coordinates and rounds Y to one decimal, so 123.46
/// becomes 123.5.
/// </summary>
internal double CenteredTop(Microsoft.UI.Xaml.Controls.Grid c) { var pos=c.TransformToVisual(window.centeredGrid).TransformPoint(default(Windows.Foundation.Point)); return Math.Round(pos.Y,1); } }
    /// <summary>
    /// Matches when the first element of CenteredCopy's result equals the captured name.
    /// </summary>
    sealed class ToolNameScope { public string name; internal bool MatchesName(ToolCard t) => CenteredCopy(t).Item1 == name; }
    sealed class MergeTileScope {
        public MainWindow window;
        public string path;
        public Microsoft.UI.Xaml.Controls.Image image;
        public bool loaded;
        public Microsoft.UI.Xaml.Controls.StackPanel tile;
        internal bool IsIdle() => window.active == null;
        /// <summary>
        /// Adds 90 to the stored angle, or to 0 when none is stored, then wraps at 360, so 270
        /// becomes 0. The image's RenderTransform must be a RotateTransform or the cast throws.
        /// </summary>
        internal void RotateQuarter() { var value=(window.mergeAngles.TryGetValue(path,out var angle)?angle:0)+90; window.mergeAngles[path]=value%360; ((Microsoft.UI.Xaml.Media.RotateTransform)image.RenderTransform).Angle=window.mergeAngles[path]; }
        internal void RemoveInput() => window.RemoveToolInput(path);
internal async Task ShowPreviewAsync(){ await window.ShowReadPreviewDialogAsync(path, null, 0, "Pratinjau sumber. Rotasi pada kartu diterapkan saat penggabungan; file asli tidak berubah."); }
    /// <summary>
    /// The loaded flag stops repeated Loaded events from rendering the preview again. An
    /// IOException when reading the size leaves -1, which shows fallback text instead of a KB
    /// figure.
    /// </summary>
    internal async void OnTileLoaded(object _,Microsoft.UI.Xaml.RoutedEventArgs a){ if(loaded) return; loaded=true; var status=Copy("",12); var pages=await RenderPreviewAsync(path,0,image,status,400,window.password.Password,null); long size; try{ size=new System.IO.FileInfo(path).Length; }catch(System.IO.IOException){ size=-1; } var sizeText = size >= 0 ? $"{size/1024.0:N0} KB" : "Ukuran tidak tersedia"; Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(tile, $"{System.IO.Path.GetFileName(path)}\n{pages} halaman · {sizeText}"); }
    /// <summary>
    /// Moves only when window.active is null and the target index is inside the list. A path not in
    /// files (i = -1), or the first item with delta -1, leaves the list unchanged.
    /// </summary>
    internal void MoveBy(int delta){var i=window.files.IndexOf(path); if(window.active==null&&i>=0&&i+delta>=0&&i+delta<window.files.Count) window.files.Move(i,i+delta);}
    /// <summary>
    /// Marking the event handled keeps the shortcut from also reaching other handlers.
    /// </summary>
    internal void OnMoveEarlierInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator a,Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs e){e.Handled=true; MoveBy(-1);}
    internal void OnMoveLaterInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator a,Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs e){e.Handled=true; MoveBy(1);} }
}
