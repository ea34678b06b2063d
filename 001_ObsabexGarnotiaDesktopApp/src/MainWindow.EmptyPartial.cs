#pragma warning disable CA1001, CA2000, CA2213, MA0004, MA0021, MA0046, MA0051, MA0053, MA0060, MA0063, MA0134, MA0146, MA0147, MA0149, CS1998
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.System.Threading;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
}
#pragma warning restore CA1001, CA2000, CA2213, MA0004, MA0021, MA0046, MA0051, MA0053, MA0060, MA0063, MA0134, MA0146, MA0147, MA0149, CS1998
