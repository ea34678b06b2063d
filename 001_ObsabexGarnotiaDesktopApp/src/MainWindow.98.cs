using Microsoft.UI.Xaml;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
}
