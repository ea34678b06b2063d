/*
 * Builds the activity, secured-files, assistant, settings and admin screens by calling BeginScreen
 * and then appending a WinUI element tree to `body`. Every Show method returns without building
 * anything while `active` is non-null. The activity, secured-files and assistant screens put their
 * content inside a frame from BaselineSupportFrame, which keeps a minimum width of 900 by
 * following `body` size changes while the frame is loaded. Activity rows come from the
 * `completedActivities` tuples. Assistant shortcuts look up fixed tool ids in ToolCatalog.All and
 * open them through OpenHomeTool. Settings rows are produced by SettingsRowsBuilder.
 */
using System;
using System.Linq;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Lists the completed work of this session, or an empty state with a button to the catalog
    /// when there is none. The rows go into `list`, which is wrapped in a rounded border. With 3
    /// activities, `page` ends up holding the status pill, the "3 pekerjaan selesai" count, the
    /// bordered list and the footnote, in that order.
    /// </summary>
    private void ShowActivity()
    {
        // Leaves the current screen untouched while `active` is set, so navigation cannot replace
        // it.
        if (active is not null) return;
        // BeginScreen runs before any element of this screen is appended to `body`; the finished
        // wrapper is only appended at the very end.
        BeginScreen("Aktivitas", "Pantau pekerjaan pada sesi ini.");

        var page = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 16, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
        // The frame is created first, but `page` is added to it only after every child is in
        // place.
        var wrapper = BaselineSupportFrame();
        // This pill always shows the same "no process running" text; nothing in this method
        // derives it from running work.
        page.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Padding = new Microsoft.UI.Xaml.Thickness(12, 6, 12, 6),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            Background = Brush(255, 255, 255),
            BorderBrush = Brush(221, 229, 241),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            Child = Copy("●  Tidak ada proses berjalan", 13)
        });

        var list = new Microsoft.UI.Xaml.Controls.StackPanel();
        // An empty collection yields a single centered empty-state panel inside `list` instead of
        // rows.
        if (completedActivities.Count == 0)
        {
            var empty = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Spacing = 12,
                Padding = new Microsoft.UI.Xaml.Thickness(24),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
            };
            empty.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
            {
                Glyph = "\uE9D9",
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"),
                FontSize = 28,
                Foreground = Brush(28, 100, 214),
                Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0)
            });
            empty.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "Belum ada aktivitas",
                FontSize = 18,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center
            });
            var copy = Copy("Mulai mengolah dokumen. Hasil pekerjaan sesi ini akan muncul di sini.", 13);
            copy.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
            empty.Children.Add(copy);
            // The button reuses ShowCatalog as its click action, so it leads straight to the tool
            // catalog.
            var start = ActionButton("Pilih alat", ShowCatalog);
            start.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
            start.Background = Brush(23, 104, 212);
            start.Foreground = Brush(255, 255, 255);
            start.Padding = new Microsoft.UI.Xaml.Thickness(24, 8, 24, 8);
            empty.Children.Add(start);
            list.Children.Add(empty);
        }
        else
        {
            // The count line goes into `page`, not `list`, so it appears above the bordered list,
            // which is added later.
            page.Children.Add(Copy($"{completedActivities.Count} pekerjaan selesai", 13));
            foreach (var activity in completedActivities)
            {
                // `list.Children.Count` counts both rows and dividers, so a divider precedes every
                // row except the first. Three activities give row, divider, row, divider, row:
                // five children.
                if (list.Children.Count > 0) list.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1, Background = Brush(235, 239, 245) });
                var row = new Microsoft.UI.Xaml.Controls.Grid
                {
                    MinHeight = 64,
                    Padding = new Microsoft.UI.Xaml.Thickness(16, 10, 16, 10),
                    ColumnSpacing = 14
                };
                // Three columns: a fixed 30 px icon column, a star column for the text that takes
                // the remaining width, and an auto-sized status column.
                row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(30) });
                row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
                row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
                // The icon stays in the default column 0. The tool id "merge" gets a fixed glyph;
                // every other tool uses the glyph from its own `Item1`.
                row.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
                {
                    Glyph = activity.Item1.Id == "merge" ? "\uE8C8" : activity.Item1.Glyph,
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"),
                    FontSize = 22,
                    Foreground = Brush(28, 100, 214)
                });
                var copyStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 3, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
                copyStack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = CatalogName(activity.Item1), FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
                // The detail text from `Item2` is kept to one line and cut with an ellipsis. The
                // tooltip set below shows the full text, so nothing is lost when it is trimmed.
                var detail = Copy(activity.Item2, 12);
                detail.TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap;
                detail.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
                Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(detail, activity.Item2);
                copyStack.Children.Add(detail);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(copyStack, 1);
                row.Children.Add(copyStack);
                // Every listed activity shows the same completed status; only finished items are
                // in this collection.
                var status = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "✓  Selesai", FontSize = 13, Foreground = Brush(17, 115, 82), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(status, 2);
                row.Children.Add(status);
                list.Children.Add(row);
            }
        }

        page.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = list,
            Background = Brush(255, 255, 255),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            BorderBrush = Brush(221, 229, 241),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1)
        });
        page.Children.Add(Copy("Aktivitas ditampilkan untuk sesi aplikasi ini. Progres dan pembatalan tersedia di halaman alat.", 12));
        wrapper.Children.Add(page);
        // The wrapper is appended to `body` last, after the whole tree is assembled.
        body.Children.Add(wrapper);
    }

    /// <summary>
    /// Shows local storage status as two capability rows, plus notices and guidance text. The
    /// account-storage row is informational only; its badge takes no input.
    /// </summary>
    private void ShowSecured()
    {
        if (active is not null) return;
        BeginScreen("File Diamankan", "Status penyimpanan dan cadangan dokumen Anda.");

        var page = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 18 };
        var wrapper = BaselineSupportFrame();
        // The banner is left-aligned so it keeps its natural width instead of stretching across
        // the page.
        var notice = WarningBanner("ⓘ  Penyimpanan akun belum tersedia");
        notice.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        page.Children.Add(notice);

        var rows = new Microsoft.UI.Xaml.Controls.StackPanel();
        // The history button is styled as an outlined link (blue text and border on white) and
        // opens ShowHistory on click.
        var history = ActionButton("Riwayat  →", ShowHistory, "Buka riwayat");
        history.Foreground = Brush(23, 104, 212);
        history.BorderBrush = Brush(23, 104, 212);
        history.Background = Brush(255, 255, 255);
        history.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6);
        history.MinHeight = 36;
        // Capability rows are appended to `rows` in call order, so the device row stays above the
        // divider and the account row stays below it.
        AddCapabilityRow(
            "\uE8B7",
            "File hasil di perangkat",
            "Disimpan di folder yang Anda pilih saat menyimpan hasil.",
            history,
            true,
            rows);
        // This divider separates the two capability rows and is inset 18 px on each side.
        rows.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1, Margin = new Microsoft.UI.Xaml.Thickness(18, 0, 18, 0), Background = Brush(226, 232, 241) });
        // This row's trailing element is a plain Border badge rather than a button, so it offers
        // no action.
        AddCapabilityRow(
            "\uE753",
            "Penyimpanan akun",
            "Sinkronisasi lintas perangkat belum tersedia.",
            new Microsoft.UI.Xaml.Controls.Border
            {
                Padding = new Microsoft.UI.Xaml.Thickness(10, 6, 10, 6),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                Background = Brush(239, 242, 247),
                Child = Copy("Belum tersedia", 12)
            },
            false,
            rows);

        page.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = rows,
            Background = Brush(255, 255, 255),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            BorderBrush = Brush(221, 229, 241),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1)
        });
        // This second banner is added at full width, unlike the top notice, which is aligned left.
        page.Children.Add(WarningBanner("ⓘ  File lokal bukan cadangan otomatis. Tidak ada file yang diunggah dari halaman ini."));
        var guidance = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0) };
        guidance.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Cara menjaga salinan dokumen", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        // The two numbered steps are one string split by "\n", shown in a single text block.
        guidance.Children.Add(Copy("1.  Simpan hasil tanpa menimpa dokumen asli.\n2.  Salin dokumen penting ke media cadangan milik Anda.", 13));
        page.Children.Add(guidance);
        page.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1, Background = Brush(221, 229, 241), Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0) });
        page.Children.Add(Copy("Alat lokal yang sudah aktif tetap dapat digunakan secara offline.", 12));
        wrapper.Children.Add(page);

        body.Children.Add(wrapper);
    }

    /// <summary>
    /// Shows a disabled prompt area, because no local AI model is connected, followed by shortcut
    /// buttons that open four catalog tools directly.
    /// </summary>
    private void ShowAssistant()
    {
        if (active is not null) return;
        BeginScreen("Assistant", "Temukan cara mengolah dokumen Anda.");

        var page = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 16 };
        var wrapper = BaselineSupportFrame();
        // A static amber badge; unlike the other screens it builds its own border instead of using
        // WarningBanner.
        page.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Padding = new Microsoft.UI.Xaml.Thickness(12, 6, 12, 6),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            Background = Brush(255, 245, 222),
            Child = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "ⓘ  AI lokal belum tersedia", Foreground = Brush(139, 82, 0), FontSize = 13 }
        });

        var ask = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        // The next line recolors the icon by casting `ask.Children[0]` to StackPanel and its first
        // child to FontIcon. That only works while IconLabel returns a StackPanel whose first
        // child is the FontIcon; any other shape throws InvalidCastException.
        ask.Children.Add(IconLabel("\uE99A", "Apa yang ingin Anda kerjakan?"));
        ((Microsoft.UI.Xaml.Controls.FontIcon)((Microsoft.UI.Xaml.Controls.StackPanel)ask.Children[0]).Children[0]).Foreground = Brush(112, 71, 235);
        // The prompt is disabled, so the placeholder text is the only content the user sees in it.
        var prompt = new Microsoft.UI.Xaml.Controls.TextBox
        {
            PlaceholderText = "Perintah bebas belum tersedia. Model AI lokal belum terhubung.",
            IsEnabled = false,
            AcceptsReturn = true,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            MinHeight = 90
        };
        // The accessible name repeats that the prompt is unavailable, because a disabled box with
        // only placeholder text may not convey this to screen readers.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(prompt, "Perintah Assistant — AI lokal belum tersedia");
        ask.Children.Add(prompt);
        // The review button is disabled and has no Click handler attached.
        ask.Children.Add(new Microsoft.UI.Xaml.Controls.Button { Content = "Tinjau rencana", IsEnabled = false, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right });
        ask.Children.Add(Copy("Belum ada model AI yang terhubung. Tidak ada dokumen dikirim ke AI.", 12));
        page.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = ask,
            Padding = new Microsoft.UI.Xaml.Thickness(20),
            Background = Brush(255, 255, 255),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            BorderBrush = Brush(221, 229, 241),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1)
        });

        page.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Gunakan alat langsung", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0) });
        page.Children.Add(Copy("Pilihan ini membuka alat, bukan menjalankan AI.", 13));
        var quick = new Microsoft.UI.Xaml.Controls.StackPanel();
        (string Id, string Copy)[] suggestions =
        [
            ("merge", "Satukan beberapa dokumen"),
            ("organize", "Susun urutan dan putar halaman"),
            ("compress", "Kompresi dasar tanpa menurunkan kualitas gambar; ukuran bisa tetap atau bertambah"),
            ("watermark", "Beri penanda pada dokumen")
        ];
        // Each suggestion becomes one full-width button whose content grid holds the tool icon,
        // the name with its description, and an arrow.
        foreach (var suggestion in suggestions)
        {
            var id = suggestion.Id;
            var copy = suggestion.Copy;
            // First throws InvalidOperationException if no catalog entry has this id, so every id
            // in `suggestions` must exist in ToolCatalog.All.
            var tool = ToolCatalog.All.First(t => t.Id == id);
            // Dividers are inserted only between items and are inset 16 px on each side.
            if (quick.Children.Count > 0)
                quick.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1, Background = Brush(235, 239, 245), Margin = new Microsoft.UI.Xaml.Thickness(16, 0, 16, 0) });
            var content = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 14 };
            // Column widths: 44 px for the tool icon, a star column for the text, and 20 px for
            // the arrow glyph.
            content.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(44) });
            content.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            content.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(20) });
            content.Children.Add(ToolIcon(tool));
            var copyStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            copyStack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = CatalogName(tool), FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
            copyStack.Children.Add(Copy(copy, 12));
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(copyStack, 1);
            content.Children.Add(copyStack);
            var arrow = Copy("›", 22);
            arrow.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(arrow, 2);
            content.Children.Add(arrow);
            // A tool whose `Available` is false still appears, but its button is disabled and
            // cannot raise Click.
            var item = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = content,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                Background = Brush(255, 255, 255),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Padding = new Microsoft.UI.Xaml.Thickness(16, 10, 16, 10),
                MinHeight = 64,
                IsEnabled = tool.Available
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(item, $"Buka {CatalogName(tool)}");
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(item, "Buka alat; dokumen tidak diproses otomatis");
            // `tool` is declared inside the loop body, so each handler captures its own tool and
            // opens that one, not the last tool in the loop.
            item.Click += (_, _) => OpenHomeTool(tool);
            quick.Children.Add(item);
        }
        page.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = quick,
            Background = Brush(255, 255, 255),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            BorderBrush = Brush(221, 229, 241),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1)
        });

        // ShowCatalog serves as the click action, as in the empty state of the activity screen.
        var more = ActionButton("Lihat semua alat →", ShowCatalog);
        more.Foreground = Brush(23, 104, 212);
        page.Children.Add(more);
        page.Children.Add(Copy("Alat lokal yang sudah aktif tetap dapat digunakan tanpa internet.", 12));

        wrapper.Children.Add(page);
        body.Children.Add(wrapper);
    }

    /// <summary>
    /// Returns a left-aligned single-column Grid that is forced to 900 px whenever the usable width
    /// of `body` is below 900. Otherwise its width is left unset.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Grid BaselineSupportFrame()
    {
        var wrapper = new Microsoft.UI.Xaml.Controls.Grid
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left
        };
        // A single default (star) column, so the one child placed in it fills the grid's width.
        wrapper.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());

        // Usable width is `body.ActualWidth` minus left and right padding, clamped at 0. Example:
        // ActualWidth 900 with 24 px padding on each side gives 852, so Width becomes 900.
        // ActualWidth 1000 gives 952, so Width becomes NaN, which means automatic width.
        void UpdateWidth()
        {
            // Before `body` is in a visual tree its XamlRoot is null and its ActualWidth is not
            // meaningful, so the width is left as it is.
            if (body.XamlRoot is null) return;
            var available = Math.Max(0, body.ActualWidth - body.Padding.Left - body.Padding.Right);
            wrapper.Width = available < 900 ? 900 : double.NaN;
        }

        void Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The size handler is attached only while the wrapper is loaded. It is detached in
            // Unloaded, so `body` keeps no handler for a wrapper that has been removed from the
            // tree.
            body.SizeChanged += BodySizeChanged;
            UpdateWidth();
        }

        void Unloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // This removal finds the delegate added in Loaded because both are built from the same
            // local function with the same closure target, so they compare equal.
            body.SizeChanged -= BodySizeChanged;
        }

        void BodySizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) => UpdateWidth();

        // Applies the width once right away in case `body` is already laid out; the Loaded handler
        // applies it again once the wrapper is in the tree.
        UpdateWidth();
        wrapper.Loaded += Loaded;
        wrapper.Unloaded += Unloaded;
        return wrapper;
    }

    /// <summary>
    /// Builds the settings screen only when `active` is null; the work itself is in
    /// BuildSettingsWorkspace.
    /// </summary>
    private void ShowSettings()
    {
        if (active is not null) return;
        BuildSettingsWorkspace();
    }

    /// <summary>
    /// One row per setting, built through SettingsRowsBuilder (MainWindow.ResultPageLayoutAndSettingsRows.cs): default output folder,
    /// default PDF opener, local update check, online update notifications, and About.
    /// </summary>
    private void BuildSettingsWorkspace()
    {
        BeginScreen("Pengaturan dasar", "Folder hasil, pembuka PDF, update, dan informasi aplikasi.");
        // The builder holds this window as `owner` and one StackPanel as `content`; every AddRow
        // call appends to that panel.
        var settings = new SettingsRowsBuilder { owner = this, content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 } };
        // When `defaultFolder` is null, the row shows a "not chosen yet" message instead of a
        // path. The button's click goes to the builder's OnChooseDefaultFolder.
        settings.AddRow("\uE838", "Folder hasil default", defaultFolder ?? "Belum dipilih. Folder hasil ditentukan saat menyimpan.", ActionButton("Pilih folder", settings.OnChooseDefaultFolder, "Pilih folder hasil default"));
        // The preference notice is shown only when it is non-empty, and it sits between the folder
        // row and the PDF row.
        if (preferenceNotice.Length > 0) settings.content.Children.Add(Copy(preferenceNotice, 12));
        // The PDF setting receives the builder's AddRow and the same content panel, so its rows
        // land in order inside this stack.
        AddPdfDefaultSetting(settings.AddRow, settings.content);
        settings.AddRow("\uE895", "Update aplikasi", "Versi aktif " + SafeRunningVersion() + ". Versi baru dipasang hanya setelah Anda memilihnya.", ActionButton("Periksa update", settings.OnCheckUpdate));
        AddOnlineUpdateSetting(settings.AddRow, settings.content);
        settings.AddRow("\uE946", "Tentang aplikasi", "Versi, lisensi komponen, panduan, dan laporan masalah.", BuildAboutSettingsButton());
        // Settings content is appended to `body` directly, without a BaselineSupportFrame, so it
        // has no 900 px minimum width.
        body.Children.Add(settings.content);
    }

    /// <summary>
    /// Shows placeholder sections for organization administration. No data is loaded, and every
    /// action button is disabled.
    /// </summary>
    private void ShowAdmin()
    {
        if (active is not null) return;
        BeginScreen("Administrasi", "Area organisasi. Tidak ada role administrator yang diasumsikan dari pengguna lokal.");
        // The first section is passed null as its action, so it carries no button.
        body.Children.Add(Section("Identitas belum diverifikasi", "Manajemen pengguna, role, permission, audit enterprise, dan monitoring memerlukan layanan identitas serta otorisasi organisasi.", null));
        // Each name in this fixed list becomes one section with the same "not connected" text and
        // its own disabled button.
        foreach (var name in new[] { "Pengguna dan role", "Audit organisasi", "Monitoring layanan" })
            body.Children.Add(Section(name, "Belum terhubung; tidak menampilkan data contoh sebagai data nyata.", new Microsoft.UI.Xaml.Controls.Button { Content = "Belum tersedia", IsEnabled = false }));
    }
}
