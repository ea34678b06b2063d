/*
 * Audits the loaded Merge page's layout and accessibility and returns one result line per check.
 * It needs an idle Merge view with at least two inputs and built tiles. It checks the title row
 * and the collapsed limitations expander. It then checks each input card's action buttons, moving
 * keyboard focus through the strip to confirm it stays shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow:Microsoft.UI.Xaml.Window{
async Task<string[]> AuditMergeRevision(){
// Any unmet precondition throws instead of adding FAIL lines, so the audit never runs against a
// partly built view.
if(selected?.Id!="merge"||files.Count<2||active!=null||mergeTiles is null)throw new InvalidOperationException("Revision audit requires idle loaded Merge with two synthetic inputs.");
// Forces a layout pass so the tree walks below see the current visual children.
root.UpdateLayout();var report=new List<string>();
// Each check goes through Check (MainWindow.StaticTablesAndWindowHandlers.cs): a PASS or FAIL line, and exit code 1 on a failure.
void Expect(bool ok,string label,List<string> lines)=>Check(ok,label,ref lines);
var titleRow=body.Children[0] as Grid;
Expect(titleRow!=null&&Descendants(titleRow).OfType<ToggleButton>().Count()==1,"compact title and favorite share first row",report);
var limits=body.Children.OfType<Expander>().FirstOrDefault();
Expect(limits!=null&&!limits.IsExpanded,"development limitations default collapsed",report);
var header=limits?.Header as Grid;
Expect(header!=null&&Descendants(header).OfType<TextBlock>().Any(t=>t.Text=="Versi pengembangan · Periksa hasil sebelum digunakan."),"exact development summary",report);
var details=limits?.Content as StackPanel;
Expect(details!=null&&details.Children.OfType<TextBlock>().Any(t=>t.Text=="Batas pemrosesan: 100 MB · 1000 halaman"),"exact processing bounds",report);
foreach(var card in mergeCards.Values){
var actions=Descendants(card).OfType<Button>().ToArray();
Expect(actions.Length==3,"three actions per input card",report);
Expect(actions.All(b=>b.MinWidth>=44&&b.MinHeight>=44&&b.IsTabStop&&b.UseSystemFocusVisuals),"native keyboard focus and 44 DIP targets",report);
Expect(actions.Select(b=>b.Content?.ToString()).SequenceEqual(MergeRevisionActionOrder),"rotate remove preview order",report);
Expect(actions.All(b=>!string.IsNullOrWhiteSpace(AutomationProperties.GetName(b))),"all actions accessible names",report);
Expect(!actions.Any(b=>b.Content?.ToString()=="Keluarkan dari daftar"),"no large below-card remove button",report);
// The focus steps index the first two buttons and cast the first one's parent, so they run only
// when exactly three buttons exist.
if(actions.Length!=3)continue;
var strip=(StackPanel)actions[0].Parent;
Expect(actions[0].Focus(FocusState.Keyboard),"rotate reachable by keyboard",report);
// Short pause so focus-driven updates can apply before opacity and hit-testing are read.
await Task.Delay(30);
Expect(strip.Opacity==1&&strip.IsHitTestVisible,"keyboard focus reveals actions",report);
// Moves focus within the same strip to confirm it stays visible.
actions[1].Focus(FocusState.Keyboard);
await Task.Delay(30);
Expect(strip.Opacity==1&&strip.IsHitTestVisible,"moving focus within strip retains visibility",report);
}
return[.. report];}
}
