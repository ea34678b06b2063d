namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private sealed partial class LiveEditor
    {
        private sealed partial record OriginalInlineDraft
        {
        }
    }
}
