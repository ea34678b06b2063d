/*
 * Builds the main window's home-screen controls and its desktop menu bar. FindTools filters the
 * tool catalog for search, and a set of static factories (Copy, LargeIcon, ClearGlyph, HomeButton,
 * EntryPanel) create styled controls whose colors depend on a purple flag, a primary flag or a
 * tone number. ReceiveHomeFilesAsync keeps only supported files, hands their paths to
 * AddDocumentsAsync and reports the outcome through HomeNotice. BuildDesktopMenu builds four menus
 * whose commands check which view is active (live editor, PDF reader, empty panel, organizer or
 * home) and act on that view. MenuCommand binds each menu item's click and its keyboard shortcuts
 * to the same action.
 */
using System.Net.Http;
using System.IO.Compression;
using System.Windows.Input;
using Microsoft.UI.Xaml;
namespace Obsabex.Garnotia.Desktop.App {
internal sealed partial class MainWindow : Window {
    /// <summary>
    /// Raw key codes cast to VirtualKey. MenuCommand checks for SlashKey when deciding where to
    /// attach a shortcut, and registers PlusKey and MinusKey as extra zoom shortcuts.
    /// </summary>
    private const Windows.System.VirtualKey SlashKey = (Windows.System.VirtualKey)191;
    private const Windows.System.VirtualKey PlusKey = (Windows.System.VirtualKey)187;
    private const Windows.System.VirtualKey MinusKey = (Windows.System.VirtualKey)189;

    /// <summary>
    /// The query is trimmed, lowercased and split on spaces, and a tool matches only if every word
    /// occurs in its search text. For example, "kompres pdf" gives ["kompres","pdf"], and both must
    /// be found. An empty or all-space query gives zero words, so All returns true and every tool
    /// matches. Where is deferred, so the filter runs when the result is enumerated.
    /// </summary>
    private static IEnumerable<ToolCard> FindTools(string query)
    {
        var words = query.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return ToolCatalog.All.Where(tool =>
        {
            // Combines the name, catalog name, group, category name and alias (empty when the tool
            // has none) into one string. It is lowercased like the query words, so the ordinal
            // Contains check works regardless of case.
            var haystack = (tool.Name + " " + CatalogName(tool) + " " + tool.Group + " " + CategoryName(tool.Group) + " " + Aliases.GetValueOrDefault(tool.Id, "")).ToLowerInvariant();
            return words.All(word => haystack.Contains(word, StringComparison.Ordinal));
        });
    }

    /// <summary>
    /// Wrapping body text in a fixed grey-blue color.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.TextBlock Copy(string text, double size = 14) => new() { Text=text, FontSize=size, TextWrapping=Microsoft.UI.Xaml.TextWrapping.Wrap, Foreground=Brush(83,102,130) };
	/// <summary>
	/// A 60×60 rounded tile; purple switches the tinted background from blue to purple.
	/// </summary>
	private static Microsoft.UI.Xaml.Controls.Border LargeIcon(string glyph, bool purple = false) => new()
	{
		Width=60, Height=60, CornerRadius=new(16), HorizontalAlignment=HorizontalAlignment.Left, Background=Brush(purple?237:222,purple?226:237,purple?255:255),
		Child=ClearGlyph(glyph,purple)
	};

	private static UIElement ClearGlyph(string glyph, bool purple)
	{
		// Four specific glyph codes are drawn as stroked vector paths, and any other glyph gets
		// null here and falls back to the font icon.
		string? path=glyph switch
		{
			"\uE74A"=>"M2,2 L8,8 M3,8 L8,8 L8,3 M22,2 L16,8 M16,3 L16,8 L21,8 M2,22 L8,16 M3,16 L8,16 L8,21 M22,22 L16,16 M16,21 L16,16 L21,16",
			"\uE8A7"=>"M9,8 C9,12 3,12 3,8 C3,4 9,4 9,8 M9,18 C9,22 3,22 3,18 C3,14 9,14 9,18 M8,10 L21,21 M8,16 L21,3",
			"\uE945"=>"M12,2 C12,8 8,12 2,12 C8,12 12,16 12,22 C12,16 16,12 22,12 C16,12 12,8 12,2 Z",
			"\uE8D3"=>"M8,16 L8,12 C8,10 10,10 10,8 L10,4 C10,1 14,1 14,4 L14,8 C14,10 16,10 16,12 L16,16 M5,16 L19,16 L21,21 L3,21 Z",
			_=>null
		};
		// The font fallback uses the same RGB colors as the hex strings below (117,65,232 is
		// #7541E8; 15,105,232 is #0F69E8), so both kinds of icon look alike.
		if(path is null) return new Microsoft.UI.Xaml.Controls.FontIcon { Glyph=glyph, FontFamily=new("Segoe Fluent Icons"), FontSize=32, Foreground=Brush(purple?117:15,purple?65:105,purple?232:232) };
		string hex=purple?"#7541E8":"#0F69E8";
		// The path data is inserted into XAML markup that is parsed at runtime. The 24×24 canvas
		// sits in a 32×32 Viewbox, which scales the drawing to the font icon's size of 32.
		return (UIElement)Microsoft.UI.Xaml.Markup.XamlReader.Load($"<Viewbox xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='32' Height='32'><Canvas Width='24' Height='24'><Path Data='{path}' Stroke='{hex}' StrokeThickness='1.7' StrokeLineJoin='Round' StrokeStartLineCap='Round' StrokeEndLineCap='Round'/></Canvas></Viewbox>");
	}

	/// <summary>
	/// A primary button is filled with white text, and a non-primary one is white with blue text.
	/// The purple flag only changes the fill when primary is true.
	/// </summary>
	private static Microsoft.UI.Xaml.Controls.Button HomeButton(string label, string glyph, Action action, bool primary = false, bool purple=false)
    {
        var button = new Microsoft.UI.Xaml.Controls.Button { Content=IconLabel(glyph, label), HorizontalAlignment=HorizontalAlignment.Stretch, HorizontalContentAlignment=HorizontalAlignment.Center, MinHeight=46, Padding=new(10), CornerRadius=new(10), Background=Brush(primary?(purple?116:8):255,primary?(purple?65:105):255,primary?(purple?231:229):255), Foreground=Brush(primary?255:15,primary?255:105,primary?255:232), BorderBrush=Brush(161,194,241) };
        // For this one glyph, the icon-and-label content is replaced by the element from
        // MergeBiblo(28) followed by the label.
        if(glyph=="\uE8B5") button.Content=new Microsoft.UI.Xaml.Controls.StackPanel{Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=10,Children={MergeBiblo(28),new Microsoft.UI.Xaml.Controls.TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center}}};
        // Sets the automation name explicitly, because the content is a panel rather than plain
        // text.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button,label);
        // The action runs on every click; the handler adds no guard of its own.
        button.Click += (_,_) => action();return button;
    }

    /// <summary>
    /// Tone 1 gives a light blue background, tone 2 a purple scheme (number color, icon tile,
    /// background and border), and any other value a white card with a blue-grey border.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Border EntryPanel(string number,string title,string glyph,Microsoft.UI.Xaml.Controls.StackPanel content,int tone)
    {
        var heading=new Microsoft.UI.Xaml.Controls.StackPanel{Spacing=6,VerticalAlignment=VerticalAlignment.Center,Children={
            new Microsoft.UI.Xaml.Controls.TextBlock{Text=number,FontSize=12,Foreground=Brush(tone==2?117:15,tone==2?65:105,tone==2?232:232)},
            new Microsoft.UI.Xaml.Controls.TextBlock{Text=title,FontSize=20,FontWeight=Microsoft.UI.Text.FontWeights.SemiBold,TextWrapping=Microsoft.UI.Xaml.TextWrapping.Wrap}
        }};
        // The heading goes in the star-width column 1, beside the icon in the auto-width column 0.
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(heading,1);
        return new()
        {
            Child=new Microsoft.UI.Xaml.Controls.StackPanel{Spacing=18,Children={
                new Microsoft.UI.Xaml.Controls.Grid{ColumnSpacing=14,ColumnDefinitions={new() { Width=GridLength.Auto },new() { Width=new(1,GridUnitType.Star)}},Children={
                    LargeIcon(glyph, tone==2),
                    heading}},content}},
            Padding=new(22),CornerRadius=new(18),Background=Brush(tone==1?237:tone==2?248:255,tone==1?246:tone==2?243:255,255),BorderBrush=Brush(tone==2?230:220,tone==2?217:230,tone==2?253:243),BorderThickness=new(1)
        };
    }

    private void BuildDesignedHome() => BuildCenteredHome();

    /// <summary>
    /// Known ids map to fixed display names, and any other id falls back to tool.Name.
    /// </summary>
    private static string DisplayTool(ToolCard tool) => tool.Id switch {
        "organize"=>"Atur halaman PDF","merge"=>"Gabungkan PDF","compress"=>"Kompres PDF","split"=>"Pisahkan PDF","rotate"=>"Putar PDF","images"=>"Gambar ke PDF","watermark"=>"Watermark",_=>tool.Name
    };
    /// <summary>
    /// The null check lets this be called before the home status text block exists, in which case
    /// the message is dropped.
    /// </summary>
    private void HomeNotice(string message) { if(homeFileStatus is not null) homeFileStatus.Text=message; }

	/// <summary>
	/// Only StorageFile items are considered, so folders are skipped. Any exception from adding
	/// documents is shown as a status message instead of being thrown to the caller.
	/// </summary>
	private async Task ReceiveHomeFilesAsync(IEnumerable<Windows.Storage.IStorageItem> items)
	{
		try
		{
			// The extension is lowercased before the check, so ".PDF" and ".pdf" are both
			// accepted.
			var files=items.OfType<Windows.Storage.StorageFile>().Where(x=>(new[]{".pdf",".png",".jpg",".jpeg",".bmp",".tif",".tiff"}).Contains(System.IO.Path.GetExtension(x.Path)?.ToLowerInvariant())).ToArray();
			// If nothing supported remains, the notice lists the accepted formats and nothing is
			// added.
			if(files.Length==0){HomeNotice("Dokumen yang didukung: PDF, PNG, JPG, JPEG, BMP, TIFF.");return;}
			await AddDocumentsAsync(files.Select(file=>file.Path).ToArray());
			// One file shows its file name, and several show a count, for example "3 dokumen
			// siap.".
			HomeNotice((files.Length==1?Path.GetFileName(files[0].Path):files.Length+" dokumen")+" siap.");
		}
		catch(Exception ex){HomeNotice("Dokumen tidak dapat ditambahkan: "+ex.Message);}
	}

	/// <summary>
	/// The tool is opened without awaiting, so this returns at once.
	/// </summary>
	private void OpenHomeTool(ToolCard tool)=> _ = OpenToolAsync(tool);

    private Microsoft.UI.Xaml.Controls.Grid BuildDesktopMenu()
    {
        var menu = new Microsoft.UI.Xaml.Controls.MenuBar { Background=Brush(255,255,255) };
	var file = new Microsoft.UI.Xaml.Controls.MenuBarItem { Title="Berkas" };
    // Ctrl+O goes to the first match in this order: visible live editor, visible PDF reader,
    // loaded empty panel, otherwise home. Home is shown first unless the organizer is visible, and
    // then the file picker runs.
    file.Items.Add(MenuCommand("Buka / tambah dokumen…", async()=>{if((liveEditor?.Visible)==true) await liveEditor.PickAsync(); else if((pdfReader?.Visible)==true) await pdfReader.PickAsync();else if(emptyPanel?.IsLoaded==true) await PickEmptyToolAsync();else{if(!organizerVisible)ShowHome();await ChooseHomeAsync();} }, Windows.System.VirtualKey.O, true, false));
    // Ctrl+Shift+S saves from the editor or reader. Otherwise it runs the split tool when its run
    // control is loaded, or an available tool when its run control is loaded. Failing all of
    // these, it shows guidance instead.
    file.Items.Add(MenuCommand("Proses dan simpan sebagai PDF baru…", async()=>{if((liveEditor?.Visible)==true) await liveEditor.SaveAsync(null,true); else if((pdfReader?.Visible)==true) await pdfReader.SaveCopyAsync();else if(selected?.Id=="split"&&splitRun.IsLoaded)await ExecuteSplitAsync();else if(selected?.Available==true&&run.IsLoaded)await ExecuteAsync();else await MenuMessageAsync("Simpan hasil","Pilih alat dan dokumen terlebih dahulu. Atur nama baru serta folder hasil di halaman alat.");}, Windows.System.VirtualKey.S, true, true));
    file.Items.Add(MenuCommand("Cetak…", PrintActiveAsync, Windows.System.VirtualKey.P, true, false));
    // Checks that the last result still exists on disk before trying to open it.
    file.Items.Add(MenuCommand("Buka hasil terakhir", async()=>{ if(resultPath is null||!File.Exists(resultPath)) await MenuMessageAsync("Hasil belum ada","Hasil terakhir tidak ditemukan."); else OpenResult(null!, null!); }));
    file.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
    file.Items.Add(MenuCommand("Keluar…", ConfirmCloseAsync));

    			var edit = new Microsoft.UI.Xaml.Controls.MenuBarItem { Title="Edit" };
        edit.Items.Add(MenuCommand("Urungkan perubahan dokumen", ()=>WorkspaceUndoAsync(false)));
        edit.Items.Add(MenuCommand("Ulangi perubahan dokumen", ()=>WorkspaceUndoAsync(true)));
        edit.Items.Add(MenuCommand("Tempel dokumen dari clipboard", PasteDocument));
        edit.Items.Add(MenuCommand("Pilih semua dokumen / halaman", ()=>SelectWorkspaceAsync(true), Windows.System.VirtualKey.A, true, false));
        edit.Items.Add(MenuCommand("Batalkan pilihan", ()=>SelectWorkspaceAsync(false), Windows.System.VirtualKey.Escape, false));
        edit.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        edit.Items.Add(MenuCommand("Pengaturan", ()=>{ShowSettings();return Task.CompletedTask;}));
        var view = new Microsoft.UI.Xaml.Controls.MenuBarItem { Title="Tampilan" };
        view.Items.Add(MenuCommand("Beranda", ()=>{ShowHome();return Task.CompletedTask;}));
        view.Items.Add(MenuCommand("Pembaca PDF", ()=>{ShowPdfReader();return Task.CompletedTask;}));
        // Ctrl+F focuses the reader's search when the reader is visible; otherwise it shows home
        // and focuses the search box.
        view.Items.Add(MenuCommand("Cari teks PDF / alat", ()=>{if(pdfReader?.Visible==true){pdfReader.FocusSearch();return Task.CompletedTask;}ShowHome();centeredSearch?.Focus(FocusState.Programmatic);return Task.CompletedTask;}, Windows.System.VirtualKey.F, true, false));
    			view.Items.Add(MenuCommand("Favorit", ()=>{ShowFavorites();return Task.CompletedTask;}));
    			view.Items.Add(MenuCommand("Riwayat sesi", ()=>{ShowHistory();return Task.CompletedTask;}));
        view.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        // Zoom steps are +50 and −50, and 0 resets. MenuCommand also adds alternate keys for the
        // plus and minus keys.
        view.Items.Add(MenuCommand("Perbesar preview", ()=>ZoomPreviewAsync(50), Windows.System.VirtualKey.Add));
        view.Items.Add(MenuCommand("Perkecil preview", ()=>ZoomPreviewAsync(-50), Windows.System.VirtualKey.Subtract));
        view.Items.Add(MenuCommand("Reset ukuran preview", ()=>ZoomPreviewAsync(0), Windows.System.VirtualKey.Number0));
    			var help = new Microsoft.UI.Xaml.Controls.MenuBarItem { Title="Bantuan" };
        help.Items.Add(MenuCommand("Panduan penggunaan", ()=>{ShowHelp();return Task.CompletedTask;}, Windows.System.VirtualKey.F1, false));
        help.Items.Add(MenuCommand("Pintasan keyboard", ()=>MenuMessageAsync("Pintasan GARNOTIA","Alt+← / Alt+→: kembali / maju\nCtrl+O: buka/tambah dokumen\nCtrl+Shift+S: proses dan simpan hasil baru\nCtrl+F: cari alat\nCtrl+V: tempel file di beranda/Organize\nCtrl+Z / Ctrl+Y: undo/redo dokumen\nCtrl+A / Esc: pilih semua / batalkan pilihan\nCtrl+Num + / Num −: zoom preview\nCtrl+0: reset preview\nCtrl+/: daftar pintasan\nF1: bantuan\nAlt+F4: tutup dengan konfirmasi draf\n\nSaat mengetik, pintasan teks mengikuti perilaku kotak teks Windows. File asli tidak dipotong/dihapus."),SlashKey));
        help.Items.Add(MenuCommand("Laporkan masalah", ()=>{ShowIssueReport();return Task.CompletedTask;}));
        // The About drawer is queued on the dispatcher so that it opens only after the settings
        // view has been shown.
        help.Items.Add(MenuCommand("Tentang GARNOTIA", ()=>{ShowSettings();DispatcherQueue.TryEnqueue(()=>ShowAboutDrawer(aboutSettingsButton));return Task.CompletedTask;}));

	menu.Items.Add(file);menu.Items.Add(edit);menu.Items.Add(view);menu.Items.Add(help);
        var bar = new Microsoft.UI.Xaml.Controls.Grid { Background=Brush(255,255,255) };
        bar.ColumnDefinitions.Add(new() { Width=GridLength.Auto });bar.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star) });
	var navigation=new Microsoft.UI.Xaml.Controls.StackPanel{Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=4,Margin=new(8,0,8,0)};
	// The back and forward buttons are kept in fields. Alt+Left and Alt+Right are added as
	// shortcuts on the navigation panel, and both call Travel with −1 or +1.
	backButton=NavigationButton("\uE72B","Kembali · Alt+←",()=>Travel(-1));
	forwardButton=NavigationButton("\uE72A","Maju · Alt+→",()=>Travel(1));
	navigation.Children.Add(backButton);navigation.Children.Add(forwardButton);
	AddNavigationShortcut(navigation,Windows.System.VirtualKey.Left,()=>Travel(-1));AddNavigationShortcut(navigation,Windows.System.VirtualKey.Right,()=>Travel(1));
	bar.Children.Add(navigation);
	Microsoft.UI.Xaml.Controls.Grid.SetColumn(menu,1);bar.Children.Add(menu);
	ResponsiveLayout.Header(bar,navigation,menu,500);
        return bar;
    }
    /// <summary>
    /// Without a key, only the click handler is wired up. Control defaults to true, so a key given
    /// without further arguments becomes Ctrl+key.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuCommand(string title, Func<Task> action, Windows.System.VirtualKey key = Windows.System.VirtualKey.None, bool control = true, bool shift = false)
    {
        var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text=title };
        item.Click += async(_,_)=>await action();
        if(key != Windows.System.VirtualKey.None)
        {
            // Shortcuts for Add, Subtract and SlashKey are attached to root so they work anywhere
            // in the window. All other shortcuts are attached to the menu item itself.
            var ownerElement = key is Windows.System.VirtualKey.Add or Windows.System.VirtualKey.Subtract or SlashKey ? root : (UIElement)item;
            if(ownerElement == root)
            {
                // Tooltips for shortcuts on root are hidden, and the menu item shows its shortcut
                // through the text override instead.
                root.KeyboardAcceleratorPlacementMode=Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
                item.KeyboardAcceleratorTextOverride=key==Windows.System.VirtualKey.Add?"Ctrl++":key==Windows.System.VirtualKey.Subtract?"Ctrl+-":"Ctrl+/";
            }
            if(key is Windows.System.VirtualKey.Add or Windows.System.VirtualKey.Subtract)
            {
                // Zoom also answers to Ctrl with PlusKey or MinusKey, not just the Add and
                // Subtract keys.
                var alternative=new Microsoft.UI.Xaml.Input.KeyboardAccelerator{Key=key==Windows.System.VirtualKey.Add?PlusKey:MinusKey,Modifiers=Windows.System.VirtualKeyModifiers.Control};
                alternative.Invoked+=async(_,a)=>{a.Handled=true;await action();};
                ownerElement.KeyboardAccelerators.Add(alternative);
                if(key==Windows.System.VirtualKey.Add)
                {
                    // Zoom-in is also bound to Ctrl+Shift+PlusKey.
                    var plus=new Microsoft.UI.Xaml.Input.KeyboardAccelerator{Key=PlusKey,Modifiers=Windows.System.VirtualKeyModifiers.Control|Windows.System.VirtualKeyModifiers.Shift};
                    plus.Invoked+=async(_,e)=>{e.Handled=true;await action();};
                    ownerElement.KeyboardAccelerators.Add(plus);
                }
            }
            var accelerator = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key=key, Modifiers=(control?Windows.System.VirtualKeyModifiers.Control:Windows.System.VirtualKeyModifiers.None)|(shift?Windows.System.VirtualKeyModifiers.Shift:Windows.System.VirtualKeyModifiers.None) };
            // Setting Handled stops the key press from being processed further once the action
            // starts.
            accelerator.Invoked += async(_,e)=>{e.Handled=true;await action();};
            ownerElement.KeyboardAccelerators.Add(accelerator);
        }
        return item;
    }
    /// <summary>
    /// Undo and redo apply to the first of: visible live editor, organizer, or loaded home entries.
    /// Anywhere else they show a message explaining where undo works.
    /// </summary>
    private Task WorkspaceUndoAsync(bool redo){ if(liveEditor?.Visible==true) liveEditor.Restore(redo); else if(organizerVisible) RestoreLayout(redo);else if(homeEntries.IsLoaded)RestoreHome(redo);else return MenuMessageAsync("Undo / redo dokumen","Tersedia di Beranda dan Atur halaman PDF. Untuk teks, gunakan Ctrl+Z / Ctrl+Y saat kursor berada di kotak teks.");return Task.CompletedTask;}

    private async Task MenuMessageAsync(string title, string message)=>await ShowMessageAsync(title,message);
    /// <summary>
    /// The split tool uses splitPassword with an empty second value, and every other tool uses
    /// password together with newPassword.
    /// </summary>
    private SessionSecret CurrentSessionSecret(string id)=>id=="split"?new(splitPassword.Password,""):new(password.Password,newPassword.Password);
}
}
