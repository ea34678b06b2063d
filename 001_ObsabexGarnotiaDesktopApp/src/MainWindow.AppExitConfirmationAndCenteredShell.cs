/*
 * Builds the app-exit confirmation dialog, checks how the main close path retains state, derives
 * automatic output names and collision-free output paths, maps tool cards to a category and
 * Indonesian copy, and builds the centered shell header. The exit dialog keeps its controls and
 * flags on an ExitDialogSession, whose methods handle the clicks, keys and open and close events.
 * AuditAppExitRetentionAsync drives ConfirmCloseAsync and presses dialog buttons by name through
 * Invoke, reporting each result to its callback. BuildCenteredShell stores the back, forward and
 * home buttons in window fields for later navigation updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.UI.ViewManagement;
namespace Obsabex.Garnotia.Desktop.App;
sealed partial class MainWindow:Window {
 /// <summary>
 /// The dialog is only built here, not shown; every part and flag lives on the session object, so
 /// its event handlers share that state with the returned view.
 /// </summary>
 AppExitDialogView BuildAppExitConfirmation() {
  var s=new ExitDialogSession();
  s.owner=this;
  // Under high contrast the system foreground and background colors replace the fixed RGB brushes
  // used in the normal theme.
  var high=new AccessibilitySettings().HighContrast;
  var uiSettings=new UISettings();
  s.foreground=high?new SolidColorBrush(uiSettings.GetColorValue(UIColorType.Foreground)):Brush(15,35,72);
  var dialogBackground=high?new SolidColorBrush(uiSettings.GetColorValue(UIColorType.Background)):Brush(255,255,255);
  s.dialog=new ContentDialog{XamlRoot=root.XamlRoot,RequestedTheme=ElementTheme.Light,DefaultButton=ContentDialogButton.None};
  AutomationProperties.SetName(s.dialog,"Keluar dari GARNOTIA?");
  s.dialog.Resources["ContentDialogBackground"]=dialogBackground;
  s.dialog.Resources["ContentDialogCornerRadius"]=new CornerRadius(14);
  s.content=new StackPanel{Spacing=20};
  var layout=new Grid{ColumnSpacing=20,RowSpacing=12};
  layout.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
  layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  s.biblo=new Microsoft.UI.Xaml.Controls.Image{Name="AppExitBiblo",Width=100,Height=100,Stretch=Microsoft.UI.Xaml.Media.Stretch.Uniform,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left,Source=new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory,"Assets","BibloAppExit.png")))};
  AutomationProperties.SetAccessibilityView(s.biblo,AccessibilityView.Raw);
  layout.Children.Add(s.biblo);
  s.words=new StackPanel{Spacing=10};
  s.words.Children.Add(s.Text("Keluar dari GARNOTIA?",28,true));
  s.words.Children.Add(s.Text("Draf dan pilihan dokumen tidak disimpan otomatis.",16,false));
  s.words.Children.Add(s.Text("Simpan hasil yang diperlukan sebelum keluar.",16,false));
  var safety=s.Text("File asli dan hasil tersimpan tetap aman.",15,false);
  // Outside high contrast the reassurance line is green on a pale green border background; under
  // high contrast it uses the system colors.
  safety.Foreground=high?s.foreground:Brush(18,104,49);
  s.words.Children.Add(new Border{Child=safety,Padding=new Thickness(12),CornerRadius=new CornerRadius(8),Background=high?dialogBackground:Brush(232,250,237)});
  Grid.SetColumn(s.words,1);
  layout.Children.Add(s.words);
  s.content.Children.Add(layout);
  s.exit=NamedButton("AppExitConfirm","Keluar dari GARNOTIA");
  s.back=NamedButton("AppExitReturn","Kembali ke aplikasi");
  var destructive=new ResourceDictionary();
  destructive["ButtonBackground"]=Brush(255,241,242);
  destructive["ButtonBorderBrush"]=Brush(245,182,189);
  destructive["ButtonForeground"]=Brush(180,35,53);
  destructive["ButtonBackgroundPointerOver"]=Brush(255,228,231);
  destructive["ButtonBorderBrushPointerOver"]=Brush(210,93,108);
  destructive["ButtonForegroundPointerOver"]=Brush(150,24,42);
  destructive["ButtonBackgroundPressed"]=Brush(254,205,211);
  destructive["ButtonBorderBrushPressed"]=Brush(180,35,53);
  destructive["ButtonForegroundPressed"]=Brush(127,29,45);
  destructive["ButtonBackgroundDisabled"]=Brush(245,245,245);
  destructive["ButtonBorderBrushDisabled"]=Brush(210,210,210);
  destructive["ButtonForegroundDisabled"]=Brush(120,120,120);
  // The red palette sits in the Default theme dictionary while HighContrast gets an empty
  // dictionary, so under high contrast the exit button keeps the system brushes.
  s.exit.Resources.ThemeDictionaries["Default"]=destructive;
  s.exit.Resources.ThemeDictionaries["HighContrast"]=new ResourceDictionary();
  s.back.Style=(Style)Application.Current.Resources["AccentButtonStyle"];
  AutomationProperties.SetName(s.exit,"Keluar dari GARNOTIA");
  AutomationProperties.SetName(s.back,"Kembali ke aplikasi");
  // The return button gets the lower tab index, so keyboard focus reaches it before the exit
  // button.
  s.back.TabIndex=0;
  s.exit.TabIndex=1;
  var actions=new Grid{ColumnSpacing=12,RowSpacing=12};
  actions.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
  actions.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
  actions.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  actions.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  actions.Children.Add(s.exit);
  actions.Children.Add(s.back);
  s.content.Children.Add(actions);
  s.scroll=new ScrollViewer{Content=s.content,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,HorizontalScrollMode=ScrollMode.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  s.dialog.Content=s.scroll;
  s.view=new AppExitDialogView{Dialog=s.dialog,Exit=s.exit,Return=s.back};
  // The flags start cleared for each new dialog: not closing, no retain keys held and no retain
  // request.
  s.closing=false; s.heldRetainKeys=new HashSet<VirtualKey>(); s.retainRequested=false;
  s.exit.Click+=s.ExitClicked;
  s.back.Click+=s.BackClicked;
  // Passing true registers the handlers for events already marked handled, so the session still
  // sees key presses that child controls consume.
  s.dialog.AddHandler(UIElement.PreviewKeyDownEvent,new KeyEventHandler(s.KeyPressed),true);
  s.dialog.AddHandler(UIElement.PreviewKeyUpEvent,new KeyEventHandler(s.KeyReleased),true);
  s.dialog.Opened+=s.DialogOpened;
  s.dialog.Closed+=s.DialogClosed;
  return s.view;
 }
 /// <summary>
 /// Snapshots the draft, session secret, draft count, selected tool, result path and pending work,
 /// opens the exit dialog, and checks that choosing return leaves each snapshot unchanged and exit
 /// unauthorized; then checks that a busy close is refused without cancelling work.
 /// </summary>
 async Task AuditAppExitRetentionAsync(Action<bool,string> check) {
  var before=CurrentToolDraft();var beforeSecret=CurrentSessionSecret(selected?.Id??"");var draftCount=toolDrafts.Count;var selectedId=selected?.Id;var result=resultPath;var pending=RestartPendingWork().Count;
  var returning=ConfirmCloseAsync();
  // The delay gives the dialog time to open before its visual tree is searched for the return
  // button.
  await Task.Delay(300);
  check(Descendants(Dialog()).OfType<Button>().Any(b=>b.Name=="AppExitReturn"),"main close uses universal exit dialog");
  var duplicate=ConfirmCloseAsync();
  // The second request is awaited while the first dialog is still open, so it must complete on its
  // own without a second dialog or granting close.
  await duplicate;
  check(messageOpen&&!allowClose,"reentrant close retains single dialog and close authority");
  Invoke("AppExitReturn");
  await returning;
  var after=CurrentToolDraft();
  // Files is compared with SequenceEqual and then swapped into the before record, so record
  // equality checks the other members without comparing the file collections by reference.
  check(before.Files.SequenceEqual(after.Files)&&before with{Files=after.Files}==after&&beforeSecret==CurrentSessionSecret(selectedId??"")&&draftCount==toolDrafts.Count&&selected?.Id==selectedId&&resultPath==result&&pending==RestartPendingWork().Count,"main exit return preserves exact input/options/password/result/pending sessions");
  check(!allowClose&&!messageOpen,"main exit return releases modal guard without authorizing exit");
  // Busy rejection and surviving worker outcome through the real main path.
  using var operation=new CancellationTokenSource();
  try {
   // Setting active simulates running work; the finally block clears it even if a check or await
   // throws.
   active=operation;
   var refusal=ConfirmCloseAsync();
   await Task.Delay(300);
   // A busy close shows a different dialog with this title and a CloseButton instead of the exit
   // and return buttons.
   check(Dialog().Title as string=="Pekerjaan sedang berjalan","busy main exit refuses universal confirmation");
   Invoke("CloseButton");
   await refusal;
   check(!allowClose&&!operation.IsCancellationRequested,"busy refusal neither cancels work nor authorizes exit");
  } finally { active=null; }
 }
 /// <summary>
 /// Only the five tool ids with a suffix get an automatic name. The name is replaced only when the
 /// box is empty, holds the default hasil-&lt;id&gt;.pdf, or still holds the last automatic name,
 /// so typed names survive.
 /// </summary>
 void UpdateAutomaticOutputName() {
  if(selected is null)return;
  var suffix=selected.Id switch{"word-pdf"=>"word","merge"=>"gabungan","remove"=>"hapus-halaman","extract"=>"ambil-halaman","organize"=>"susun-ulang",_=>null};
  if(suffix is null)return;
  var typed=outputName.Text.Trim();
  if(typed.Length>0&&typed!="hasil-"+selected.Id+".pdf"&&typed!=automaticOutputNames.GetValueOrDefault(selected.Id))return;
  // For organize the first page whose Source is not negative names the output; other tools use the
  // first selected file. Example: Laporan.docx under merge gives Laporan_gabungan.pdf.
  var first=selected.Id=="organize"?pageLayout.Where(p=>p.Source>=0).Select(p=>organizerSources[p.Source]).FirstOrDefault():files.FirstOrDefault();
  if(first is null)return;
  var basis=Path.GetFileNameWithoutExtension(first);
  // The stem is cut to its first 100 characters before the suffix and extension are appended.
  if(basis.Length>100)basis=basis[..100];
  var automatic=basis+"_"+suffix+".pdf";
  automaticOutputNames[selected.Id]=automatic;outputName.Text=automatic;
 }
 /// <summary>
 /// Appends a counter starting at 2 until neither a file nor a directory has the name: if hasil.pdf
 /// exists, hasil (2).pdf is tried next, then hasil (3).pdf.
 /// </summary>
 static string AvailableOutputPath(string directory,string name) {
  var stem=Path.GetFileNameWithoutExtension(name);var extension=Path.GetExtension(name);var candidate=Path.Combine(directory,name);var n=2;
  while(File.Exists(candidate)||Directory.Exists(candidate))candidate=Path.Combine(directory,stem+" ("+n++.ToString(CultureInfo.InvariantCulture)+")"+extension);
  return candidate;
 }
 /// <summary>
 /// Ids not listed, such as compress, numbers or crop, fall into edit.
 /// </summary>
 static string CenteredCategory(ToolCard t)=>t.Id switch{"merge" or "split" or "organize" or "remove" or "extract" or "rotate"=>"pages","images" or "word-pdf" or "pdf-jpg"=>"convert","unlock" or "protect"=>"security",_=>"edit"};
 /// <summary>
 /// Unknown ids fall back to the catalog name and the card's own description.
 /// </summary>
 static (string Title,string Description) CenteredCopy(ToolCard t)=>t.Id switch{"merge"=>("Gabungkan PDF","Satukan beberapa dokumen"),"split"=>("Pisahkan PDF","Pisahkan menjadi beberapa file"),"organize"=>("Atur halaman","Susun ulang urutan halaman"),"compress"=>("Kompres PDF","Kompresi lossless"),"remove"=>("Hapus halaman","Hapus dari salinan hasil"),"extract"=>("Ambil halaman","Simpan halaman terpilih"),"images"=>("Gambar ke PDF","Ubah JPG atau PNG"),"word-pdf"=>("Word ke PDF","Perlu Word lokal"),"pdf-jpg"=>("PDF ke JPG","Simpan halaman sebagai gambar"),"rotate"=>("Putar halaman","Ubah arah halaman"),"numbers"=>("Nomor halaman","Tambahkan nomor halaman"),"watermark"=>("Watermark","Tambahkan teks penanda"),"crop"=>("Potong halaman","Atur area tampilan halaman"),"edit"=>("Edit PDF","Edit teks yang didukung"),"unlock"=>("Buka kunci PDF","Dengan kata sandi pemilik"),"protect"=>("Kunci PDF","Tambahkan kata sandi"),_=>(CatalogName(t),t.Description)};

 /// <summary>
 /// Row 0 holds the dark brand bar and row 1 the toolbar, with navigation in the left column and
 /// actions in the auto-width right column.
 /// </summary>
 Grid BuildCenteredShell() {
  var root=new Grid{Background=Brush(255,255,255)};
  root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  var brand=new StackPanel{Orientation=Orientation.Horizontal,Spacing=9,Padding=new Thickness(16,8,16,8),Background=Brush(7,29,61)};
  brand.Children.Add(new Image{Source=new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory,"Assets","garnotia.png"))),Width=29,Height=29});
  brand.Children.Add(new TextBlock{Text="OBSABEX GARNOTIA",FontSize=13,FontWeight=Microsoft.UI.Text.FontWeights.SemiBold,Foreground=Brush(255,255,255),VerticalAlignment=VerticalAlignment.Center});
  root.Children.Add(brand);
  var toolbar=new Grid{Padding=new Thickness(12,0,12,0),BorderBrush=Brush(220,227,236),BorderThickness=new Thickness(0,0,0,1)};
  toolbar.ColumnDefinitions.Add(new ColumnDefinition());
  toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  var navigation=new StackPanel{Orientation=Orientation.Horizontal,Spacing=5};
  backButton=NavigationButton("\uE72B","Kembali · Alt+←",()=>Travel(-1));
  forwardButton=NavigationButton("\uE72A","Maju · Alt+→",()=>Travel(1));
  navigation.Children.Add(backButton);
  navigation.Children.Add(forwardButton);
  var home=new Button{Content=IconLabel("\uE80F","Beranda"),MinHeight=49,Padding=new Thickness(13,11,13,11),Background=Brush(255,255,255),Foreground=Brush(7,103,220),BorderThickness=new Thickness(0,0,0,3),BorderBrush=Brush(7,103,220)};
  centeredHomeNavigation=home;home.Click+=(_,_)=>ShowHome();
  navigation.Children.Add(home);
  // The shortcuts call the same Travel steps as the back and forward buttons.
  AddNavigationShortcut(navigation,VirtualKey.Left,()=>Travel(-1));
  AddNavigationShortcut(navigation,VirtualKey.Right,()=>Travel(1));
  toolbar.Children.Add(navigation);
  var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=5,VerticalAlignment=VerticalAlignment.Center};
  var history=HistoryButton("history","Riwayat",true,false);history.Click+=(_,_)=>ShowHistory();actions.Children.Add(history);
  var menu=new Button{Content=IconLabel("\uE700","Menu"),BorderThickness=new Thickness(0),Background=Brush(255,255,255),MinHeight=40};
  var flyout=new MenuFlyout();
  void AddActionItem(string text,Action action){var item=new MenuFlyoutItem{Text=text};item.Click+=(_,_)=>action();flyout.Items.Add(item);}
  AddActionItem("Dokumen sesi",BuildDocumentHome);
  AddActionItem("Pengaturan",ShowSettings);AddActionItem("Bantuan",ShowHelp);AddActionItem("Assistant",ShowAssistant);AddActionItem("Administrasi",ShowAdmin);
  var desktop=BuildDesktopMenu();
  // Single throws unless the desktop menu holds exactly one MenuBar.
  var menus=desktop.Children.OfType<MenuBar>().Single();
  // Each top-level menu becomes a submenu of the flyout; its items are moved, not copied, so the
  // loops iterate over ToArray snapshots while the source collections shrink.
  foreach(var top in menus.Items.ToArray()) {
   var sub=new MenuFlyoutSubItem{Text=top.Title};
   foreach(var item in top.Items.ToArray()){top.Items.Remove(item);sub.Items.Add(item);}
   flyout.Items.Add(sub);
  }
  backButton=(Button)navigation.Children[0];
  forwardButton=(Button)navigation.Children[1];
  menu.Flyout=flyout;actions.Children.Add(menu);
  Grid.SetColumn(actions,1);toolbar.Children.Add(actions);
  ResponsiveLayout.Header(toolbar,navigation,actions,530,null);
  Grid.SetRow(toolbar,1);root.Children.Add(toolbar);
  return root;
 }
 /// <summary>
 /// Does nothing while work is active, an import runs or a message is open; otherwise shows the
 /// reader, relying on pdfReader being set by ShowPdfReader, and awaits the file pick.
 /// </summary>
 async Task OpenCenteredReaderAsync() {
  if(active is not null||importing||messageOpen)return;
  ShowPdfReader();await pdfReader!.PickAsync();
 }
}
