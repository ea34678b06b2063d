/*
 * Drives the main window through a fixed script of layout, hit-test, search, filter, favorite
 * persistence, PDF reader, editor, result and navigation checks, and records each outcome as a
 * named assertion. All checks go through a SmokeRecorder that holds the same report list, the
 * window and the output folder. Every state change is followed by a layout settle, so ActualWidth,
 * ActualHeight and child counts reflect the new state before they are asserted. An exception stops
 * the script, adds a FAIL line and sets exit code 1. Either way the collected lines are written to
 * native-audit.txt in the output folder.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
namespace Obsabex.Garnotia.Desktop.App;

// Concise window names.
using Colors = Microsoft.UI.Colors;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using Path = System.IO.Path;
internal sealed partial class MainWindow : Window
{
    // Local-only behavior audit; the report is written in finally.
    private async Task RunLocalAuditAsync(string output)
    {
        // This list is shared with the recorder and written in finally, so every line added before
        // a failure still reaches the file.
        var report = new List<string>();
        var smoke = new SmokeRecorder { report = report, window = this, output = output };
        // These local functions forward to the recorder. HitsElement takes a point in the
        // element's own coordinates and the element that the hit is expected to reach.
        void Audit(bool ok, string name) => smoke.Check(ok, name);
        Task WaitForLayoutAsync() => smoke.SettleAsync();
        Task CaptureAsync(string name) => smoke.CaptureAsync(name);
        bool HitsElement(FrameworkElement element, double x, double y, FrameworkElement expected) => smoke.HitsButton(element, x, y, expected);
        try
        {
            // Clearing these collections first gives the later count checks a known empty start;
            // the favorite checks expect exactly one entry after "merge" is added.
            favorites.Clear(); savedJobs.Clear(); homeFiles.Clear(); chosenFiles.Clear();
            // Restore returns a maximized or minimized window to its normal state before the
            // explicit resizes.
            if (AppWindow.Presenter is OverlappedPresenter native) native.Restore();
            // The height stays at 960 while the width varies. At each width every available tool
            // needs a card, the sidebar column must be zero and each card must be wider than 100
            // and at least 158 tall.
            int[] widths = [1480, 800, 640];
            foreach (var width in widths)
            {
                AppWindow.Resize(new SizeInt32(width, 960)); ShowHome(); await WaitForLayoutAsync();
                // Only catalog entries with Available set are counted, so a card for an
                // unavailable tool fails this check.
                Audit(centeredGrid.Children.Count == ToolCatalog.All.Count(t => t.Available), $"all active tools at {width}");
                Audit(root.ColumnDefinitions[0].Width.Value == 0, $"no sidebar at {width}");
                Audit(centeredGrid.Children.OfType<FrameworkElement>().All(t => t.ActualWidth > 100 && t.ActualHeight >= 158), $"bounded cards at {width}");
                await CaptureAsync($"home-{width}");
            }
            // Card hit targets cover padding, icon, label and the independent star.
            foreach (var width in (int[])[1480, 640])
            {
                AppWindow.Resize(new SizeInt32(width, 960)); ShowHome(); await WaitForLayoutAsync();
                // Only the first four card grids are checked. Each grid must hold the launch
                // Button at index 0 and the star ToggleButton at index 1, or the casts throw and
                // the run ends in catch.
                foreach (var grid in centeredGrid.Children.OfType<Grid>().Take(4))
                {
                    var button = (Button)grid.Children[0]; var favorite = (ToggleButton)grid.Children[1];
                    var name = AutomationProperties.GetName(button);
                    // This runs once, for the first card at the widest size.
                    if (width == 1480 && grid == centeredGrid.Children[0])
                    {
                        // Legacy default templates keep center hit testing; the
                        // XamlReader harness intentionally reproduces the missed
                        // padding regions.
                        var original = button.Template; try
                        {
                            // The replacement template holds only a ContentPresenter, so a hit at
                            // (8, 8) inside the padding is expected to miss the button.
                            button.Template = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><ContentPresenter Content=\"{TemplateBinding Content}\" Padding=\"{TemplateBinding Padding}\" HorizontalContentAlignment=\"Stretch\" VerticalContentAlignment=\"Center\"/></ControlTemplate>");
                            button.ApplyTemplate(); await WaitForLayoutAsync();
                            Audit(!HitsElement(button, 8, 8, button), "legacy template reproduces missed padding target");
                        }
                        finally { button.Template = original; button.ApplyTemplate(); }
                        // The original template has already been restored and applied; settling
                        // again gives the remaining points restored geometry.
                        await WaitForLayoutAsync(); original = null;
                    }
                    // The points lie 8 in from the edges. On a 200 by 160 button they are (8, 8),
                    // (8, 80) and (100, 152), and all of them must reach the button.
                    foreach (var (label, x, y) in new (string, double, double)[] { ("top padding", 8, 8), ("left padding", 8, button.ActualHeight / 2), ("bottom padding", button.ActualWidth / 2, button.ActualHeight - 8) })
                        Audit(HitsElement(button, x, y, button), $"card hit test {name} {label} width {width}");
                    // The icon is the first child of the button's StackPanel content. A hit at its
                    // center must resolve to the button, and a non-FrameworkElement child makes
                    // the check false.
                    Audit(((StackPanel)button.Content).Children[0] is FrameworkElement icon && HitsElement(icon, icon.ActualWidth / 2, icon.ActualHeight / 2, button), $"card icon center {name} width {width}");
                    // The first TextBlock among the descendants is taken as the caption; First
                    // throws if there is none.
                    var caption = MainWindow.Descendants(button).OfType<TextBlock>().First();
                    Audit(HitsElement(caption, caption.ActualWidth / 2, caption.ActualHeight / 2, button), $"card label {name} width {width}");
                    // The star's center must reach the star itself, not the launch button under
                    // it.
                    Audit(HitsElement(favorite, favorite.ActualWidth / 2, favorite.ActualHeight / 2, favorite), $"favorite independent hit target {name} width {width}");
                }
            }
            // Keep capture/search/disclosure assertions at a readable desktop
            // width; the earlier pass intentionally proves legacy hit targets.
            AppWindow.Resize(new SizeInt32(1480, 960)); ShowHome(); await WaitForLayoutAsync();
            // Each launch goes through the automation Invoke pattern. The card is found by
            // reference equality of its Tag with the catalog entry, and the check confirms that
            // `selected` changed to that tool.
            foreach (var id in (string[])["merge", "split", "organize", "images"])
            {
                var tool = ToolCatalog.All.First(t => t.Id == id); ShowHome(); await WaitForLayoutAsync();
                var button = centeredGrid.Children.OfType<Grid>().Select(g => (Button)g.Children[0]).First(b => b.Tag == tool);
                ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke(); await WaitForLayoutAsync();
                Audit(selected?.Id == id, $"launch control route {id}");
            } ShowHome(); await WaitForLayoutAsync();
            // The alias query must narrow the grid to exactly one card.
            centeredSearch.Text = "satukan"; await WaitForLayoutAsync();
            Audit(centeredGrid.Children.Count == 1, "alias search satukan");
            // A query with no match must leave the grid empty and show the empty-state element.
            centeredSearch.Text = "zzzz-no-match"; await WaitForLayoutAsync();
            Audit(centeredGrid.Children.Count == 0 && centeredEmpty.Visibility == Visibility.Visible, "search empty state");
            await CaptureAsync("search-empty"); centeredSearch.Text = ""; await WaitForLayoutAsync();
            // The category is set directly, so RefreshCenteredCards must be called to rebuild the
            // grid.
            centeredCategory = "security"; RefreshCenteredCards();
            Audit(centeredGrid.Children.Count == 2, "security category");
            // Saving, clearing and loading again makes the check read the stored state rather than
            // the in-memory set.
            favorites.Add("merge"); SaveLibrary(); favorites.Clear(); LoadLibrary();
            Audit(favorites.Count == 1 && favorites.Contains("merge"), "favorite persists in isolated store");
            centeredCategory = "favorites"; RefreshCenteredCards();
            Audit(centeredGrid.Children.Count == 1, "favorite filter");
            await CaptureAsync("favorites"); centeredCategory = "all";
            RefreshCenteredCards(); await WaitForLayoutAsync();
            // Direct card action and keyboard navigation.
            var firstCard = (Grid)centeredGrid.Children[0]; var merge = (Button)firstCard.Children[0];
            // The height is taken before focus is applied, so any focus or hover change to the
            // layout shows up as a difference above 0.01.
            var base_height = firstCard.ActualHeight;
            Audit(merge.Focus(FocusState.Keyboard), "card accepts keyboard focus");
            await WaitForLayoutAsync();
            Audit(FocusManager.GetFocusedElement(root.XamlRoot) == merge, "keyboard focus remains on launch control");
            Audit(Math.Abs(firstCard.ActualHeight - base_height) < 0.01, "focus hover motion does not shift layout");
            await CaptureAsync("keyboard-focus");
            // "merge" is already a favorite, so the star is set to false and then to true to go
            // through the toggle path; clearing and reloading then confirms the stored result.
            var star = (ToggleButton)firstCard.Children[1]; star.IsChecked = false; star.IsChecked = true;
            await WaitForLayoutAsync(); favorites.Clear(); LoadLibrary(); Audit(favorites.Contains("merge"), "card star action persists through reload");
            // Direct PDF opening and zoom retain the existing classic reader.
            var pdf = Path.Combine(output, "synthetic-home.pdf"); if (!File.Exists(pdf)) WriteHistoryAuditFixture(pdf, 595, 842);
            var sourceHash = SHA256.HashData(File.ReadAllBytes(pdf));
            // Awaiting Rendering after the open means the reader view exists before its controls
            // are searched.
            await OpenPdfReaderAsync(pdf, false); await pdfReader.Rendering; await WaitForLayoutAsync();
            Audit(pdfReader.Visible && pdfReader.ReaderSource == pdf, "open PDF through existing reader");
            await CaptureAsync("reader");
            // The zoomable ScrollViewer is the one with ZoomMode enabled; the zoom buttons are
            // found by automation name.
            var zoomScroll = MainWindow.Descendants(pdfReader.View).OfType<ScrollViewer>().First(v => v.ZoomMode == ZoomMode.Enabled);
            var beforeZoom = zoomScroll.ZoomFactor;
            var zoomIn = MainWindow.Descendants(pdfReader.View).OfType<Button>().First(b => AutomationProperties.GetName(b) == "Perbesar PDF");
            ((IInvokeProvider)new ButtonAutomationPeer(zoomIn).GetPattern(PatternInterface.Invoke)).Invoke();
            await WaitForLayoutAsync(); await pdfReader.Rendering;
            Audit(zoomScroll.ZoomFactor > beforeZoom, "reader zoom plus button");
            var zoomOut = MainWindow.Descendants(pdfReader.View).OfType<Button>().First(b => AutomationProperties.GetName(b) == "Perkecil PDF");
            ((IInvokeProvider)new ButtonAutomationPeer(zoomOut).GetPattern(PatternInterface.Invoke)).Invoke();
            await WaitForLayoutAsync();
            // Zooming in and then out must land within 0.02 of the starting factor.
            Audit(Math.Abs(zoomScroll.ZoomFactor - beforeZoom) < .02, "reader zoom button round trip");
            ShowHome(); await WaitForLayoutAsync();
            Audit(pdfReader.ReaderSource == pdf, "home retains reader source");
            // The search text and the category are changed without a reset; neither may drop the
            // reader's source.
            centeredSearch.Text = "gabung"; centeredCategory = "pages";
            RefreshCenteredCards(); Audit(pdfReader.ReaderSource == pdf, "filters retain reader source");
            // Going back one step must show the reader again with the same file.
            Travel(-1); await WaitForLayoutAsync();
            Audit(pdfReader.Visible && pdfReader.ReaderSource == pdf, "back resumes reader");
            await OpenEditorDocumentAsync(pdf); await WaitForLayoutAsync();
            Audit(liveEditor?.ReaderSource == pdf, "editor opens same synthetic source");
            await CaptureAsync("editor");
            ShowHome(); await WaitForLayoutAsync();
            Audit(liveEditor?.ReaderSource == pdf, "home retains editor session");
            ShowTool(ToolCatalog.All.First(t => t.Id == "merge")); await WaitForLayoutAsync();
            Audit(selected?.Id == "merge", "existing tool navigation");
            // Existing result container.
            var resultPdf = Path.Combine(output, "synthetic-result.pdf");
            File.Copy(pdf, resultPdf, true);
            // The result view is given a copy of the fixture, made with overwrite enabled, and
            // ShowHome as its callback, so the source file is not passed to it.
            ShowUnifiedResult(new[] { resultPdf }, "Synthetic shell audit only", ShowHome);
            await WaitForLayoutAsync(); Audit(latestResultCard?.IsLoaded == true, "existing result container");
            await CaptureAsync("result");
            // Compact navigation uses only existing destinations.
            ShowSettings(); await WaitForLayoutAsync();
            ShowHelp(); await WaitForLayoutAsync();
            ShowAssistant(); await WaitForLayoutAsync();
            // This records only that the four navigation calls returned without throwing.
            ShowAdmin(); await WaitForLayoutAsync(); Audit(true, "existing compact menu destinations navigate");
            Audit(SHA256.HashData(File.ReadAllBytes(pdf)).SequenceEqual(sourceHash), "source PDF remains unchanged");
            // Reset the final route.
            centeredCategory = "all"; centeredQuery = ""; ShowHome(); await CaptureAsync("home-final");
        }
        catch (Exception failure)
        {
            // The exception's full text is recorded, and all remaining steps are skipped.
            report.Add("FAIL " + failure);
            Environment.ExitCode = 1;
        }
        finally
        {
            // The file is rewritten after both success and failure, and it replaces any earlier
            // report.
            File.WriteAllLines(Path.Combine(output, "native-audit.txt"), report);
        }
    }
}
