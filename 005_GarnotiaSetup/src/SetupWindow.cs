/*
 * Runs an installer window. When first shown, it fits itself to the screen's working area and
 * checks Windows, runtime and disk requirements off the UI thread. The user then starts
 * SetupFlow.RunAsync, and its progress reports, outcome or exception drive the texts and buttons
 * through ShowProgress, Complete and Failure. The flags busy, canCancel, completed and
 * restartRequired are shared by the button and close handlers, and each state change ends with
 * Reflow. Reflow places every control by hand in device pixels, scaling design sizes by the window
 * DPI and rebuilding registered fonts when DPI or text scale change. Audit methods force a size,
 * DPI, text scale and named state, then check layout rules and throw on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Garnotia.Setup {
  /// <summary>
  /// Every child control is created in the constructor, directly or through BuildLayout and
  /// AddRequirement. After that, controls are only moved, re-parented or given new text, fonts and
  /// visibility.
  /// </summary>
  internal sealed class SetupWindow : Form {
    private readonly Label osValue, runtimeValue, diskValue;
    private readonly Label statusTitle, statusDetail, consent;
    private readonly ProgressBar progress;
    private readonly Button primary, secondary;
    private readonly CheckBox openApp;
    private Panel content;
    private CancellationTokenSource cancellation;
    /// <summary>
    /// busy is set while an install attempt runs and blocks closing. canCancel mirrors the last
    /// progress report. completed turns the primary button into a finish button. restartRequired
    /// suppresses launching the app at the end.
    /// </summary>
    private bool busy, canCancel, completed, restartRequired;
    /// <summary>
    /// When set, the form skips the automatic inspection on Shown, ignores the primary click and
    /// does not refit on DPI changes, so audits see only forced state.
    /// </summary>
    private readonly bool audit;
    internal const string InstallerRevision = "1.0.1";
    private Panel brand, header, footer, scroller;
    private PictureBox brandLogo;
    private Label brandName, tagline, brandVersion, identity, productVersion;
    private readonly Label actionHint;
    /// <summary>
    /// Cards are stacked by Reflow in the order added; each holds its title label at index 0 and
    /// its value label at index 1.
    /// </summary>
    private readonly List<Panel> requirementCards = new List<Panel>();
    /// <summary>
    /// Maps a control to its design size in points and a bold flag. Only these controls get
    /// DPI-scaled fonts, and only these are bounds-checked by AuditLayout.
    /// </summary>
    private readonly Dictionary<Control, Tuple<float, bool>> fontSpecs = new Dictionary<Control, Tuple<float, bool>>();
    /// <summary>
    /// Fonts built by UpdateFonts and owned by the form; they are disposed when replaced or when
    /// the form closes.
    /// </summary>
    private readonly List<Font> layoutFonts = new List<Font>();
    /// <summary>
    /// layoutReady keeps Reflow from running before the constructor has built every region;
    /// arranging blocks a nested Reflow while one is in progress.
    /// </summary>
    private bool layoutReady, arranging;
    /// <summary>
    /// Record the DPI and text scale the current fonts were built for; fontDpi starts at 0, so the
    /// first UpdateFonts always builds fonts.
    /// </summary>
    private float fontDpi, fontTextScale = 1f;
    /// <summary>
    /// Multiplies every registered font size and also feeds the stacking and brand-panel thresholds
    /// in Reflow; it stays 1 outside audits.
    /// </summary>
    private float auditTextScale = 1f;
    /// <summary>
    /// When positive, replaces the window's real DPI in LayoutDpi.
    /// </summary>
    private int auditDpi;

    /// <summary>
    /// Returns the DPI of the monitor that hosts the given window handle.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// auditDpi is set before ClientSize, so the resize-triggered Reflow already uses the forced
    /// values. MinimumSize is cleared so any client size can be forced. The explicit Reflow covers
    /// the case where the size does not change and no resize fires.
    /// </summary>
    internal void AuditConfigure(Size client, int dpi, float textScale) {
      auditDpi = dpi;
      auditTextScale = textScale;
      MinimumSize = Size.Empty;
      ClientSize = client;
      Reflow();
    }

    /// <summary>
    /// Each check throws with the context prefix on failure, otherwise it appends a PASS line with
    /// line breaks flattened so each result stays on one line.
    /// </summary>
    internal void AuditLayout(List<string> checks, string context) {
      Action<bool, string> check = (ok, name) => {
        if (!ok) throw new InvalidOperationException(context + ": " + name);
        checks.Add(("PASS " + context + ": " + name).Replace("\r", " ").Replace("\n", " / "));
      };
      // Header must start at the top, footer must end at the client bottom, and the scroller must
      // keep at least 40 design pixels of height above the footer.
      check(header.Top == 0 && footer.Bottom == ClientSize.Height && scroller.Height >= Px(40) && scroller.Bottom <= footer.Top, "pinned header/footer and usable detail viewport");
      check(header.Bottom <= scroller.Top && footer.Top > header.Bottom, "no region overlap");
      foreach (var entry in fontSpecs) {
        var control = entry.Key;
        if (!control.Visible) continue;
        // Covers controls that Reflow moved into the scrolling content as well, because the parent
        // is read at check time.
        check(control.Left >= 0 && control.Right <= control.Parent.ClientSize.Width && control.Top >= 0 && control.Bottom <= control.Parent.ClientSize.Height, "bounds " + control.GetType().Name + " " + control.Text);
        // PlaceText sizes labels from this same measurement, so this fails only when text or font
        // changed without a following Reflow.
        if (control is Label active) check(active.Height >= TextHeight(active, active.Width), "wrapped text fits " + control.Text);
        // Reflow adds 34 and 30 design pixels to the measured text, so this can only fail when the
        // primary width was capped at the text column.
        if (control is Button) check(control.Width >= TextRenderer.MeasureText(control.Text, control.Font).Width + Px(20), "button label fits " + control.Text);
      }
      check(!scroller.HorizontalScroll.Visible, "no horizontal scrolling");
      var headerBounds = header.Bounds;
      var footerBounds = footer.Bounds;
      // Scrolls to the bottom and pumps messages so the scroll takes effect. Header and footer
      // must not move because they are siblings of the scroller, not inside it.
      scroller.AutoScrollPosition = new Point(0, content.Height);
      Application.DoEvents();
      check(headerBounds == header.Bounds && footerBounds == footer.Bounds, "detail scrolling cannot hide status/actions");
      // After scrolling to the end, the bottom of content must sit inside the viewport, with 2
      // pixels of tolerance.
      check(content.Bottom <= scroller.ClientSize.Height + 2, "last detail reachable by vertical scroll");
      scroller.AutoScrollPosition = Point.Empty;
      // This title is set only by Ready when the OS or disk check fails.
      if (statusTitle.Text == "Ada kebutuhan yang perlu dipenuhi") check(!primary.Enabled, "unsupported requirements cannot start installation");
      if (completed) check(primary.Enabled && primary.Text == "Selesai" && !secondary.Visible && openApp.Visible == !restartRequired, "completion and restart controls");
      if (busy) {
        check(!primary.Enabled && primary.Text == "Sedang memasang…" && secondary.Enabled == canCancel, "busy action semantics");
        if (statusTitle.Text == "Memasang .NET 10") {
          check(runtimeValue.Text.StartsWith("Sedang dipasang") && progress.Style == ProgressBarStyle.Marquee && !canCancel && actionHint.Text.Contains("tidak tersedia"), "runtime status and noncancelable explanation");
          // Simulates a user close while the runtime installer runs. The FormClosing handler must
          // cancel it because busy is set, and with canCancel false no cancellation is requested.
          var closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
          OnFormClosing(closing);
          check(closing.Cancel, "close cannot terminate active vendor installation");
        }
        if (statusTitle.Text == "Memasang GARNOTIA") check(runtimeValue.Text.Contains(PayloadInfo.RuntimeBundled?"disertakan":"tersedia"), "runtime confirmed before GARNOTIA");
      }
      // With a bundled runtime, no screen may mention downloading or offer a separate .NET
      // install.
      if (PayloadInfo.RuntimeBundled) check(!runtimeValue.Text.Contains("diunduh") && !primary.Text.Contains(".NET"), "self-contained UI never requests a separate runtime install");
    }

    /// <summary>
    /// Order matters here. The controls used by BuildLayout are created first, and BuildLayout
    /// creates content before AddRequirement fills it. layoutReady is set last, so any Reflow
    /// raised by earlier property changes returns early.
    /// </summary>
    internal SetupWindow(bool auditMode = false) {
      statusTitle = MakeText("Memeriksa komputer…", 12, true);
      statusDetail = MakeText("Sebentar, installer sedang memeriksa kebutuhan GARNOTIA.", 10, false);
      consent = MakeText("", 9, false);
      progress = new ProgressBar { Dock = DockStyle.Top, Height = 8, Margin = new Padding(0,14,0,14), Style = ProgressBarStyle.Marquee };
      primary = new Button { Text = "Memeriksa…", AutoSize = true, MinimumSize = new Size(190,42), FlatStyle = FlatStyle.Flat, Enabled = false, BackColor = Color.FromArgb(20,103,211), ForeColor = Color.White, Cursor = Cursors.Hand };
      secondary = new Button { Text = "Tutup", AutoSize = true, MinimumSize = new Size(88,42), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(32,52,78), Cursor = Cursors.Hand };
      openApp = new CheckBox { Text = "Buka GARNOTIA setelah selesai", AutoSize = true, Visible = false, Margin = new Padding(0,6,0,12) };
      actionHint = MakeText("", 9, false);
      audit = auditMode;
      Text = "Pasang OBSABEX GARNOTIA";
      // Scaling is done entirely by Px and UpdateFonts; automatic form scaling would apply it a
      // second time.
      AutoScaleMode = AutoScaleMode.None;
      Image logoImage;
      // The embedded icon is read at 256x256 and converted to a bitmap; stream and icon are
      // disposed here, while the bitmap lives until FormClosed.
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GARNOTIA.Brand.ico"))
      using (var icon = new Icon(stream, new Size(256, 256))) logoImage = icon.ToBitmap();
      // Manual positioning because FitToWorkingArea sets the real bounds once the form is shown.
      ClientSize = new Size(940,650); StartPosition = FormStartPosition.Manual; BackColor = Color.White; MaximizeBox = true;
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      BuildLayout(logoImage);

      osValue = AddRequirement("Windows");
      runtimeValue = AddRequirement(".NET 10 Runtime x64");
      diskValue = AddRequirement("Ruang penyimpanan");
      content.Controls.Add(consent);
      // Added after consent; Reflow finds LinkLabels in content and places them below the consent
      // text.
      var license = new LinkLabel { Text = "Tentang lisensi .NET dari Microsoft", LinkColor = Color.FromArgb(20, 103, 211), UseMnemonic = false };
      // Any failure to open the browser is swallowed, leaving the installer state untouched.
      license.LinkClicked += (_, __) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://github.com/dotnet/runtime/blob/main/LICENSE.TXT") { UseShellExecute = true }); } catch (Exception) { /* link is optional */ } };
      content.Controls.Add(license); RegisterFont(license, 9, false);

      primary.FlatAppearance.BorderSize = 0;
      primary.Padding = new Padding(14,4,14,4);
      primary.AccessibleName = "Lanjutkan pemasangan GARNOTIA";
      secondary.FlatAppearance.BorderColor = Color.FromArgb(210,220,233);
      secondary.Margin = new Padding(0,3,10,3);
      // One handler serves start, retry and finish, because StartInstallAsync checks completed
      // first.
      primary.Click += async (_, __) => { if (!audit) await StartInstallAsync(); };
      // While busy, the button never closes the form. It cancels only when allowed, and disables
      // itself so cancellation is requested once. When not busy, it closes.
      secondary.Click += (_, __) => {
        if (busy) {
          if (canCancel) {
            secondary.Enabled = false;
            cancellation.Cancel();
            statusDetail.Text = "Membatalkan persiapan. Tunggu sebentar…";
            Reflow();
          }
          return;
        }
        Close();
      };
      // Closing is refused while busy; the attempt still requests cancellation when allowed, so
      // the user can close once the run has unwound.
      FormClosing += (_, e) => { if (busy) { e.Cancel = true; if (canCancel) cancellation.Cancel(); } };
      // The window handle exists by Shown, so FitToWorkingArea sees the real monitor DPI.
      Shown += async (_, __) => { if (!audit) { FitToWorkingArea(true); await InspectAsync(); } };
      // Releases the last token source, the logo bitmap and the layout fonts; only fonts in
      // layoutFonts are disposed here.
      FormClosed += (_, __) => { cancellation?.Dispose(); logoImage.Dispose(); DisposeLayoutFonts(); };
      layoutReady = true;
      Reflow();
    }

    /// <summary>
    /// AutoSize is off because PlaceText sets each label's height from wrapped text. The font set
    /// here stays only on controls that were never registered.
    /// </summary>
    private static Label MakeText(string value, float size, bool bold, Color? color = null) {
      var label = new Label { Text = value, AutoSize = false, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color ?? Color.FromArgb(31,48,69), Margin = Padding.Empty, UseMnemonic = false };
      return label;
    }

    private async System.Threading.Tasks.Task InspectAsync() {
      try {
        // With a bundled runtime, detection is skipped. Otherwise Detect runs on the thread pool
        // and yields a version string, or null when no runtime is found.
        var runtime = PayloadInfo.RuntimeBundled ? "10.0.12 (dalam GARNOTIA)" : await System.Threading.Tasks.Task.Run(delegate { return RuntimeRequirement.Detect(); });
        var os = RuntimeRequirement.SupportedWindows();
        // Passes a fixed required amount, plus whether a runtime was found.
        var disk = await System.Threading.Tasks.Task.Run(delegate { return RuntimeRequirement.HasDiskSpace(674762485L, runtime != null); });
        // The awaits resume on the UI thread's synchronization context, so Ready can touch
        // controls directly.
        Ready(os, runtime, disk);
      } catch (Exception) { Failure("Kebutuhan komputer belum dapat diperiksa. Pastikan folder sementara dan drive pengguna dapat diakses."); }
    }

    /// <summary>
    /// A missing runtime does not block installation; it only changes texts to announce a download.
    /// Only the OS and disk checks decide whether primary is enabled.
    /// </summary>
    private void Ready(bool os, string runtime, bool disk) {
      if (PayloadInfo.RuntimeBundled) runtime = "10.0.12 (dalam GARNOTIA)";
      osValue.Text = os ? "✓ Windows x64 kompatibel" : "Memerlukan Windows 10 versi 2004+ atau Windows 11, x64";
      runtimeValue.Text = runtime == null ? "Belum tersedia · akan diunduh dari Microsoft" : "✓ Sudah tersedia · versi " + runtime;
      diskValue.Text = disk ? "✓ Cukup untuk aplikasi dan kebutuhan pemasangan" : "Ruang kosong belum mencukupi";
      progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
      primary.Enabled = os && disk;
      primary.Text = runtime == null ? "Pasang .NET dan GARNOTIA" : "Pasang GARNOTIA";
      statusTitle.Text = os && disk ? "Komputer siap untuk pemasangan" : "Ada kebutuhan yang perlu dipenuhi";
      statusDetail.Text = runtime == null ? "Klik tombol di bawah. Installer akan mengunduh .NET, lalu melanjutkan pemasangan GARNOTIA." : "Semua kebutuhan tersedia. GARNOTIA dapat dipasang tanpa internet.";
      consent.Text = runtime == null ? "Pemasangan .NET memerlukan internet dan izin administrator dari Windows. Komputer tidak dimulai ulang otomatis." : "Paket GARNOTIA sudah disertakan. Dokumen, pengaturan, dan versi sebelumnya tetap disimpan.";
      if (PayloadInfo.RuntimeBundled) { runtimeValue.Text = "✓ Disertakan dalam GARNOTIA · tidak dipasang terpisah"; consent.Text = "Runtime hanya digunakan GARNOTIA. Tidak memasang .NET 10 sebagai aplikasi terpisah di Windows."; }
      Reflow();
    }

    /// <summary>
    /// Reports are posted through the Progress created on the UI thread. Late reports after busy is
    /// cleared are ignored, so they cannot overwrite the completion or failure screen. A negative
    /// Percent shows a marquee; 140 would be clamped to 100.
    /// </summary>
    private void ShowProgress(SetupProgress value) {
      if (!busy || IsDisposed) return;
      statusTitle.Text = value.Title; statusDetail.Text = value.Detail;
      canCancel = value.CanCancel;
      secondary.Enabled = canCancel;
      primary.Enabled = false; primary.Text = "Sedang memasang…"; secondary.Text = "Batalkan";
      // The runtime card text is picked by exact match on the report title.
      if (value.Title == "Mengunduh .NET 10") runtimeValue.Text = "Sedang diunduh dari Microsoft";
      else if (value.Title == "Memasang .NET 10") runtimeValue.Text = "Sedang dipasang · tunggu pemasang Microsoft";
      else if (value.Title == "Memasang GARNOTIA") runtimeValue.Text = PayloadInfo.RuntimeBundled ? "✓ Runtime disertakan dalam GARNOTIA" : "✓ .NET 10 Runtime x64 tersedia";
      actionHint.Text = canCancel ? "Anda dapat membatalkan tahap persiapan ini." : "Pembatalan sementara tidak tersedia selama pemasang berjalan.";
      progress.Style = value.Percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
      if (value.Percent >= 0) progress.Value = Math.Min(100, Math.Max(0, value.Percent));
      Reflow();
    }

    /// <summary>
    /// Plays three roles. After completion it optionally launches the installed app and closes.
    /// While busy it does nothing. Otherwise it starts a fresh attempt.
    /// </summary>
    private async System.Threading.Tasks.Task StartInstallAsync() {
      if (completed) {
        if (openApp.Checked && !restartRequired) {
          try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SetupOperations.InstalledLauncher) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(SetupOperations.InstalledLauncher) }); }
          catch (Exception) { MessageBox.Show(this, "Buka GARNOTIA melalui shortcut OBSABEX GARNOTIA di desktop.", "Buka GARNOTIA", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        Close(); return;
      }
      if (busy) return;
      // A new token source for each attempt, since a cancelled source cannot be reused.
      cancellation?.Dispose(); cancellation = new CancellationTokenSource();
      busy = true; canCancel = true; primary.Enabled = false; secondary.Text = "Batalkan"; secondary.Enabled = true;
      // busy is already true, so this first report is not ignored by ShowProgress.
      ShowProgress(new SetupProgress("Menyiapkan GARNOTIA", "Memeriksa paket aplikasi sebelum pemasangan…", -1, true));
      // Constructed on the UI thread, so its callbacks are posted back to it.
      var progressReporter = new Progress<SetupProgress>(ShowProgress);
      try {
        SetupOutcome outcome;
        // The operations object is disposed as soon as the run returns or throws, before the
        // outcome is shown.
        using (var operations = new SetupOperations()) outcome = await SetupFlow.RunAsync(operations, progressReporter, cancellation.Token);
        busy = false;
        Complete(outcome);
      } catch (OperationCanceledException) {
        busy = false;
        Failure("Pemasangan dibatalkan. Versi GARNOTIA yang sudah terpasang tetap tersedia. Anda dapat mencoba kembali.");
      } catch (Exception ex) {
        busy = false;
        // InvalidOperationException and InvalidDataException carry messages meant for the user;
        // any other exception gets generic advice.
        var message = ex is InvalidOperationException || ex is System.IO.InvalidDataException
          ? ex.Message
          : "Pemasangan belum dapat dilanjutkan. Periksa koneksi, ruang penyimpanan, dan izin Windows; lalu coba kembali.";
        Failure(message);
      }
    }

    /// <summary>
    /// primary becomes the finish button, secondary is hidden, and the launch checkbox appears only
    /// when no restart is needed.
    /// </summary>
    private void Complete(SetupOutcome outcome) {
      completed = true;
      restartRequired = outcome.RestartRequired;
      statusTitle.Text = outcome.RestartRequired ? "GARNOTIA terpasang · mulai ulang diperlukan" : "GARNOTIA berhasil dipasang";
      statusDetail.Text = outcome.RestartRequired ? "Simpan pekerjaan, lalu mulai ulang komputer sebelum membuka GARNOTIA." : "Buka melalui shortcut OBSABEX GARNOTIA. Jika versi lama masih terbuka, simpan pekerjaan dan tutup sebelum membuka versi baru.";
      if (outcome.ShortcutWarning) statusDetail.Text += " Shortcut belum dapat dibuat; aplikasi tersedia di %LOCALAPPDATA%/Programs/ObsabexGARNOTIA.";
      progress.Style = ProgressBarStyle.Continuous; progress.Value = 100;
      primary.Text = "Selesai"; primary.Enabled = true; secondary.Visible = false;
      openApp.Visible = !outcome.RestartRequired; consent.Text = "Build 20261014-002535-877d8390";
      runtimeValue.Text = "✓ .NET 10 Runtime x64 tersedia";
      if (PayloadInfo.RuntimeBundled) runtimeValue.Text = "✓ Runtime disertakan dalam GARNOTIA";
      actionHint.Text = "";
      Reflow();
    }

    /// <summary>
    /// completed stays false, so the primary click starts a new attempt.
    /// </summary>
    private void Failure(string detail) {
      statusTitle.Text = "Pemasangan belum selesai"; statusDetail.Text = detail;
      progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
      primary.Text = "Coba lagi"; primary.Enabled = true; secondary.Text = "Tutup"; secondary.Enabled = true;
      runtimeValue.Text = "Akan diperiksa ulang saat mencoba lagi";
      actionHint.Text = "Versi GARNOTIA yang sudah terpasang tetap disimpan.";
      Reflow();
    }

    /// <summary>
    /// Resets every flag, then builds the ready screen; the runtime counts as found only for
    /// "ready" and "app-installing". busy is set before each ShowProgress because that method
    /// ignores calls otherwise. "preparing" is tested in its own if, and an unknown state leaves
    /// the ready screen.
    /// </summary>
    internal void AuditState(string state) {
      busy = canCancel = completed = restartRequired = false; secondary.Visible = true; secondary.Text = "Tutup"; secondary.Enabled = true; openApp.Visible = false; actionHint.Text = "";
      cancellation?.Dispose(); cancellation = new CancellationTokenSource();
      Ready(true, state == "ready" || state == "app-installing" ? "10.0.11" : null, true);
      if (state == "preparing") { busy = true; ShowProgress(new SetupProgress("Menyiapkan GARNOTIA", "Memeriksa paket aplikasi yang disertakan…", 52, true)); }
      if (state == "downloading") { busy = true; ShowProgress(new SetupProgress("Mengunduh .NET 10", "18,5 MB diunduh dari Microsoft…", 52, true)); }
      else if (state == "runtime-installing") { busy = true; ShowProgress(new SetupProgress("Memasang .NET 10", "Setujui permintaan izin Windows untuk pemasang Microsoft. Tunggu sampai selesai.", -1, false)); }
      else if (state == "app-installing") { busy = true; ShowProgress(new SetupProgress("Memasang GARNOTIA", "Aplikasi dan shortcut sedang disiapkan. Dokumen serta versi sebelumnya tetap disimpan.", -1, false)); }
      else if (state == "blocked") Ready(false, null, false);
      else if (state == "failed") Failure(PayloadInfo.RuntimeBundled?"Paket belum dapat disiapkan. Periksa ruang penyimpanan dan akses folder, lalu coba lagi. Versi sebelumnya tetap tersedia.":"Unduhan belum lengkap. Periksa koneksi internet, lalu pilih Coba lagi. GARNOTIA yang sudah terpasang tetap tersedia.");
      else if (state == "complete") Complete(new SetupOutcome());
      else if (state == "restart") Complete(new SetupOutcome { RestartRequired = true });
      Reflow();
    }

    /// <summary>
    /// Clears busy so the FormClosing handler lets the audited form close.
    /// </summary>
    internal void AuditDone() { busy = false; }

    /*
      Layout belongs here because the installer EXE is the product surface and
      cannot assume a theme, ClearType, screen width, or desktop scaling. User
      controls use one available client area: content may scroll, actions never
      leave it, and closing remains governed by the explicit state machine.
    */
    private float LayoutDpi {
      // Precedence: forced audit DPI, then 96 while no handle exists, then the window's own DPI.
      get {
        if (auditDpi > 0) return auditDpi;
        if (!IsHandleCreated) return 96;
        // The value is clamped to at least 96, so Px never makes anything smaller than its design
        // size.
        // Mono has no GetDpiForWindow; there the form's own DPI is used.
        try { return Math.Max(96, GetDpiForWindow(Handle)); }
        catch (EntryPointNotFoundException) { using (var graphics = CreateGraphics()) return Math.Max(96, graphics.DpiX); }
      }
    }

    /// <summary>
    /// Rounds up, so at 144 DPI Px(24) = 36, and at 120 DPI Px(7) = ceil(8.75) = 9.
    /// </summary>
    private int Px(float value) { return (int)Math.Ceiling(value * LayoutDpi / 96.0f); }

    /// <summary>
    /// Dictionary.Add throws on a duplicate, so each control can be registered only once.
    /// </summary>
    private void RegisterFont(Control control, float points, bool bold) { fontSpecs.Add(control, Tuple.Create(points, bold)); }

    /// <summary>
    /// Creates four regions as direct children of the form. The scroller holds the content panel,
    /// whose size Reflow sets for scrolling. Docking, AutoSize and minimum sizes set earlier are
    /// turned off because Reflow sets all bounds itself.
    /// </summary>
    private void BuildLayout(Image image) {
      DoubleBuffered = true;
      brand = new Panel { BackColor = Color.FromArgb(8,29,59) };
      header = new Panel { BackColor = Color.White };
      footer = new Panel { BackColor = Color.FromArgb(246,248,252) };
      scroller = new Panel { AutoScroll = true, TabStop = true, AccessibleName = "Rincian kebutuhan pemasangan; gulir untuk membaca" };
      content = new Panel();
      scroller.Controls.Add(content);
      brandLogo = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom };
      brandName = MakeText("OBSABEX\nGARNOTIA", 18, true, Color.White);
      tagline = MakeText("Dokumen beres.\nPekerjaan lanjut.", 11, false, Color.FromArgb(202,220,240));
      brandVersion = MakeText("WINDOWS x64\nVersi pengembangan", 9, false, Color.FromArgb(202,220,240));
      brand.Controls.AddRange(new Control[] { brandLogo, brandName, tagline, brandVersion });
      identity = MakeText("OBSABEX GARNOTIA · PEMASANGAN", 12, true, Color.FromArgb(20,103,211));
      productVersion = MakeText("Aplikasi 0.3.0 · Pengembangan · Installer " + InstallerRevision, 9, false);
      header.Controls.AddRange(new Control[] { identity, productVersion, statusTitle, statusDetail, progress });
      footer.Controls.AddRange(new Control[] { actionHint, openApp, primary, secondary });
      Controls.AddRange(new Control[] { brand, header, scroller, footer });
      progress.Dock = DockStyle.None;
      primary.AutoSize = secondary.AutoSize = openApp.AutoSize = false;
      primary.MinimumSize = secondary.MinimumSize = Size.Empty;
      // Tab order runs header, scroller, footer; inside the footer it runs checkbox, primary,
      // secondary.
      primary.TabIndex = 1; secondary.TabIndex = 2; openApp.TabIndex = 0; header.TabIndex = 0; scroller.TabIndex = 1; footer.TabIndex = 2;
      RegisterFont(brandName, 18, true); RegisterFont(tagline, 11, false); RegisterFont(brandVersion, 9, false);
      RegisterFont(identity, 12, true); RegisterFont(productVersion, 9, false);
      RegisterFont(statusTitle, 12, true); RegisterFont(statusDetail, 10, false); RegisterFont(consent, 9, false);
      RegisterFont(actionHint, 9, false); RegisterFont(openApp, 10, false); RegisterFont(primary, 10, false); RegisterFont(secondary, 10, false);
      // Colors follow Enabled; in high contrast the enabled primary uses the system highlight
      // color.
      primary.EnabledChanged += (_, __) => {
        primary.BackColor = primary.Enabled ? (SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(20,103,211)) : SystemColors.Control;
        primary.ForeColor = primary.Enabled ? Color.White : SystemColors.GrayText;
      };
    }

    /// <summary>
    /// Returns the value label so state methods can update it; Reflow depends on the title being
    /// added before the value.
    /// </summary>
    private Label AddRequirement(string title) {
      var card = new Panel { BackColor = Color.FromArgb(244,247,251) };
      var name = MakeText(title, 10, true); var value = MakeText("Memeriksa…", 10, false);
      RegisterFont(name, 10, true); RegisterFont(value, 10, false);
      card.Controls.AddRange(new Control[] { name, value });
      requirementCards.Add(card);
      content.Controls.Add(card);
      return value;
    }

    /// <summary>
    /// Converts points to pixels as points × DPI / 72 × text scale; 10 pt is about 13.3 px at 96
    /// DPI and 20 px at 144 DPI. Old fonts are disposed only after every control holds a new one.
    /// </summary>
    private void UpdateFonts() {
      if (fontDpi == LayoutDpi && fontTextScale == auditTextScale) return;
      var old = layoutFonts.ToArray();
      layoutFonts.Clear();
      foreach (var item in fontSpecs) {
        var font = new Font("Segoe UI", item.Value.Item1 * LayoutDpi / 72 * auditTextScale, item.Value.Item2 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        layoutFonts.Add(font);
        item.Key.Font = font;
      }
      foreach (var font in old) font.Dispose();
      fontDpi = LayoutDpi;
      fontTextScale = auditTextScale;
    }

    private void DisposeLayoutFonts() { foreach (var font in layoutFonts) font.Dispose(); layoutFonts.Clear(); }

    /// <summary>
    /// Measures word-wrapped text at the given width with unlimited height, then adds 3 design
    /// pixels; width is clamped to at least 1.
    /// </summary>
    private int TextHeight(Control control, int width) {
      return TextRenderer.MeasureText(control.Text, control.Font, new Size(Math.Max(1, width), int.MaxValue),
        TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + Px(3);
    }

    /// <summary>
    /// Returns the bottom edge so callers can chain vertical positions.
    /// </summary>
    private int PlaceText(Control control, int x, int y, int width) {
      var height = TextHeight(control, width);
      control.SetBounds(x, y, Math.Max(1, width), height);
      return y + height;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Reflow(); }
    protected override void WndProc(ref Message m) {
      base.WndProc(ref m);
      // After a DPI change, only shrinks or moves the window if needed, then rescales; audits skip
      // this because their DPI is forced.
      if (m.Msg == 0x2E0 && layoutReady && !audit) { FitToWorkingArea(false); Reflow(); } /* WM_DPICHANGED */
    }

    /// <summary>
    /// With work 1920x1040 at origin, desired 940x700 and margin 8, the result is 940x700 at
    /// (490,170). With work 800x600, desired 1410x1000 and margin 12, it is 776x576 at (12,12).
    /// Sizes never drop below 1.
    /// </summary>
    internal static Rectangle BoundedWindow(Rectangle work, Size desired, int margin) {
      int width = Math.Min(desired.Width, Math.Max(1, work.Width - margin * 2));
      int height = Math.Min(desired.Height, Math.Max(1, work.Height - margin * 2));
      return new Rectangle(work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height);
    }

    /// <summary>
    /// The minimum size is 420x320 design pixels, capped to the working area. The first fit uses
    /// 940 design pixels of outer width and 650 of client height plus the frame height. Later fits
    /// only resize when the window is too big, or move it back when it is off-screen.
    /// </summary>
    private void FitToWorkingArea(bool initial) {
      Rectangle work = Screen.FromControl(this).WorkingArea;
      MinimumSize = new Size(Math.Min(Px(420), work.Width), Math.Min(Px(320), work.Height));
      Size desired = initial ? new Size(Px(940), Px(650) + Height - ClientSize.Height) : Size;
      if (initial || Width > work.Width || Height > work.Height) Bounds = BoundedWindow(work, desired, Px(8));
      else if (!work.IntersectsWith(Bounds)) Location = work.Location;
      Reflow();
    }

    /// <summary>
    /// Fonts are updated first because every measurement depends on them. The header is laid out
    /// top-down, while the footer is measured first and then anchored to the bottom. The scroller
    /// fills the gap, and content is laid out last.
    /// </summary>
    private void Reflow() {
      if (!layoutReady || arranging || ClientSize.Width < 1 || ClientSize.Height < 1) return;
      arranging = true;
      try {
        UpdateFonts();
        primary.Padding = new Padding(Px(12), Px(4), Px(12), Px(4));
        // Narrow windows, under 600 design pixels, use a 16-pixel margin instead of 24.
        int margin = Px(ClientSize.Width < Px(600) ? 16 : 24);
        // At 96 DPI, a 460-pixel-tall client stacks; with text scale 1.5, a 560-pixel-tall client
        // also stacks. Stacking moves the status detail, hint and checkbox into the scrolling
        // content so header and footer stay short.
        bool stackRequirements = ClientSize.Height < Px(480) || auditTextScale > 1.25f && ClientSize.Height < Px(600);
        Panel detailParent = stackRequirements ? content : header;
        // Re-parents only on a change, so an unchanged layout does not touch the control trees.
        if (statusDetail.Parent != detailParent) detailParent.Controls.Add(statusDetail);
        Panel actionParent = stackRequirements ? content : footer;
        if (actionHint.Parent != actionParent) actionParent.Controls.Add(actionHint);
        if (openApp.Parent != actionParent) actionParent.Controls.Add(openApp);
        // The brand column appears only when the window is at least 900 by 540 design pixels and
        // text is not scaled above 1.25.
        bool showBrand = ClientSize.Width >= Px(900) && ClientSize.Height >= Px(540) && auditTextScale <= 1.25f;
        int brandWidth = showBrand ? Px(218) : 0; brand.Visible = showBrand; brand.SetBounds(0,0,brandWidth,ClientSize.Height);
        if (showBrand) {
          int innerX = Px(24), brandTextWidth = brandWidth - innerX * 2;
          brandLogo.SetBounds(innerX,Px(36),Px(76),Px(76));
          int brandY = PlaceText(brandName, innerX, Px(138), brandTextWidth) + Px(30);
          PlaceText(tagline, innerX, brandY, brandTextWidth);
          // Pins the version text 28 design pixels above the bottom, independent of the texts
          // above it.
          PlaceText(brandVersion, innerX, ClientSize.Height-TextHeight(brandVersion, brandTextWidth)-Px(28), brandTextWidth);
        }
        int contentX = brandWidth, headerWidth = ClientSize.Width - contentX, textWidth = Math.Max(1, headerWidth - margin*2);
        int headerY = PlaceText(identity, margin, Px(16), textWidth) + Px(4);
        headerY = PlaceText(productVersion, margin, headerY, textWidth) + Px(16);
        headerY = PlaceText(statusTitle, margin, headerY, textWidth) + Px(5);
        if (!stackRequirements) headerY = PlaceText(statusDetail, margin, headerY, textWidth) + Px(10);
        // The progress bar is 7 design pixels tall; the header ends 21 design pixels below its
        // top.
        progress.SetBounds(margin, headerY, textWidth, Px(7)); headerY += Px(21);
        header.SetBounds(contentX, 0, headerWidth, headerY);
        int footerY = Px(12);
        // An empty hint takes no space in either the footer or the content.
        actionHint.Visible = !string.IsNullOrEmpty(actionHint.Text);
        if (actionHint.Visible && !stackRequirements) footerY = PlaceText(actionHint, margin, footerY, textWidth) + Px(8);
        if (openApp.Visible && !stackRequirements) { openApp.SetBounds(margin, footerY, textWidth, TextHeight(openApp, Math.Max(1, textWidth-Px(28)))+Px(5)); footerY += openApp.Height + Px(8); }
        // Primary gets its text width plus 34 design pixels, capped at the column. Button height
        // is at least 40 design pixels, or more if the label wraps.
        int primaryWidth = Math.Min(textWidth, TextRenderer.MeasureText(primary.Text, primary.Font).Width + Px(34));
        int secondaryWidth = TextRenderer.MeasureText(secondary.Text, secondary.Font).Width + Px(30);
        int buttonHeight = Math.Max(Px(40), TextHeight(primary, primaryWidth - Px(20)) + Px(12));
        // With a 300-pixel column, a 220 primary and a 90 secondary need 322, so both are stacked
        // full-width, primary first. Otherwise they are right-aligned, with secondary to the left.
        if (secondary.Visible && primaryWidth + secondaryWidth + Px(12) > textWidth) {
          primary.SetBounds(margin,footerY,textWidth,buttonHeight); footerY += buttonHeight + Px(8);
          secondary.SetBounds(margin,footerY,textWidth,buttonHeight);
        } else {
          primary.SetBounds(headerWidth-margin-primaryWidth,footerY,primaryWidth,buttonHeight);
          secondary.SetBounds(primary.Left-Px(12)-secondaryWidth,footerY,secondaryWidth,buttonHeight);
        }
        footerY += buttonHeight + Px(12);
        // The footer's height is the accumulated footerY, and its top is anchored to the client
        // bottom.
        int footerTop = ClientSize.Height - footerY;
        footer.SetBounds(contentX, footerTop, headerWidth, footerY);
        // The scroller fills the space between header and footer, leaving a 10-pixel gap, and
        // keeps at least 1 pixel of height.
        scroller.SetBounds(contentX + margin, header.Bottom, textWidth, Math.Max(1, footerTop - header.Bottom - Px(10)));
        // Reserves at least 20 design pixels or the system scrollbar width, so a vertical
        // scrollbar never forces horizontal scrolling.
        int innerWidth = Math.Max(1, textWidth - Math.Max(Px(20), SystemInformation.VerticalScrollBarWidth));
        int y = 0;
        if (stackRequirements) {
          y = PlaceText(statusDetail, 0, y, innerWidth) + Px(10);
          if (actionHint.Visible) y = PlaceText(actionHint, 0, y, innerWidth) + Px(10);
          if (openApp.Visible) { openApp.SetBounds(0,y,innerWidth,TextHeight(openApp,Math.Max(1,innerWidth-Px(28)))+Px(5)); y += openApp.Height + Px(10); }
        }
        // Each card insets its title and value by 14 design pixels and takes its height from the
        // wrapped texts.
        foreach (Panel card in requirementCards) { int cardWidth = Math.Max(1, innerWidth - Px(28)); int h = PlaceText(card.Controls[0], Px(14), Px(10), cardWidth) + Px(3); h = PlaceText(card.Controls[1], Px(14), h, cardWidth) + Px(10); card.SetBounds(0,y,innerWidth,h); y += h + Px(10); }
        y = PlaceText(consent, 0, y + Px(3), innerWidth) + Px(12);
        foreach (Control item in content.Controls) if (item is LinkLabel) y = PlaceText(item, 0, y, innerWidth) + Px(12);
        // A zero minimum width lets the scroller scroll only vertically, to the measured content
        // height.
        content.Size = new Size(innerWidth, y); scroller.AutoScrollMinSize = new Size(0,y);
      } finally { arranging = false; }
    }
  }
}
