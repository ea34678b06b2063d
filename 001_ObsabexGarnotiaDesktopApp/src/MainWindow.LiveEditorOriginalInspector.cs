/*
 * Helpers nested in LiveEditor support automated checks, coordinate scaling and the inspector for
 * original text runs, plus opening a PDF pasted from the clipboard. The check helpers poll the
 * editor's Working, page and scroll state with fixed delays, then report through a pass/fail
 * callback. OriginalInspector ties its controls to one run, tracks the editor's property
 * generation so stale handlers do nothing, mirrors edits into the shared originalInlineDraft, and
 * commits through the editor's apply methods.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using Obsabex.Garnotia.LocalPdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class LiveEditor
    {
        internal sealed partial class HistoryWaitScope
        {
            public LiveEditor editor;
            public Action<bool, string> check;

            /// <summary>
            /// Polls at most 100 times at 50 ms, about five seconds, then hands the final idle
            /// state to check, which decides what a timeout does.
            /// </summary>
            internal async Task WaitForHistoryAsync()
            {
                for (int i = 0; i < 100 && editor.Working; i++)
                {
                    await Task.Delay(50);
                }

                check(!editor.Working, "editor history transaction completed before next action");
            }
        }

        internal sealed class ScrollCheck
        {
            public LiveEditor editor;
            public List<string> report;

            /// <summary>
            /// A failure throws with the editor's notice text appended, so the error carries the
            /// last status shown; a success appends a PASS line to report.
            /// </summary>
            internal void Check(bool ok, string message)
            {
                if (!ok) throw new InvalidOperationException(message + " | " + editor.notice.Text);
                report.Add("PASS " + message);
            }

            /// <summary>
            /// Waits before each test, so it always takes at least 100 ms, and gives up after 150
            /// polls, about fifteen seconds. The page must match, no work may be running, and
            /// neither the scroll flag nor the scroll timer may be active.
            /// </summary>
            internal async Task WaitForPageAsync(int expected)
            {
                for (int i = 0; i < 150; i++)
                {
                    await Task.Delay(100);
                    if (editor.page == expected && !editor.Working && !editor.scrollingEditor && !editor.editorScrollTimer.IsEnabled)
                    {
                        return;
                    }
                }

                Check(false, "scroll settled on page " + expected);
            }
        }

        internal sealed class MarkScale
        {
            public double width;
            public EditorMark mark;
            public double height;
            /// <summary>
            /// Maps a point from the mark's own size into width by height: a 200x100 mark scaled to
            /// 400x50 turns (50, 20) into (100, 10).
            /// </summary>
            internal EditorPoint Scale(EditorPoint p) => new(p.X * width / mark.Width, p.Y * height / mark.Height);
        }

        internal sealed class OriginalInspector
        {
            public LiveEditor editor;
            /// <summary>
            /// Snapshot of editor.propertyGeneration at build time; handlers compare it so an
            /// inspector replaced by BuildProperties ignores late events.
            /// </summary>
            public int generation;
            public ComboBox list;
            public EditorTextRun run;
            public ComboBox fontChoice;
            public string[] fontChoices;
            public TextBox text;
            public CheckBox fitText;

            internal bool IsSelectedRun(EditorTextRun r) => r.Id == editor.originalId;

            internal async void OnRunSelected(object _, SelectionChangedEventArgs a)
            {
                // Ignores selection changes made while busy, during programmatic updates, from a
                // stale inspector, or when nothing is selected.
                if (editor.Working || editor.updating || generation != editor.propertyGeneration || list.SelectedIndex < 0)
                {
                    return;
                }

                // The id is read before the await, so it matches the list entry selected when the
                // event fired.
                int id = editor.originalRuns[list.SelectedIndex].Id;
                // Switches runs only if the pending inline edit commits; otherwise the current run
                // stays selected.
                if (await editor.CommitOriginalInlineAsync())
                {
                    editor.originalId = id;
                    editor.BuildProperties();
                    editor.Refresh(false);
                }
            }

            internal bool IsCurrentRun(EditorTextRun r) => r.Id == editor.originalId;
            internal bool IsReplacementForRun(EditorMark m) => m.Kind == "replace-text" && m.Page == editor.page && m.SourceId == run.Id;
            /// <summary>
            /// Index 0 means no font override and yields an empty string; other indices read
            /// fontChoices, so both lists must stay aligned.
            /// </summary>
            internal string SelectedFont() => fontChoice.SelectedIndex > 0 ? fontChoices[fontChoice.SelectedIndex] : "";
            internal void UpdateDraft()
            {
                LiveEditor.OriginalInlineDraft draft;
                // Skips programmatic updates, stale inspectors, a missing draft, and drafts that
                // belong to another run.
                if (editor.updating || generation != editor.propertyGeneration || (draft = editor.originalInlineDraft) == null || draft.Run.Id != run.Id)
                {
                    return;
                }

                // Copies the draft record with the inspector's values; Fit counts only while the
                // checkbox is enabled, meaning a font is chosen.
                editor.originalInlineDraft = draft with
                {
                    Text = text.Text,
                    Font = SelectedFont(),
                    Fit = fitText.IsEnabled && fitText.IsChecked == true
                };
                if (editor.inlineOriginalRun != null && editor.inlineText != null)
                {
                    // Writes only when the text differs, avoiding a redundant change to the inline
                    // editor's text.
                    if (editor.inlineText.Text != text.Text) editor.inlineText.Text = text.Text;
                    editor.ApplyInlineOriginalFont(SelectedFont());
                }
                editor.Refresh(false);
            }
            internal void OnFontChanged(object a, SelectionChangedEventArgs b)
            {
                if (generation != editor.propertyGeneration) return;
                // Text fitting is offered only when an explicit font is picked.
                fitText.IsEnabled = fontChoice.SelectedIndex > 0;
                UpdateDraft();
            }
            internal void OnTextChanged(object a, TextChangedEventArgs b) => UpdateDraft();
            internal void OnFitChecked(object a, RoutedEventArgs b) => UpdateDraft();
            internal void OnFitUnchecked(object a, RoutedEventArgs b) => UpdateDraft();
            internal async void OnTextKeyDown(object _, KeyRoutedEventArgs e)
            {
                if (e.Key == VirtualKey.Enter && !editor.Working)
                {
                    // Marks Enter as handled so the TextBox does not process it too.
                    e.Handled = true;
                    await editor.ApplyOriginalFromInspectorAsync(run, text.Text, SelectedFont(), fitText.IsEnabled && fitText.IsChecked == true);
                }
            }

            internal async void OnApplyClick(object _, RoutedEventArgs a)
            {
                await editor.ApplyOriginalFromInspectorAsync(run, text.Text, SelectedFont(), fitText.IsEnabled && fitText.IsChecked == true);
            }

            internal async void OnResetClick(object _, RoutedEventArgs a)
            {
                // Drops the inline draft first, then reapplies the run's own text with no font and
                // no fitting.
                editor.CancelOriginalInline();
                await editor.ApplyOriginalTextAsync(run, run.Text, "", false);
            }
        }

        internal async Task OpenFromClipboardAsync(IEnumerable<IStorageItem> items)
        {
            // Only StorageFile items count, so folders are ignored; anything but exactly one file
            // is rejected with a notice.
            StorageFile[] files = items.OfType<StorageFile>().ToArray();
            if (files.Length != 1)
            {
                notice.Text = "Editor menerima satu PDF. Pilih satu dokumen.";
                return;
            }

            // Compares paths without regard to case, matching Windows path rules.
            if (string.Equals(path, files[0].Path, StringComparison.OrdinalIgnoreCase))
            {
                notice.Text = "Dokumen ini sudah terbuka di editor.";
                return;
            }

            // A confirmation is shown when a document is open and Dirty is false.
            if (path != null && !Dirty)
            {
                // messageOpen stays set while the dialog is up; the finally block clears it on
                // cancel or exception.
                owner.messageOpen = true;
                try
                {
                    ContentDialogResult choice = await new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        XamlRoot = View.XamlRoot,
                        Title = "Ganti dokumen?",
                        Content = "Buka PDF dari clipboard? File asli dan hasil sebelumnya tetap tersimpan.",
                        PrimaryButtonText = "Ganti dokumen",
                        CloseButtonText = "Batal",
                        DefaultButton = ContentDialogButton.Close
                    }.ShowAsync();
                    // Any result other than the primary button leaves the current document open.
                    if (choice != ContentDialogResult.Primary)
                    {
                        return;
                    }
                }
                finally
                {
                    owner.messageOpen = false;
                }
            }

            await OpenAsync(files[0].Path);
        }
    }
}
