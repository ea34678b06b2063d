// Fields of MainWindow (MainWindow.ConstructorAndSessionFields.cs) that nothing reads or writes, typed with StandaloneBoardHost / LayoutLedgerScope, which exist in no file; kept here out of the build.

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    StandaloneBoardHost? splitPreviewHost;
    StandaloneBoardHost? mergePreviewHost;
    LayoutLedgerScope? mergeFileListLayoutLedger;
    LayoutLedgerScope? splitFileListLayoutLedger;
    LayoutLedgerScope? sourceThumbnailLayoutLedger;
}
