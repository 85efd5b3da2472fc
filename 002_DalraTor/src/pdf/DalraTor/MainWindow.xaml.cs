using Microsoft.UI.Xaml;

namespace DalraTor;

/// <summary>
/// The main window. Hosts the tabbed documents, file open/drag-in, the document toolbar,
/// the find bar, and the account, license and XFA bars.
/// </summary>
public sealed partial class MainWindow : Window
{
}
