/*
 * Helps GUI verification: Check throws InvalidOperationException naming the label, else logs "PASS
 * label".
 */
using System;
using System.Collections.Generic;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private sealed partial class NativeFixtureDriver {
    public List<string> report;
    public MainWindow window;
    public string output;
    internal void Check(bool ok,string label){if(!ok) throw new InvalidOperationException(label);report.Add("PASS "+label);}
    /// <summary>
    /// Refreshes layout, waits 300 ms, then refreshes again.
    /// </summary>
    internal async System.Threading.Tasks.Task SettleAsync(){ window.root.UpdateLayout(); await System.Threading.Tasks.Task.Delay(300); window.root.UpdateLayout(); }
}
}
