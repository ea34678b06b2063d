using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// What the XAML compiler makes of an App.xaml that holds only the app's resources; the app has no
/// .xaml files. The XAML runtime asks the application for the types those resources name, and the
/// application passes the question on to the WinUI controls' own provider.
/// </summary>
public sealed partial class DesktopApplication : IXamlMetadataProvider
{
    private XamlControlsXamlMetaDataProvider? controlsMetadata;

    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // The file types of the history screen's PDF picker (PickHistoryPdfAsync).
        Resources["PdfTypes"] = new[] { ".pdf" };
    }

    public IXamlType GetXamlType(Type type) => (controlsMetadata ??= new()).GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => (controlsMetadata ??= new()).GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => (controlsMetadata ??= new()).GetXmlnsDefinitions();
}
