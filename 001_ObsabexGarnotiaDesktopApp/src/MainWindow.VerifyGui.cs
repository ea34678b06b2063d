using System;
using System.Collections.Generic;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    sealed partial class gm {
    public List<string> report;
    public MainWindow dqa;
    public string output;
    /// <summary>
    /// Stops the run at the first failed check. Only passes are recorded.
    /// </summary>
    internal void dqb(bool ok,string label){if(!ok) throw new InvalidOperationException(label);report.Add("PASS "+label);}
    internal async System.Threading.Tasks.Task dqc(){ dqa.root.UpdateLayout(); await System.Threading.Tasks.Task.Delay(300); dqa.root.UpdateLayout(); }
}
}
