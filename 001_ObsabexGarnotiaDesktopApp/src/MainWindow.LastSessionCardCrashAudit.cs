// An audit of a "resume last session" home card built on members that stand in no file
// (SaveLastSession, HomeLatestCard, FileOperation, Page(n).ShowCompleted, Window.Light()):
// kept out of the build (see the project file), as is its --audit switch in DesktopApplication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    internal async Task AuditCrashStabilityAsync(string output)
    {
        SaveLastSession("Gabung");
        HomeLatestCard? first = FindChildByName<HomeLatestCard>(root, "Terakhir: Gabung");
        // If the card is not found, the resume step and its delay are skipped.
        if (first is not null)
        {
            HomeLatestResume? resume = FindChildByName<HomeLatestResume>(first, "Lanjutkan Gabung");
            if (resume is not null) await resume.ActivateAsync();
            // Gives the resumed tool 800 ms before the next session is saved.
            await Task.Delay(800);
        }
        SaveLastSession("Compress");
        // Unlike the first lookup, this one is not guarded; a missing card throws.
        FindChildByName<HomeLatestCard>(root, "Terakhir: Compress")!.Dispatch("compress");
        await WaitForAuditVisualsAsync();
        FileOperation.SetPreviewPath(Path.Combine(libraryTestPath!, "crop.pdf"));
        // The same preview path serves as result root, sole output and preview.
        Page(3).ShowCompleted(new(true, "Kompresi selesai.", root : FileOperation.PreviewPath, paths : [FileOperation.PreviewPath], previewPath : FileOperation.PreviewPath), BeginResult);
        await WaitForAuditVisualsAsync();
        Window.Light().CapturePng($"{output}/compress-crashs-stored-result.png");
    }
}
