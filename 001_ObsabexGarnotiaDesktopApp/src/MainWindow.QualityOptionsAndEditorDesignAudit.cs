/*
 * Partial MainWindow code that builds the single-choice quality selector and its hint texts,
 * supplies a JPEG quality property set for bitmap encoders, and adds the default-PDF-opener
 * settings row. It also runs a scripted audit of the PDF editor design preview. The audit resizes
 * the window, invokes each tool-mode button through UI Automation, and writes PASS/FAIL lines plus
 * PNG screenshots to an "editor-design-audit" folder beside the executable.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    internal async Task AuditOriginalFontCompatibilityAsync(string source)
    {
        // The live editor is made visible before the audit call is passed on to it.
        ShowLiveEditor(true);
        await liveEditor.AuditOriginalFontCompatibilityAsync(source);
    }

    /// <summary>
    /// Returns a panel of toggle buttons that behave like radio buttons and write the chosen key
    /// into outputQuality. Every button is also added to editable.
    /// </summary>
    private StackPanel BuildQualityOptions(bool allowOriginal)
    {
        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(Copy(allowOriginal ? "Kualitas gambar dalam PDF" : "Kualitas JPG", 14));
        var options = new ResponsiveWrapPanel { Spacing = 0 };
        var choices = new List<ToggleButton>();
        // Setting IsChecked from code raises Checked and Unchecked again. While this shared flag
        // is true, those handlers do nothing, so the handlers cannot trigger each other in a loop.
        var updating = false;
        foreach (var (key, label) in new[] { ("low", "Rendah"), ("medium", "Sedang"), ("high", "Tinggi") })
        {
            // A button starts checked only if outputQuality already equals its key. If it matches
            // none of the keys, no preset starts checked.
            var button = new ToggleButton { Content = label, IsChecked = outputQuality == key, MinWidth = 80, Padding = new(10), CornerRadius = new(0) };
            AutomationProperties.SetName(button, $"Kualitas {label}");
            // Click and Checked both enforce a single selection: the clicked button stays checked
            // and all others are cleared.
            button.Click += (_, _) => { if (!updating) { updating = true; foreach (var choice in choices) choice.IsChecked = choice == button; outputQuality = key; updating = false; } };
            button.Checked += (_, _) => { if (!updating) { outputQuality = key; updating = true; foreach (var choice in choices) if (choice != button) choice.IsChecked = false; updating = false; } };
            // If the user clicks the only checked button, every button would end up unchecked.
            // This re-checks it, so some preset always stays selected.
            button.Unchecked += (_, _) => { if (!updating && choices.All(choice => choice.IsChecked != true)) { outputQuality = key; button.IsChecked = true; } };
            choices.Add(button);
            options.Children.Add(button);
            editable.Add(button);
        }
        root.Children.Add(options);
        if (allowOriginal)
        {
            // This button is shown only when allowOriginal is true, and it selects the key
            // "original". It joins the same choices list, so it takes part in the mutual exclusion
            // with the presets.
            var original = new ToggleButton { Content = "Asli · tanpa encoding ulang", IsChecked = outputQuality == "original" };
            original.Click += (_, _) => { if (!updating) { updating = true; foreach (var choice in choices) choice.IsChecked = choice == original; outputQuality = "original"; updating = false; } };
            original.Checked += (_, _) => { if (!updating) { outputQuality = "original"; updating = true; foreach (var choice in choices) choice.IsChecked = choice == original; updating = false; } };
            original.Unchecked += (_, _) => { if (!updating && choices.All(choice => choice.IsChecked != true)) { outputQuality = "high"; original.IsChecked = false; } };
            choices.Add(original);
            root.Children.Add(original);
            editable.Add(original);
        }
        root.Children.Add(Copy("Rendah: ukuran cenderung kecil, detail berkurang. Tinggi: detail lebih banyak, ukuran cenderung besar. Ukuran akhir bergantung isi.", 12));
        if (allowOriginal) root.Children.Add(Copy("Preset mengubah gambar menjadi JPG dengan latar putih; transparansi diratakan. Pilih Asli untuk mempertahankannya.", 12));
        else root.Children.Add(Copy("PDF sumber tetap asli. JPG adalah gambar tanpa teks yang dapat dipilih, tautan, atau formulir.", 12));
        return root;
    }

    /// <summary>
    /// Wraps the quality in the encoder option "ImageQuality" as a Single. The WinRT JPEG encoder
    /// expects a value from 0.0 to 1.0.
    /// </summary>
    private static BitmapPropertySet JpegOptions(float quality) => new() { { "ImageQuality", new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) } };

    private void AddPdfDefaultSetting(Action<string, string, string, FrameworkElement?> row, StackPanel content)
    {
        // In portable mode no file association is offered, so the method returns before any status
        // text is created.
        if (PortableProfile.IsPortable)
        {
            row("\uE8A5", "Pembuka PDF default", "Mode portable tidak mendaftarkan asosiasi file Windows.", Copy("Tidak tersedia", 13));
            return;
        }
        row("\uE8A5", "Pembuka PDF default", "Buka file .pdf dari File Explorer langsung di Pembaca PDF GARNOTIA. Pilihan default dikonfirmasi melalui Windows.",
            ActionButton("Jadikan default", async () => await ConfigurePdfDefaultAsync(), "Jadikan OBSABEX GARNOTIA pembuka PDF default"));
        pdfDefaultStatus = Copy(PdfAssociation.Status(), 12);
        AutomationProperties.SetLiveSetting(pdfDefaultStatus, AutomationLiveSetting.Polite);
        content.Children.Add(pdfDefaultStatus);
        // The settings content may be rebuilt many times, but RefreshPdfDefaultStatus is
        // subscribed to Activated only once.
        if (pdfDefaultRefreshAttached) return;
        Activated += RefreshPdfDefaultStatus;
        pdfDefaultRefreshAttached = true;
    }

    /// <summary>
    /// The report is written in the finally block, so audit.txt exists even after an exception. An
    /// exception is recorded as a FAIL line and sets the process exit code to 1.
    /// </summary>
    internal async Task AuditEditorDesignAsync()
    {
        string output = Path.Combine(AppContext.BaseDirectory, "editor-design-audit");
        Directory.CreateDirectory(output);
        List<string> report = [];
        try
        {
            AppWindow.Resize(new(1600, 1000));
            ShowPdfEditorDesignPreview();
            await YieldForAuditAsync();
            Check(editorSave is { IsEnabled: false }, "save disabled, no false functional editor");
            Check(editorDesign!.Children.OfType<InfoBar>().Any(bar => bar.IsOpen && bar.Title.Contains("Pratinjau", StringComparison.Ordinal)), "design-only screen remains explicitly labelled");
            Check(editorModeButtons.Count == 6, "six explicit tool modes");
            // Each mode is invoked through its automation Invoke pattern, as assistive technology
            // would do it. After invoking, the first TextBlock of the properties panel must show
            // that mode's key, and the button must be at least 44 pixels tall.
            foreach (string mode in editorModeButtons.Keys)
            {
                var peer = new ButtonAutomationPeer(editorModeButtons[mode]);
                ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
                await YieldForAuditAsync(); Check(editorProperties!.Children.OfType<TextBlock>().First().Text == mode, "context panel " + mode);
                Check(editorModeButtons[mode].ActualHeight >= 44, "action target " + mode);
                // Screenshot names use the mode's position in the key order, for example mode-0
                // through mode-5 for six modes.
                await ShotAsync("mode-" + Array.IndexOf(editorModeButtons.Keys.ToArray(), mode));
            }
            // At 1024 by 800 the design area must still be wider than 800 pixels.
            AppWindow.Resize(new(1024, 800)); await ShotAsync("compact"); Check(editorDesign!.ActualWidth > 800, "compact sidebar leaves usable workspace");
            report.Add("NOT_RUN real PDF editing, original text, export, failure/cancel, engine security admission, full responsive drawer");
            report.Add("PARTIAL native design preview only; not a UI/UX functional pass");
        }
        catch (Exception ex) { report.Add("FAIL " + ex); Environment.ExitCode = 1; }
        finally { File.WriteAllLines(Path.Combine(output, "audit.txt"), report); }

        // Appends a result line instead of throwing, so one failed check does not stop the checks
        // after it.
        void Check(bool passed, string name) => report.Add((passed ? "PASS " : "FAIL ") + name);

        // A fixed 250 ms pause gives layout and rendering time to catch up after a resize or mode
        // switch.
        async Task YieldForAuditAsync() => await Task.Delay(250);

        async Task ShotAsync(string name)
        {
            // Captures the whole window Content as raw pixels. These are then written as Bgra8
            // premultiplied data, which is the format RenderTargetBitmap returns, and encoded as
            // PNG at 96 DPI.
            RenderTargetBitmap bitmap = new(); await bitmap.RenderAsync(Content); var pixels = await bitmap.GetPixelsAsync();
            using var stream = File.Create(Path.Combine(output, name + ".png")).AsRandomAccessStream();
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray()); await encoder.FlushAsync();
        }
    }
}
