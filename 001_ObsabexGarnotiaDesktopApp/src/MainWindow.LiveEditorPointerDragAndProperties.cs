/*
 * Runs the live editor's pointer gestures, rebuilds the sheet canvas and properties panel from the
 * marks list, and resets state when files are released. A press on a mark's box records chosen,
 * dragOrigin and a snapshot in dragging once pointer capture succeeds. Moved then writes moved or
 * resized copies of that snapshot into marks[chosen], Released commits them, and CancelGesture
 * puts the snapshot back. Shape drawing, object dragging and freehand strokes are tried in that
 * order by both pointer handlers. Most changes end in Refresh, which rebuilds every element on the
 * sheet and recomputes toolbar state.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI.Text;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow
{
	sealed partial class LiveEditor
	{
		/// <summary>
		/// A shape being drawn takes precedence, then a drag of the chosen mark, then a freehand
		/// stroke; with none active the event is left unhandled.
		/// </summary>
		void Moved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
		{
			if (drawingShape)
			{
				var shapeTarget = args.GetCurrentPoint(sheet).Position;
				UpdateShape(shapeTarget, KeyDown(VirtualKey.Shift));
				args.Handled = true;
				return;
			}
			var currentDrag = dragging;
			if (currentDrag is not null && chosen >= 0)
			{
				var movedTo = args.GetCurrentPoint(sheet).Position;
				// Dead zone for plain moves: while the mark still equals its press-time snapshot,
				// pointer travel under 4 screen pixels on both axes is ignored. At zoom 2, a 1.5
				// pt move is 3 px and does nothing. Once the mark has moved, the equality fails
				// and every move applies.
				if (resizeHandle is null && marks[chosen] == currentDrag && Math.Abs(movedTo.X - dragOrigin.X) * viewport.ZoomFactor < 4 && Math.Abs(movedTo.Y - dragOrigin.Y) * viewport.ZoomFactor < 4) return;
				// Offsets are added to the press-time snapshot rather than the current mark, so
				// deltas do not accumulate. Clamping keeps the box on the sheet: X 100, width 50,
				// sheet width 200, delta +80 gives Clamp(180, 0, 150) = 150. Resizing keeps
				// proportions for images or while Shift is held.
				var moved = resizeHandle is null ? currentDrag with
				{
					X = Math.Clamp(currentDrag.X + movedTo.X - dragOrigin.X, 0, sheet.Width - currentDrag.Width),
					Y = Math.Clamp(currentDrag.Y + movedTo.Y - dragOrigin.Y, 0, sheet.Height - currentDrag.Height)
				} : ResizeObject(currentDrag, resizeHandle, movedTo.X - dragOrigin.X, movedTo.Y - dragOrigin.Y, currentDrag.Kind == "image" || KeyDown(VirtualKey.Shift), sheet.Width, sheet.Height);
				marks[chosen] = moved;
				Refresh();
				args.Handled = true;
				return;
			}
			if (!drawing) return;
			var point = args.GetCurrentPoint(sheet).Position;
			UpdateFreehand(point);
			args.Handled = true;
		}

		/// <summary>
		/// Mirrors Moved, but also finishes the gesture and releases pointer capture. The final
		/// position is applied before FinishShape or FinishFreehand.
		/// </summary>
		void Released(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
		{
			if (drawingShape)
			{
				var shapeTarget = args.GetCurrentPoint(sheet).Position;
				UpdateShape(shapeTarget, KeyDown(VirtualKey.Shift));
				FinishShape();
				sheet.ReleasePointerCapture(args.Pointer);
				args.Handled = true;
				return;
			}
			var currentDrag = dragging;
			if (currentDrag is not null && chosen >= 0)
			{
				// The press-time snapshot is passed to CommitDrag. The panel is rebuilt afterwards
				// so its coordinate boxes show the new values.
				CommitDrag(currentDrag);
				sheet.ReleasePointerCapture(args.Pointer);
				BuildProperties();
				Refresh();
				args.Handled = true;
				return;
			}
			if (!drawing) return;
			var point = args.GetCurrentPoint(sheet).Position;
			UpdateFreehand(point);
			FinishFreehand();
			sheet.ReleasePointerCapture(args.Pointer);
			args.Handled = true;
		}

		/// <summary>
		/// Aborts any gesture: the chosen mark is restored from its press-time snapshot, and shape
		/// and stroke state are discarded.
		/// </summary>
		void CancelGesture()
		{
			drawingShape = false;
			shapePreview = null;
			if (dragging is { } restore && chosen >= 0) marks[chosen] = restore;
			dragging = null;
			resizeHandle = null;
			drawing = false;
			stroke.Clear();
			Refresh();
		}

		/// <summary>
		/// Passive mode draws the marks without a selection border, without hit testing, and
		/// without the overlays and toolbar updates that follow.
		/// </summary>
		void Refresh(bool passive = false)
		{
			editorZoom?.Sync(false);
			// While inline text editing is active, that element is kept on the sheet and
			// everything else is removed around it.
			if (passive || inlineText is null) sheet.Children.Clear();
			else foreach (var child in sheet.Children.Where(c => c != inlineText).ToArray()) sheet.Children.Remove(child);
			// Inserting the background at index 0 keeps it beneath every mark.
			sheet.Children.Insert(0, background);
			if (pdf is null)
			{
				var empty = HistoryText("Buka PDF atau tempel file dengan Ctrl+V", 20, true);
				Canvas.SetLeft(empty, 40); Canvas.SetTop(empty, 80); sheet.Children.Add(empty);
			}
			for (var i = 0; i < marks.Count; i++)
			{
				var m = marks[i];
				// replace-text marks are not drawn here, and the mark being edited inline is
				// skipped because the inline element stands in for it.
				if (m.Page != page || m.Kind == "replace-text") continue;
				if (!passive && inlineText is not null && inlineIndex == i) continue;
				// The loop variable is copied so each press handler refers to its own mark index.
				var index = i;
				// Color must be "#RRGGBB"; each two-character pair is parsed as hex, so "#FF8000"
				// gives 255, 128, 0.
				var color = new SolidColorBrush(ColorHelper.FromArgb(255, Convert.ToByte(m.Color.Substring(1,2), 16), Convert.ToByte(m.Color.Substring(3,2), 16), Convert.ToByte(m.Color.Substring(5,2), 16)));
				FrameworkElement preview = m.Kind switch
				{
					"text" => new TextBlock { Text = m.Text, FontFamily = new FontFamily("Arial"), FontSize = m.Size, Foreground = color, TextWrapping = TextWrapping.NoWrap },
					"ellipse" => new Ellipse { Stroke = color, StrokeThickness = m.Size },
					"line" => ShapeLine(m),
					"pen" => new Polyline { Points = new PointCollection(), Stroke = color, StrokeThickness = m.Size },
					"image" => new Image { Source = images[m.ImageIndex - 1].Source, Stretch = Stretch.Fill },
					_ => new Rectangle { Stroke = color, StrokeThickness = m.Size }
				};
				if (preview is Polyline polygon) foreach (var point in m.Points ?? []) polygon.Points.Add(new(point.X, point.Y));
				if (preview is Line line) { line.Stroke = color; line.StrokeThickness = m.Size; }
				// Polylines are wrapped in a Canvas, so the Canvas rather than the polyline
				// receives the box size.
				if (preview is Polyline polyline) { var canvas = new Canvas(); canvas.Children.Add(polyline); preview = canvas; }
				preview.Width = m.Width; preview.Height = m.Height; preview.IsHitTestVisible = false;
				// A transparent background makes the whole box respond to presses, not only the
				// drawn strokes.
				var box = new Grid { Width = m.Width, Height = m.Height, Background = new SolidColorBrush(Colors.Transparent) };
				box.Children.Add(preview);
				if (!passive && i == chosen) box.Children.Add(new Microsoft.UI.Xaml.Controls.Border { BorderBrush = Brush(8, 102, 232), BorderThickness = new(1), IsHitTestVisible = false });
				box.IsHitTestVisible = !passive;
				box.PointerPressed += (_, e) =>
				{
					// Presses count only in "Pilih" mode, when not Working, with the left button,
					// and not from touch.
					if ((mode != "Pilih" || Working || !e.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed) || e.Pointer.PointerDeviceType == PointerDeviceType.Touch) return;
					if (TextObjectPressed(index, e.GetCurrentPoint(sheet).Position, Environment.TickCount64)) { e.Handled = true; return; }
					EndInlineText();
					chosen = index; dragOrigin = e.GetCurrentPoint(sheet).Position; viewport.Focus(FocusState.Pointer); resizeHandle = null;
					// The drag snapshot is set only if capture succeeds, so Moved never drags
					// without captured input.
					if (sheet.CapturePointer(e.Pointer)) dragging = marks[index];
					BuildProperties(); Refresh(); e.Handled = true;
				};
				Canvas.SetLeft(box, m.X); Canvas.SetTop(box, m.Y); sheet.Children.Add(box);
			}
			if (passive) return;
			RefreshInactiveDrafts();
			// Resize handles appear only with no inline edit, a valid chosen mark on this page
			// that is not replace-text, and mode "Pilih".
			if (inlineText is null && chosen >= 0 && chosen < marks.Count && marks[chosen].Page == page && marks[chosen].Kind != "replace-text" && mode == "Pilih") AddResizeHandles(marks[chosen]);
			if (inlineText is not null && !sheet.Children.Contains(inlineText)) sheet.Children.Add(inlineText);
			// A z-index of 1000 keeps the inline editor above the marks and handles.
			if (inlineText is not null) Canvas.SetZIndex(inlineText, 1000);
			OriginalOverlays();
			DrawShapePreview();
			if (drawing)
			{
				var line = new Polyline { Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, Convert.ToByte(penColor[1..3], 16), Convert.ToByte(penColor[3..5], 16), Convert.ToByte(penColor[5..7], 16))), StrokeThickness = penSize, IsHitTestVisible = false };
				foreach (var point in stroke) line.Points.Add(point);
				sheet.Children.Add(line);
			}
			// Saving needs an open PDF, at least one mark or a changed draft, and no work in
			// progress.
			save.IsEnabled = pdf is not null && (marks.Count > 0 || originalInlineDraft?.Changed == true) && !Working;
			undo.IsEnabled = past.Count > 0 && !Working; redo.IsEnabled = future.Count > 0 && !Working;
			previous.IsEnabled = pdf is not null && page > 0 && !Working; next.IsEnabled = pdf is not null && page + 1 < pdf.PageCount && !Working;
			pageInput.IsEnabled = pdf is not null && !Working;
			foreach (var item in modes)
			{
				item.Value.IsEnabled = pageReady && !Working;
				// The active mode button gets the tinted background; the other buttons stay white.
				item.Value.Background = Brush(mode == item.Key ? 219 : 255, mode == item.Key ? 234 : 255, mode == item.Key ? 254 : 255);
				AutomationProperties.SetItemStatus(item.Value, mode == item.Key ? "Alat aktif" : "");
			}
			properties.IsHitTestVisible = !busy && !rendering;
			if (path is not null)
			{
				filename.Text = System.IO.Path.GetFileName(path) + (Dirty ? " · Belum disimpan" : lastResult is null ? " · Siap" : " · Tersimpan");
				ToolTipService.SetToolTip(filename, System.IO.Path.GetFileName(path));
			}
		}

		void BuildProperties()
		{
			// Each rebuild increments the generation and hands the new value to the handlers it
			// creates, tying them to this build. ReleaseFiles also increments it.
			int currentGeneration = ++propertyGeneration;
			void CoordinateBox(string label, double value, double minimum, double maximum, Func<Obsabex.Garnotia.LocalPdf.EditorMark, double, Obsabex.Garnotia.LocalPdf.EditorMark> apply) => AddNumber(currentGeneration, label, value, minimum, maximum, apply);
			if (mode == "Edit teks asli")
			{
				// updating stays true while controls are populated and is cleared on every return
				// path.
				updating = true; properties.Children.Clear(); OriginalProperties(); updating = false;
				return;
			}
			updating = true; properties.Children.Clear();
			properties.Children.Add(HistoryText(mode, 20, true));
			// Unlike Refresh, this list includes replace-text marks; labels are numbered by
			// position within the page.
			var pageObjects = Enumerable.Range(0, marks.Count).Where(i => marks[i].Page == page).ToArray();
			if (pageObjects.Length > 0)
			{
				var objectBox = new ComboBox { Header = "Objek pada halaman ini", HorizontalAlignment = HorizontalAlignment.Stretch };
				objectBox.ItemsSource = pageObjects.Select((index, number) => ObjectLabel(index, number)).ToArray();
				// IndexOf returns -1 when the chosen mark is not on this page, so the box shows no
				// selection.
				objectBox.SelectedIndex = Array.IndexOf(pageObjects, chosen);
				objectBox.SelectionChanged += ObjectHandler(currentGeneration, pageObjects, objectBox);
				properties.Children.Add(objectBox);
			}
			if (chosen < 0 || chosen >= marks.Count)
			{
				properties.Children.Add(HistoryText(mode == "Pilih" ? "Klik objek, lalu tarik pegangan untuk mengubah ukuran. Delete: hapus · panah: geser · Shift+panah: 10 pt · Ctrl+D: duplikasi. Gunakan Edit teks asli untuk tulisan sumber." : mode == "Gambar bebas" ? "Tekan dan geser pada halaman untuk membuat coretan." : mode == "Bentuk" ? "Klik-tahan lalu tarik pada halaman untuk menggambar. Lepaskan untuk selesai. Shift: persegi atau lingkaran sempurna. Esc: batal." : "Klik halaman untuk menempatkan objek, lalu atur di panel ini.", 13, false, true));
				if (mode == "Bentuk")
				{
					var types = new ComboBox { Header = "Bentuk", ItemsSource = new[] { "Kotak", "Lingkaran", "Garis" }, SelectedIndex = shape == "ellipse" ? 1 : shape == "line" ? 2 : 0 };
					types.SelectionChanged += ShapeHandler(types);
					properties.Children.Add(types);
				}
				if (mode == "Gambar bebas") FreehandProperties(currentGeneration);
				updating = false;
				return;
			}
			var selected = marks[chosen];
			if (selected.Kind == "text")
			{
				var edit = HistoryButton("editor-text", "Ketik langsung di halaman", true);
				var index = chosen;
				edit.Click += EditTextHandler(index);
				properties.Children.Add(edit);
				var text = new TextBox { Header = "Teks tambahan · Arial", Text = selected.Text, MaxLength = 200 };
				text.TextChanged += TextHandler(currentGeneration, text);
				properties.Children.Add(text);
				properties.Children.Add(HistoryText("Satu baris, huruf Latin dasar. Bukan pengganti teks asli.", 12, false, true));
			}
			// Upper bounds keep the mark on the sheet: on a 612 pt sheet, a mark at X 100 can be
			// at most 512 pt wide.
			CoordinateBox("Kiri (pt)", selected.X, 0, sheet.Width - selected.Width, (m, value) => m with { X = value });
			CoordinateBox("Atas (pt)", selected.Y, 0, sheet.Height - selected.Height, (m, value) => m with { Y = value });
			// Pen marks get no width or height boxes.
			if (selected.Kind != "pen") { CoordinateBox("Lebar (pt)", selected.Width, 1, sheet.Width - selected.X, (m, value) => m with { Width = value }); CoordinateBox("Tinggi (pt)", selected.Height, 1, sheet.Height - selected.Y, (m, value) => m with { Height = value }); }
			if (selected.Kind != "image") CoordinateBox(selected.Kind == "text" ? "Ukuran teks (pt)" : "Ketebalan (pt)", selected.Size, 1, 72, (m, value) => m with { Size = value });
			// SelectedIndex is the color's position in PenColors, or -1 if the color is not
			// listed. For images the box is built but not added.
			var colors = new ComboBox { Header = "Warna", ItemsSource = new[] { "Hitam", "Biru", "Merah", "Hijau", "Jingga", "Ungu" }, SelectedIndex = Array.IndexOf(PenColors, selected.Color) };
			colors.SelectionChanged += ColorHandler(currentGeneration, colors);
			if (selected.Kind != "image") properties.Children.Add(colors);
			var delete = HistoryButton("x", "Hapus · Delete", true);
			delete.Click += (_, __) => DeleteSelected();
			properties.Children.Add(delete);
			var copy = HistoryButton("file-text", "Duplikasi objek", true);
			copy.Click += (_, __) => DuplicateSelected();
			properties.Children.Add(copy);
			updating = false;
		}

		/// <summary>
		/// Invalidates handlers tied to the previous property build, stops pending scroll work, and
		/// clears the selection, inline and original-text state, marks and undo/redo history.
		/// </summary>
		internal void ReleaseFiles()
		{
			propertyGeneration++;
			chosen = -1;
			editorScrollTimer.Stop();
			editorScrollPending = false;
			editorZoomIntermediate = false;
			editorRetainedRange = (-1, -1);
			editorObservedZoom = viewport.ZoomFactor;
			// Image sources are cleared before the image streams are disposed below.
			foreach (var image in editorImages) image.Source = null;
			originalInlineDraft = null;
			EndInlineText();
			lastTextTarget = null;
			ClearOriginalPreview();
			originalRuns = [];
			originalId = -1;
			// The source lock is disposed and dropped so it is not held after release.
			sourceLock?.Dispose();
			sourceLock = null;
			marks.Clear(); past.Clear(); future.Clear();
			foreach (var image in images) image.Stream.Dispose();
			images.Clear();
		}
	}
}
