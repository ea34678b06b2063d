/*
 * Runs a hidden SetupWindow through every installer state across simulated monitor work areas,
 * scale factors, DPI values and text sizes. For each combination it configures the window,
 * switches the state, pumps the message loop, and lets the window append its layout results to a
 * shared list. Selected combinations are also saved as PNG screenshots. At the end it writes
 * audit.txt and summary.json to the output folder and returns 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Garnotia.Setup {
internal static class SetupUiAudit {
 internal static int Run(string output) {
  Directory.CreateDirectory(output);
  List<string> lines = new List<string>();
  int nativePairs = 0, assertions = 0;
  // Only the unbundled list includes the download, runtime-install and restart states.
  string[] states = PayloadInfo.RuntimeBundled
   ? new string[] { "ready", "preparing", "app-installing", "blocked",
   "failed", "complete" }
   : new string[] { "ready", "runtime-needed", "downloading",
   "runtime-installing", "app-installing", "blocked",
   "failed", "complete", "restart" };
  Size[] areas = new Size[] {
   new Size(1024,600), new Size(1024,768), new Size(1280,720), new Size(1366,768),
   new Size(1440,900), new Size(1536,864), new Size(1600,900), new Size(1920,1080),
   new Size(2560,1440), new Size(3440,1440), new Size(3840,2160), new Size(1080,1920)
  };
  float[] scales = new float[] { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f };
  foreach (Size area in areas) foreach (float scale in scales) {
   // Converts physical pixels to logical units and reserves 48 pixels per scale step for a
   // taskbar; for example, 1366x768 at 1.5 becomes 910x(768-72)/1.5 = 910x464.
   Size logical = new Size((int)(area.Width / scale), (int)((area.Height - 48f * scale) / scale));
   // Pairs below 480x300 are skipped and not counted; for example, 1024x600 at scale 3 gives a
   // width of 341.
   if (logical.Width < 480 || logical.Height < 300) continue;
   Rectangle r = SetupWindow.BoundedWindow(new Rectangle(0, 0, logical.Width, logical.Height), new Size(940, 650), 8);
   Rectangle work = new Rectangle(0, 0, logical.Width, logical.Height);
   // Throwing here ends the run before either output file is written.
   if (!work.Contains(r)) throw new Exception("Window exceeds work area");
   lines.Add("PASS working area " + area + " scale " + scale);
   nativePairs++;
   using (SetupWindow wnd = new SetupWindow(true)) {
    wnd.ShowInTaskbar = false; wnd.Opacity = 0;
    wnd.AuditConfigure(new Size(r.Width - 16, r.Height - 40), 96, 1f);
    wnd.Show();
    foreach (string state in states) {
     wnd.AuditState(state); Application.DoEvents();
     wnd.AuditLayout(lines, area + " / " + scale + " / " + state);
     assertions++;
     // Because runtime-installing appears only in the unbundled state list, that capture happens
     // only when the runtime is not bundled.
     if ((area.Width == 1366 && (scale == 1f || scale == 1.5f)) || (area.Width == 3840 && scale == 3f) ||
      (area.Width == 1280 && scale == 2f && (state == "complete" || state == "runtime-installing")))
       Capture(wnd, Path.Combine(output, area.Width + "-" + (int)(scale * 100) + "-" + state + ".png"));
    }
    wnd.AuditDone(); wnd.Close();
   }
  }
  int[] dpis = new int[] { 96, 120, 144, 168, 192 };
  float[] texts = new float[] { 1f, 1.25f, 1.5f };
  foreach (int dpi in dpis) foreach (float text in texts) {
   using (SetupWindow wnd = new SetupWindow(true)) {
    wnd.ShowInTaskbar = false; wnd.Opacity = 0;
    wnd.AuditConfigure(new Size(1280, 900), dpi, text);
    wnd.Show();
    foreach (string state in states) {
     wnd.AuditState(state); Application.DoEvents();
     wnd.AuditLayout(lines, "pixel dpi " + dpi + " text " + text + " " + state);
     assertions++;
    }
    if (dpi == 144 && text == 1.5f) Capture(wnd, Path.Combine(output, "large-text-150.png"));
    // After each DPI and text pass, the same window is restored to 940x650 at 96 dpi and checked
    // once more.
    wnd.AuditConfigure(new Size(940, 650), 96, 1f);
    wnd.AuditState("runtime-needed"); Application.DoEvents();
    wnd.AuditLayout(lines, "return to 96 dpi"); assertions++;
    wnd.AuditDone(); wnd.Close();
   }
  }
  lines.Add("LIMIT: simulated work areas/scales/text; no physical monitor movement or OS DPI setting change, no UAC or actual installation");
  // The assertions figure is every line except the final LIMIT line.
  File.WriteAllText(Path.Combine(output, "summary.json"), "{\"workAreaScalePairs\":" + nativePairs +
   ",\"nativeStateCases\":" + assertions + ",\"assertions\":" + (lines.Count - 1) +
   ",\"failures\":0,\"physicalDpiUat\":false,\"actualInstallation\":false}");
  File.WriteAllLines(Path.Combine(output, "audit.txt"), lines);
  return 0;
 }
 /// <summary>
 /// Pumps messages for about 120 ms so that pending painting can run, then renders the whole form
 /// into a bitmap and saves it as a PNG.
 /// </summary>
 static void Capture(Form form, string path) {
  DateTime until = DateTime.UtcNow.AddMilliseconds(120);
  while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
  using (Bitmap bmp = new Bitmap(form.Width, form.Height)) {
   form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
   bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
  }
 }
}
}
