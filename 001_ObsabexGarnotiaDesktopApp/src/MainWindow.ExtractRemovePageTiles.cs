/*
 * Builds the page-tile previews for the extract and remove tools. Each loader opens the first
 * chosen PDF and rejects files over 100 MB or with 0 or more than 1000 pages. It then fills the
 * shared preview host with one toggle tile per page, and each tile's image renders only when it
 * loads. Every call raises a per-tool generation counter, and that counter is checked after each
 * await and inside each render callback, so a newer load or a tool switch stops older runs from
 * touching the UI. ApplyExtractText or ApplyRemoveText is called once all tiles exist.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;
sealed partial class MainWindow:Window{
/// <summary>
/// Render width of a page tile's preview, as for the other page previews (PreviewPageHandler).
/// </summary>
const uint PreviewWidth=240;
/// <summary>
/// Loads the extract preview, skipping the call unless the extract tool is selected, the host is
/// loaded and active is null.
/// </summary>
async Task LoadExtractPreviewAsync()
{
	if(selected?.Id!="extract" || sourcePreviewHost?.IsLoaded!=true || active is not null)return;
	// The captured run number marks this load; a later call raises extractGeneration, so this
	// run's checks fail and it backs off.
	int run=++extractGeneration;
	var host=sourcePreviewHost;
	var path=files.FirstOrDefault();
	// samePath is true when the path differs, case-insensitively, from the last loaded source, so
	// the selection and page text are cleared only for a new file; reloading the same file keeps
	// the picked pages.
	bool samePath=!string.Equals(path,extractSource,StringComparison.OrdinalIgnoreCase);
	extractSource=path;extractCount=0;extractLoading=true;extractTiles.Clear();host.Children.Clear();
	if(samePath){extractSelection.Clear();extractPages.Text="";pages.Text="";}
	extractRun.IsEnabled=false;extractSummary.Text="Memuat halaman…";
	try
	{
		if(path is null){extractSummary.Text="Pilih satu PDF untuk memulai.";return;}
		var(file,props)=await OpenPreviewStorageAsync(path);
		// 100 MB is 104,857,600 bytes; a larger file throws into the catch, which shows the size
		// and page limit message.
		if(props.Size>100UL*1024*1024)throw new InvalidOperationException();
		// The password is read once so every tile render uses the same value even if the box
		// changes later.
		var passwordForRender=password.Password;
		var document=await PdfDocument.LoadFromFileAsync(file,passwordForRender);
		var count=document.PageCount;
		// A stale run returns here; finally then leaves extractLoading alone because another run
		// owns it.
		if(run!=extractGeneration || selected?.Id!="extract" || !host.IsLoaded)return;
		// An empty or over-1000-page document throws into the same catch as other load failures.
		if(count==0 || count>1000)throw new InvalidOperationException();
		extractCount=(int)document.PageCount;
		host.Children.Add(Copy(Path.GetFileName(path),14));
		var grid=new GridView{SelectionMode=ListViewSelectionMode.None,IsItemClickEnabled=false,MaxHeight=650};host.Children.Add(ZoomablePreview(grid));
		for(int number=1;number<=extractCount;number++)
		{
			// The for variable is shared across iterations, so each tile's lambdas need their own
			// copies of the page number, path and password.
			string currentPath=path,currentPassword=passwordForRender;int pageNumber=number;
			var image=new Image{Height=205,Stretch=Stretch.Uniform};var info=Copy("Memuat preview…",11);
			var check=new TextBlock{Text="✓",FontSize=76,Foreground=Brush(23,104,212),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Visibility=Visibility.Collapsed,IsHitTestVisible=false};
			var tileGrid=new Grid();tileGrid.Children.Add(image);tileGrid.Children.Add(check);
			var tileContent=new StackPanel{Spacing=6,Width=170};tileContent.Children.Add(tileGrid);tileContent.Children.Add(Copy($"Halaman {pageNumber}",13));tileContent.Children.Add(info);
			var tile=new ToggleButton{Content=tileContent,Padding=new(10),Margin=new(4),BorderThickness=new(2),CornerRadius=new(8),Background=Brush(255,255,255)};
			RoutedEventHandler loadPreview=async(_,_)=>
			{
				// Pages are zero-based for rendering, so page 1 renders index 0; the predicate
				// lets the render give up once this run is stale or the tool changed.
				if(await RenderPreviewAsync(currentPath,(uint)(pageNumber-1),image,info,PreviewWidth,currentPassword,()=>!(run!=extractGeneration || selected?.Id!="extract" || !host.IsLoaded))>0&&image.Source is not null){info.Text="Preview halaman";return;}
				// A failed render only updates the UI while this run is still current.
				if(run==extractGeneration && selected?.Id=="extract" && host.IsLoaded)
				{
					extractLoading=false;info.Text="Preview gagal · model PDF tetap berfungsi";
				}
			};image.Loaded+=loadPreview;
			// A click toggles the page in the selection and writes the selection back to the text.
			tile.Click+=ToggleExtractPageHandler(pageNumber);
			// The tile, image and check mark are kept together in extractTiles.
			extractTiles.Add((tile,image,check));grid.Items.Add(tile);
		}
		// Loading ends only after every tile exists, and then the selection text is applied to the
		// new tiles.
		extractLoading=false;ApplyExtractText();
	}
	catch{if(run==extractGeneration && selected?.Id=="extract"){extractCount=0;extractSummary.Text="Preview tidak tersedia. PDF mungkin terkunci, rusak, atau melewati batas 100 MB / 1000 halaman. Isi kata sandi bila diperlukan lalu muat ulang.";}}
	finally{if(run==extractGeneration)extractLoading=false;}
}
/// <summary>
/// Same flow as the extract loader, using the remove tool's counter, source, selection and tiles.
/// </summary>
async Task LoadRemovePreviewAsync()
{
	if(selected?.Id!="remove" || sourcePreviewHost?.IsLoaded!=true || active is not null)return;
	int run=++removeGeneration;
	var host=sourcePreviewHost;
	var path=files.FirstOrDefault();
	bool samePath=!string.Equals(path,removeSource,StringComparison.OrdinalIgnoreCase);
	removeSource=path;removeCount=0;removeLoading=true;removeTiles.Clear();host.Children.Clear();
	if(samePath){removeSelection.Clear();removePages.Text="";pages.Text="";}
	removeRun.IsEnabled=false;removeSummary.Text="Memuat halaman…";
	try
	{
		if(path is null){removeSummary.Text="Pilih satu PDF untuk memulai.";return;}
		var(file,props)=await OpenPreviewStorageAsync(path);
		if(props.Size>100UL*1024*1024)throw new InvalidOperationException();
		var passwordForRender=password.Password;
		var document=await PdfDocument.LoadFromFileAsync(file,passwordForRender);
		var count=document.PageCount;
		if(run!=removeGeneration || selected?.Id!="remove" || !host.IsLoaded)return;
		if(count==0 || count>1000)throw new InvalidOperationException();
		removeCount=(int)document.PageCount;
		host.Children.Add(Copy(Path.GetFileName(path),14));
		var grid=new GridView{SelectionMode=ListViewSelectionMode.None,IsItemClickEnabled=false,MaxHeight=650};
		host.Children.Add(ZoomablePreview(grid));
		for(int number=1;number<=removeCount;number++)
		{
			string currentPath=path,currentPassword=passwordForRender;int pageNumber=number;
			// rendered makes each page render at most once, since Loaded can fire again when the
			// image is reattached.
			var image=new Image{Height=205,Stretch=Stretch.Uniform};var info=Copy("Memuat preview…",11);var rendered=false;
			image.Loaded+=async(_,_)=>
			{
				if(rendered)return;rendered=true;
				if(await RenderPreviewAsync(currentPath,(uint)(pageNumber-1),image,info,PreviewWidth,currentPassword,()=>!(run!=removeGeneration || selected?.Id!="remove" || !host.IsLoaded))>0&&image.Source is not null){info.Text="Preview halaman";return;}
				if(run==removeGeneration && selected?.Id=="remove" && host.IsLoaded){removeLoading=false;info.Text="Preview gagal · model PDF tetap berfungsi";}
			};
			// The delete glyph starts hidden and appears only on hover or focus.
			var mark=new TextBlock{Text="\uE74D",FontFamily=new("Segoe MDL2 Assets"),FontSize=20,Margin=new(6),Foreground=Brush(210,35,42),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Visibility=Visibility.Collapsed,IsHitTestVisible=false};
			// The faint red overlay starts collapsed and is stored with the tile in removeTiles.
			var overlay=new Border{Background=Brush(230,44,48),Opacity=.16,Visibility=Visibility.Collapsed,IsHitTestVisible=false};
			var mediaGrid=new Grid();mediaGrid.Children.Add(image);mediaGrid.Children.Add(overlay);mediaGrid.Children.Add(mark);
			var content=new StackPanel{Spacing=8,Width=170};content.Children.Add(mediaGrid);var label=Copy(number.ToString(CultureInfo.InvariantCulture),13);label.HorizontalAlignment=HorizontalAlignment.Center;content.Children.Add(label);var tile=new ToggleButton{Content=content,Padding=new(10),Margin=new(4),BorderThickness=new(2),CornerRadius=new(8),Background=Brush(255,255,255)};
			tile.Click+=(_,_)=>
			{
				var s=removeSelection;var token=pageNumber;
				// Add returns false when the page is already marked, so a second click removes it:
				// clicking page 3 marks it, and clicking again unmarks it.
				if(!s.Add(token))s.Remove(token);
				SyncRemoveSelection();
			};
			ToolTipService.SetToolTip(tile,$"Halaman {pageNumber} · Klik untuk tandai / batalkan hapus");
			// Hovering or focusing shows the delete glyph only for unmarked pages, and leaving or
			// losing focus hides it.
			tile.PointerEntered+=(_,_)=>mark.Visibility=removeSelection.Contains(pageNumber)?Visibility.Collapsed:Visibility.Visible;tile.PointerExited+=(_,_)=>mark.Visibility=Visibility.Collapsed;tile.GotFocus+=(_,_)=>mark.Visibility=removeSelection.Contains(pageNumber)?Visibility.Collapsed:Visibility.Visible;tile.LostFocus+=(_,_)=>mark.Visibility=Visibility.Collapsed;
			removeTiles.Add((tile,image,mark,overlay));grid.Items.Add(tile);
		}
		// The remove text is applied only after every tile is in removeTiles.
		removeLoading=false;ApplyRemoveText();
	}
	catch{if(run==removeGeneration && selected?.Id=="remove"){removeCount=0;removeSummary.Text="Preview tidak tersedia. PDF mungkin terkunci, rusak, atau melewati batas 100 MB / 1000 halaman. Isi kata sandi bila diperlukan lalu muat ulang.";}}
	finally{if(run==removeGeneration)removeLoading=false;}
}
}
