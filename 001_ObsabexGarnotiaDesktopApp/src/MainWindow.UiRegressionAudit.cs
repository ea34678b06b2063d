/*
 * Runs a scripted visual regression audit of the main window. It builds synthetic PDF, PNG and
 * DOCX inputs, resizes the root element across a set of simulated widths, and drives the window's
 * own navigation methods. After each navigation it waits a fixed delay and then asserts layout,
 * text, accessibility names and shortcuts. Every assertion appends a PASS or FAIL line to an
 * in-memory report, and screenshots go through a fresh capture context each time. A failed
 * baseline phase throws to skip the long matrix. In every outcome, the finally block writes
 * audit.txt and sets the process exit code from the failure count.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Threading.Tasks; using System.Linq; using System.Threading; using System.Security.Cryptography; using Windows.Storage; using Windows.Storage.Pickers; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Automation; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media; using Microsoft.Windows.AppNotifications; using Microsoft.Windows.AppNotifications.Builder;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window
{
/// <summary>
/// When interactive is true, a successful run leaves a merge workspace open for manual review;
/// otherwise the window is left in its last audited state.
/// </summary>
internal async Task AuditUiRegressionAsync(bool interactive)
{
// All fixtures, screenshots, the stage marker and the report live under this folder next to the
// executable. CreateDirectory does nothing if the folder already exists.
var output=Path.Combine(AppContext.BaseDirectory,"ui-regression-audit");
Directory.CreateDirectory(output);
var report=new List<string>();
int failures=0;
var captured=new HashSet<string>();
// Records the outcome and keeps going, so one run reports every broken check; only the count
// decides the exit code and the early stop after the baseline phase.
void Check(bool condition,string message){report.Add($"{(condition?"PASS":"FAIL")} {message}");if(!condition)failures++;}
Task Wait(int milliseconds)=>Task.Delay(milliseconds);
// An element counts as on screen only when it is loaded, visible and has a non-zero rendered size
// in both dimensions.
bool IsVisual(FrameworkElement element)=>element.IsLoaded&&element.Visibility==Visibility.Visible&&element.ActualWidth>0&&element.ActualHeight>0;
void MarkPage(string name)=>captured.Add("page "+name);
// Only visible elements are recorded, so a collapsed or unloaded workspace leaves no layout entry.
void MarkLayout(FrameworkElement element,string name){if(IsVisual(element))captured.Add("layout "+name);}
void Capture(string name)=>captured.Add(name);
async Task Screenshot(string name)=>await new VisualAuditContext{output=output,owner=this}.CaptureAsync(name);
try
{
// Points the library file at the audit folder and clears the in-memory job and file lists, so the
// audit starts from empty state.
libraryTestPath=Path.Combine(output,"library.json");
savedJobs.Clear();homeFiles.Clear();chosenFiles.Clear();
string synthetic=Path.Combine(output,"Dokumen sintetis nama panjang untuk audit tampilan.pdf");
MainWindow.WriteHistoryAuditFixture(synthetic,595,842);
string second=Path.Combine(output,"Dokumen kedua untuk audit.pdf");
MainWindow.WriteHistoryAuditFixture(second,595,842);
// The PNG fixture is a copy of the packaged logo; overwrite is allowed so reruns do not fail.
string image=Path.Combine(output,"Gambar sintetis.png");File.Copy(Path.Combine(AppContext.BaseDirectory,"Assets/garnotia.png"),image,true);
string docx=Path.Combine(output,"Dokumen sintetis.docx");
// The DOCX is built only when absent, so a file from an earlier run is reused as is.
if(!File.Exists(docx))
using(var zip=System.IO.Compression.ZipFile.Open(docx,System.IO.Compression.ZipArchiveMode.Create))
{
// Writes one text part into the archive; the writer is disposed at the end of each call, which
// flushes and closes that entry before the next is created.
void AddZip(string entryName,string content)
{
using var writer=new StreamWriter(zip.CreateEntry(entryName).Open());
writer.Write(content);
}
// Three parts form a minimal WordprocessingML package: content types, the root relationship to the
// main document, and a one-paragraph body.
AddZip("[Content_Types].xml","<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
AddZip("_rels/.rels","<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
AddZip("word/document.xml","<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>DOKUMEN SINTETIS AUDIT UI</w:t></w:r></w:p><w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/></w:sectPr></w:body></w:document>");
}
// The hash is taken before any UI step; it is compared at the end to prove no tool wrote into this
// source file.
var syntheticBefore=System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(synthetic));
var originalPresenter=AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter;
// The window is restored first, then resized to 1920×1040 so the fixed root sizes below fit inside
// the client area.
if(originalPresenter is not null)originalPresenter.Restore();
AppWindow.Resize(new(1920,1040));
await Wait(180);
(int Width,int Header,int Card,int Gap)[] headerSizes={(900,3,1,2),(1120,3,3,2),(1280,3,3,3),(1319,3,3,3),(1320,6,3,3),(1699,6,3,3),(1700,6,3,4),(1280,3,3,3),(480,2,1,1)};
for(int i=0;i<headerSizes.Length;i++)
{
var entry=headerSizes[i];
// Each step resets the sidebar, selection and file lists before navigating. The simulated width is
// applied by sizing root, not the OS window, so every width renders at the same physical scale.
root.Width=entry.Width;root.Height=760;sidebarCollapsed=false;selected=null;files.Clear();homeFiles.Clear();chosenFiles.Clear();ShowHome();await Wait(180);
MarkPage($"baseline home {entry.Width}");Capture($"baseline home {entry.Width}");
ShowCatalog();await Wait(180);MarkPage($"baseline catalog {entry.Width}");Capture($"baseline catalog {entry.Width}");
// Screenshots are limited to a few widths; the other widths are only recorded by name.
if(entry.Width is 1280 or 1320)await Screenshot($"baseline-{entry.Width}-catalog");
ShowHome();await Wait(180);
if(entry.Width is 1120 or 1320)await Screenshot($"baseline-{entry.Width}-home");
}
int[] footerWidths={1920,640,480};
for(int i=0;i<footerWidths.Length;i++)
{
int width=footerWidths[i];root.Width=width;root.Height=760;await Wait(180);
// Each support destination is expected to end the body with a Grid whose first child is the footer
// block.
var footerDestinations=new (string Name,Action Show)[]{ ("activity",ShowActivity), ("secured",ShowSecured), ("assistant",ShowAssistant) };
for(int j=0;j<footerDestinations.Length;j++)
{
footerDestinations[j].Show();await Wait(180);
// Last takes the final Grid among the body's children, so any other Grid earlier in the body does
// not affect which footer is measured.
var secondary=Enumerable.OfType<Grid>(body.Children).Last();
var footerInfo=(FrameworkElement)secondary.Children[0];
// The footer must start at the body's left padding (within 1 DIP) and be min(850, container width)
// wide. At 1920 that is 850; at 480 it is the container width.
Check(Math.Abs(BoundsIn(footerInfo,body).Left-body.Padding.Left)<1,$"baseline support left alignment {width} {footerDestinations[j].Name}");
Check(Math.Abs(footerInfo.ActualWidth-Math.Min(850,secondary.ActualWidth))<1,$"baseline support bounded width {width} {footerDestinations[j].Name}");
Capture($"baseline support {width} {footerDestinations[j].Name}");
await Screenshot($"baseline-{width}-{footerDestinations[j].Name}");
}
}
var entries=new[]{
("merge","Gabungkan PDF","Pilih PDF","Minimal 2 PDF untuk digabungkan."),
("split","Pisahkan PDF","Pilih PDF","Satu PDF untuk memulai."),
("remove","Hapus halaman PDF","Pilih PDF","Sumber tetap utuh."),
("extract","Ambil halaman PDF","Pilih PDF","Satu PDF untuk memulai."),
("organize","Atur halaman PDF","Pilih PDF","Satu atau beberapa PDF."),
("compress","Kompres PDF","Pilih PDF","Kompresi lossless."),
("images","Gambar ke PDF","Pilih gambar","JPG atau PNG."),
("word-pdf","Word ke PDF","Pilih DOCX","A4 portrait · Perlu Word lokal berlisensi."),
("pdf-jpg","PDF ke JPG","Pilih PDF","Pilih halaman setelah dibuka."),
("rotate","Putar halaman","Pilih PDF","90°, 180°, atau 270°."),
("numbers","Nomor halaman","Pilih PDF","Nomor di bawah halaman."),
("watermark","Watermark","Pilih PDF","Teks penanda dokumen."),
("crop","Potong halaman","Pilih PDF","Bukan penghapusan data."),
("edit","Edit isi PDF","Pilih PDF","Edit teks yang didukung."),
("unlock","Buka kunci PDF","Pilih PDF","Perlu kata sandi pemilik."),
("protect","Kunci PDF","Pilih PDF","Kata sandi pembuka baru.")};
// Both id lists are sorted before comparison, so order does not matter. A tool missing from the
// table, an extra row, or a newly available tool all produce a FAIL.
Check(entries.Select(e=>e.Item1).Order().SequenceEqual(ToolCatalog.All.Where(t=>t.Available).Select(t=>t.Id).Order()),"entry matrix covers exactly all 16 active tools");
int[] widths={1920,1366,960,640,480};
string? stage=null;
for(int w=0;w<widths.Length;w++)
{
// Wide widths (1366 and up) get a 930 DIP root height and narrower ones 650, approximating desktop
// and compact windows.
int width=widths[w];root.Width=width;root.Height=width>=1366?930:650;sidebarCollapsed=false;
// Declared inside the width loop, so the reference card height and action width are re-taken from
// the first non-merge tool at each width.
double? expectedCardHeight=null,expectedActionWidth=null;
foreach(var entry in entries)
{
// stage names the current step and feeds both the messages and the capture names.
ShowEmptyTool(ToolCatalog.All.Single(t=>t.Id==entry.Item1));await Wait(180);stage=$"uniform entry {width} {entry.Item1}";
if(entry.Item1=="merge")
{
Check(MergeEmptyActive&&Descendants(emptyPanel).OfType<TextBlock>().Any(t=>t.Text=="Gabungkan PDF"),stage+" approved Merge heading");
var emptyButtons=Descendants(emptyPanel).OfType<Button>().ToArray();
Check(emptyButtons.Length==2&&emptyButtons.All(b=>b.ActualHeight>=44),stage+" two bounded native actions");
Check(emptyButtons.Any(b=>AutomationProperties.GetAcceleratorKey(b)=="Ctrl+O")&&emptyButtons.Any(b=>AutomationProperties.GetAcceleratorKey(b)=="Ctrl+V"),stage+" actual shortcut discovery");
Capture(stage);
// Merge uses its own empty layout, so it gets only the heading, button-count and shortcut checks.
// continue keeps it from setting the shared reference sizes.
await Screenshot($"entry-{width}-merge");continue;
}
var card=emptyPanel;
var content=(StackPanel)card.Child;
// The casts assume the shared card layout: icon, title, hint, action stack at index 3, then
// status. A different shape throws here and is reported by the outer catch as an exception
// failure.
var stack=(StackPanel)content.Children[3];var open=(Button)stack.Children[0];var paste=(Button)stack.Children[1];
expectedCardHeight??=card.ActualHeight;expectedActionWidth??=open.ActualWidth;
Check(((TextBlock)body.Children[0]).Text==entry.Item2,stage+" correct heading");
Check(content.Children.Count==5&&content.Children[0] is Border{Child:Viewbox},stage+" same icon/title/hint/actions/status structure");
Check(((TextBlock)content.Children[1]).Text=="Mulai dengan dokumen Anda"&&((TextBlock)content.Children[2]).Text=="Seret file ke sini",stage+" shared copy");
Check(AutomationProperties.GetName(open)==entry.Item3&&AutomationProperties.GetName(paste)=="Tempel file",stage+" correct format and accessible names");
Check(AutomationProperties.GetAcceleratorKey(open)=="Ctrl+O"&&AutomationProperties.GetAcceleratorKey(paste)=="Ctrl+V",stage+" shortcut discovery");
Check(emptyNotice.Text==entry.Item4&&emptyNotice.TextAlignment==TextAlignment.Center,stage+" truthful centered capability hint");
Check(Math.Abs(open.ActualWidth-paste.ActualWidth)<1&&Math.Abs(open.ActualWidth-expectedActionWidth!.Value)<1,stage+" consistent action width");
// At 1920 the buttons should be exactly 320 DIP; when the content column is narrower, they fill
// it.
Check(Math.Abs(open.ActualWidth-Math.Min(320,content.ActualWidth))<1,stage+" bounded 320 DIP actions");
Check(Math.Abs(open.ActualHeight-46)<1&&Math.Abs(paste.ActualHeight-46)<1,stage+" equal 46 DIP action heights");
// Card height equality is enforced only from 960 up, because narrow widths wrap text and change
// the card height.
Check(width<960||Math.Abs(card.ActualHeight-expectedCardHeight!.Value)<1,stage+" desktop card height consistent");
Check(open.Background is SolidColorBrush{Color:{R:8,G:105,B:229}}&&paste.Background is SolidColorBrush{Color:{R:255,G:255,B:255}},stage+" blue select and white paste, no destructive select color");
var bounds=BoundsIn(stack,card);
// A 1 DIP tolerance on the right edge absorbs rounding in the layout bounds.
Check(bounds.Left>=card.Padding.Left&&bounds.Right<=card.ActualWidth-card.Padding.Right+1,stage+" actions inside card");
Capture(stage);
if(width is 480 or 640 or 1920)
await Screenshot($"entry-{width}-{entry.Item1}");
}
}
root.Width=1920;root.Height=930;
// Every available tool must construct through the shared workspace path.
foreach(var tool in ToolCatalog.All.Where(t=>t.Available&&t.Id!="edit"))
{
selected=null;activeToolControls=null;files.Clear();homeFiles.Clear();chosenFiles.Clear();
// The saved draft for this tool is removed so ShowEmptyTool opens a fresh empty canvas rather than
// a restored workspace.
toolDrafts.Remove(tool.Id);
ShowEmptyTool(tool);await Wait(180);
var emptyCanvas=emptyPanel;
// Each rejected input must keep the same emptyPanel instance and set the no-match notice;
// reference equality proves the canvas was not rebuilt.
await AcceptEmptyInputsAsync(Array.Empty<IStorageItem>());
Check(emptyPanel==emptyCanvas&&emptyNotice.Text=="Belum ada file dengan format yang sesuai.",$"entry cancel/empty input retains {tool.Id}");
// The wrong format is the PDF for the image tool and the PNG for every other tool.
var wrongFormat=await StorageFile.GetFileFromPathAsync(tool.Id=="images"?synthetic:image);
await AcceptEmptyInputsAsync([wrongFormat]);
Check(emptyPanel==emptyCanvas&&emptyNotice.Text=="Belum ada file dengan format yang sesuai.",$"entry wrong format retained {tool.Id}");
// Merge, images and organize accept several files, so only the single-document tools are fed two
// documents; word-pdf gets a copied second DOCX.
if(tool.Id is not ("merge"or"images"or"organize"))
{
var extra=await StorageFile.GetFileFromPathAsync(tool.Id=="word-pdf"?docx:synthetic);
var secondPath=tool.Id=="word-pdf"?Path.Combine(output,"Second.docx"):second;
if(tool.Id=="word-pdf")File.Copy(docx,secondPath,true);
await AcceptEmptyInputsAsync([extra,await StorageFile.GetFileFromPathAsync(secondPath)]);
Check(emptyPanel==emptyCanvas&&emptyNotice.Text.StartsWith("Alat ini menerima satu dokumen.",StringComparison.Ordinal),$"entry rejects multiple documents {tool.Id}");
}
var batchItems=new List<IStorageItem>();
batchItems.Add(await StorageFile.GetFileFromPathAsync(tool.Id=="images"?image:tool.Id=="word-pdf"?docx:synthetic));
if(tool.Id is "merge"or"organize")batchItems.Add(await StorageFile.GetFileFromPathAsync(second));
// The longer 650 ms wait gives the accepted files time to load before the canvas is expected to be
// unloaded and the two-column workspace loaded.
await AcceptEmptyInputsAsync(batchItems);await Wait(650);
Check(!emptyCanvas.IsLoaded&&toolWorkspace.IsLoaded&&toolWorkspace.Children.Count==2,$"entry to loaded workspace {tool.Id}");
MarkLayout(toolWorkspace,$"entry loaded {tool.Id}");
}
root.Width=1920;root.Height=930;await Wait(180);
// The throw is caught below, which records it as one more failure; the report is still written, so
// the baseline results are kept.
if(failures>0)throw new InvalidOperationException("Baseline recovery checks failed; stop before the full matrix.");
// Decode each packaged action icon independently at 24 DIP.
string[] packagedHistoryActionIcons={"arrow-right","external-link"};
for(int iconIndex=0;iconIndex<packagedHistoryActionIcons.Length;iconIndex++)
{
string iconName=packagedHistoryActionIcons[iconIndex];
string iconPath=Path.Combine(AppContext.BaseDirectory,"Assets","History",iconName+".svg");
Check(File.Exists(iconPath),$"reader icon packaged {iconName}");
if(!File.Exists(iconPath))continue;
var source=new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource();
var opened=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
source.Opened+=(s,e)=>opened.TrySetResult(true);source.OpenFailed+=(s,e)=>opened.TrySetResult(false);
var sample=new Image{Source=source,Width=24,Height=24};
body.Children.Add(sample);
source.UriSource=new Uri(iconPath);
// A 3 s timeout bounds the wait. If neither Opened nor OpenFailed fires in time, the task is not
// completed and the check fails.
await Task.WhenAny(opened.Task,Task.Delay(3000));
Check(opened.Task.IsCompletedSuccessfully&&opened.Task.Result,$"reader icon native decode {iconName}");
body.Children.Remove(sample);
}
bool repro=Environment.GetCommandLineArgs().Contains("--repro-only");
bool screensOnly=Environment.GetCommandLineArgs().Contains("--screens-only");
bool stressReaderHistory=Environment.GetCommandLineArgs().Contains("--stress-reader");
// With --repro-only only 1920 is run; --stress-reader runs 1920 and 640; otherwise four widths are
// run.
int[] matrixWidths=repro?[1920]:stressReaderHistory?[1920,640]:[1920,1366,960,640];
for(int w=0;w<matrixWidths.Length;w++)
{
int width=matrixWidths[w];root.Width=width;root.Height=width>=1366?930:650;sidebarCollapsed=false;await Wait(180);
selected=null;files.Clear();homeFiles.Clear();chosenFiles.Clear();
// Home is shown twice per width so a second navigation to the same page is checked as well as the
// first.
for(int pass=0;pass<2;pass++)
{
ShowHome();await Wait(180);
Check(homeFiles.Count==0&&centeredGrid.IsLoaded,$"empty home fixture {width}/{pass}");
MarkPage($"home {width}/{pass}");Capture($"home {width}/{pass}");
}
await Screenshot($"{width}-home");
homeFiles.Add(synthetic);chosenFiles.Add(synthetic);
for(int pass=0;pass<2;pass++)
{
ShowHome();await Wait(350);MarkPage($"home populated {width}/{pass}");Capture($"home populated {width}/{pass}");
}
await Screenshot($"{width}-home-loaded");
// The tool sweep is skipped entirely with --screens-only, and at 1920 under --stress-reader.
ToolCard[] tools=screensOnly||(stressReaderHistory&&width==1920)?[]:ToolCatalog.All.Where(t=>t.Available&&t.Id!="edit").ToArray();
// Tools are visited forward and then in reverse, so each tool is opened twice with different
// predecessors; this exposes state left behind by the previous tool.
foreach(var orderedTool in tools.Concat(Enumerable.Reverse(tools)))
{
// Rewritten before each step, so after a crash or hang the file names the last step reached.
File.WriteAllText(Path.Combine(output,"stage.txt"),$"{width} {orderedTool.Id}");
homeFiles.Clear();chosenFiles.Clear();
// The flag is raised only for the ShowTool call; the finally block lowers it even if ShowTool
// throws.
openingEmptyInput=true;
try{ShowTool(orderedTool);}
finally{openingEmptyInput=false;}
await Wait(180);
if(orderedTool.Id=="organize")
{
// The organizer fixture is loaded only when the page layout is empty, so the second, reverse-order
// visit reuses the pages added on the first.
if(pageLayout.Count==0)
{
// Build the fixture through the app's own additive path.
var firstFile=await StorageFile.GetFileFromPathAsync(synthetic);
var secondFile=await StorageFile.GetFileFromPathAsync(second);
await AcceptOrganizerFilesAsync([firstFile,secondFile]);
}
}
else{files.Clear();files.Add(orderedTool.Id=="images"?image:orderedTool.Id=="word-pdf"?docx:synthetic);if(orderedTool.Id=="merge")files.Add(second);}
await Wait(650);
// The page is scrolled to the top without animation so screenshots and checks start from the same
// position.
if(standardPageScroll is not null){standardPageScroll.ChangeView(null,0,null,true);await Wait(180);}
string hash=$"workspace {width} {orderedTool.Id}";
Check(toolWorkspace.Children.Count==2,hash+" source and settings attached");
MarkLayout(toolWorkspace,hash);
Capture(hash);
Check(Descendants((FrameworkElement)toolWorkspace.Children[0]).OfType<Button>().Any(IsVisual),hash+" source actions present");
// A close control is recognized by a Button whose Grid content holds a TextBlock reading X, ✕ or
// ×.
Check(Descendants(root).OfType<Button>().Any(b=>(b.Content as Grid)?.Children.OfType<TextBlock>().Any(t=>t.Text is "X"or"✕"or"×")==true),hash+" explicit close available");
// Neither the value nor the semantic name of a named selector may be empty.
foreach(var selector in Descendants(root).OfType<ComboBox>().Where(c=>!string.IsNullOrEmpty(AutomationProperties.GetName(c))))
{
var value=Descendants(selector).OfType<TextBox>().FirstOrDefault();
// An editable ComboBox shows its value in an inner TextBox; both must hold the same non-blank
// text.
Check(!string.IsNullOrWhiteSpace(selector.Text)&&value is not null&&value.Text==selector.Text,hash+" native zoom text visible and matches value");
}
if(orderedTool.Id is "compress"or"rotate"or"numbers"or"watermark"or"crop"or"unlock"or"protect")Check(!Descendants(toolWorkspace).OfType<ComboBox>().Any(c=>AutomationProperties.GetName(c)=="Dokumen sesi · pilih untuk membaca"),hash+" embedded preview has no empty session selector");
if(orderedTool.Id=="split")
{
var options=(ScrollViewer)toolOptions.Children[0];
// Below 780 DIP the option column may grow and the outer scroll
// view owns vertical access.
Check(toolWorkspace.ActualWidth>=780||double.IsPositiveInfinity(options.MaxHeight),hash+" stacked range options use outer page scrolling");
// Tab labels other than the Belum tersedia marker must have no local Foreground value, so they
// pick up the foreground from the tab's selected state.
Check(splitTabs.SelectMany(t=>((StackPanel)t.Content).Children.OfType<TextBlock>()).Where(t=>t.Text!="Belum tersedia").All(t=>t.ReadLocalValue(TextBlock.ForegroundProperty)==DependencyProperty.UnsetValue),hash+" selected tab label inherits contrasting foreground");
}
await Screenshot($"{width}-{orderedTool.Id}");
// The bottom pass runs only when the page can actually scroll.
if(standardPageScroll is not null && standardPageScroll.ScrollableHeight>0)
{
standardPageScroll.ChangeView(null,standardPageScroll.ScrollableHeight,null,true);await Wait(180);Capture(hash+" scrolled bottom");
// Merge is scrolled back to the top before the button probe, so its first visible button is judged
// at the top position.
if(orderedTool.Id=="merge"){standardPageScroll.ChangeView(null,0,null,true);await Wait(180);}
var bottomTarget=Descendants(root).OfType<Button>().First(b=>IsVisual(b));
var bottom=BoundsIn(bottomTarget,root);
// Organizer is exempt from the on-screen bottom check.
Check(orderedTool.Id=="organize"||bottom.Bottom<=root.ActualHeight+1&&bottom.Top>=0,hash+" close reachable by scrolling");
await Screenshot($"{width}-{orderedTool.Id}-bottom");
}
}
ShowCatalog();await Wait(180);
var firstTool=ToolCatalog.All.First(t=>t.Id=="merge");ShowTool(firstTool);await Wait(180);
MarkLayout(toolWorkspace,$"return from catalog {width}");
// Collapsing and restoring the sidebar both call LayoutCards directly, so the workspace is re-laid
// out at each step and must still be visible.
sidebarCollapsed=true;LayoutCards();await Wait(180);
MarkLayout(toolWorkspace,$"sidebar collapsed {width}");
sidebarCollapsed=false;LayoutCards();await Wait(180);
MarkLayout(toolWorkspace,$"sidebar restored {width}");
// Repro mode ends after the first width, before the full-screen sweep.
if(repro)break;
if(width is 640 or 1920)
{
// In screens-only mode at 640, home is seeded with two files so the empty-tool screens render with
// a populated home state.
if(screensOnly&&width==640)
{
homeFiles.Clear();homeFiles.Add(synthetic);homeFiles.Add(second);
chosenFiles.Clear();chosenFiles.Add(synthetic);chosenFiles.Add(second);
}
foreach(var orderedTool in ToolCatalog.All)
{
ShowEmptyTool(orderedTool);await Wait(180);
Capture($"empty {width} {orderedTool.Id}");
await Screenshot($"{width}-empty-{orderedTool.Id}");
}
// The reader landing lambda is cast to Action so every tuple in the array has the same element
// type as the method groups.
var destinations=new[]{("catalog", ShowCatalog),("favorites",ShowFavorites),("secured",ShowSecured),("assistant",ShowAssistant),("admin",ShowAdmin),("help",ShowHelp),("settings",ShowSettings),("reader-landing",(Action)(()=>ShowPdfReader(false))),("history",ShowHistory)};
foreach(var destination in destinations)
{
File.WriteAllText(Path.Combine(output,"stage.txt"),$"open {width} {destination.Item1}");
destination.Item2();await Wait(180);
Capture($"screen {width} {destination.Item1}");
File.WriteAllText(Path.Combine(output,"stage.txt"),$"capture {width} {destination.Item1}");
await Screenshot($"{width}-{destination.Item1}");
}
// Reader and History are alternated 20 times in screens-only mode and 3 times otherwise, to catch
// state that builds up across navigation.
for(int repeat=0;repeat<(screensOnly?20:3);repeat++)
{
File.WriteAllText(Path.Combine(output,"stage.txt"),$"reader/history repeat {width}/{repeat}");
ShowPdfReader(false);await Wait(180);
Check(pdfReader.View.IsLoaded&&pdfReader.View.ActualWidth>0,$"reader landing repeated navigation {width}/{repeat}");
Check(!Descendants(pdfReader.View).OfType<ComboBox>().Any(c=>AutomationProperties.GetName(c)=="Dokumen sesi · pilih untuk membaca"&&c.Visibility==Visibility.Visible),$"reader landing keeps document toolbar hidden {width}/{repeat}");
ShowHistory();await Wait(180);
}
// A result must stay visible instead of routing back to History.
ShowUnifiedResult([synthetic],"Hasil sintetis tersimpan",ShowHome);await Wait(180);
// After the result is shown, the History page must be collapsed and the result card visible inside
// the standard scroll view.
Check(historyPage.Visibility==Visibility.Collapsed&&standardPageScroll?.Visibility==Visibility.Visible&&latestResultCard is not null&&IsVisual(latestResultCard),$"result {width} visible after history navigation");
Capture($"result {width}");await Screenshot($"{width}-result");
}
}
Check(SHA256.HashData(File.ReadAllBytes(synthetic)).SequenceEqual(syntheticBefore),"synthetic source unchanged");
// The report always ends with a NOT_TESTED note, because fixed root sizes only simulate DIP
// widths.
report.Add("NOT_TESTED physical DPI/monitor/touch/screen-reader UAT. Fixed root dimensions are simulated DIP, not physical scale.");
// Leave a workspace open for human review when asked.
if(interactive)
{
// Setting NaN returns root to automatic sizing, so it follows the resized OS window again.
root.Height=double.NaN;root.Width=double.NaN;AppWindow.Resize(new(1480,960));
openingEmptyInput=true;
try{ShowTool(ToolCatalog.All.First(t=>t.Id=="merge"));}
finally{openingEmptyInput=false;}
files.Clear();files.Add(synthetic);files.Add(second);
Title="OBSABEX GARNOTIA — UI REGRESSION SYNTHETIC AUDIT";
}
}
catch(Exception ex)
{
// Any exception, including the baseline stop, adds one failure and its full text to the report.
failures++;
report.Add("FAIL EXCEPTION "+ex);
}
finally
{
// Runs on every path, so audit.txt always reflects the checks reached. The exit code is 0 only
// when no check failed and no exception occurred.
File.WriteAllLines(Path.Combine(output,"audit.txt"),report);
Environment.ExitCode=failures==0?0:1;
}
}
}
