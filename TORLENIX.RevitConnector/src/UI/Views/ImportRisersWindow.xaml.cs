/*
 * Code-behind that loads the risers import window's XAML layout on construction.
 */
using BrivoLin.Views.Utils;

namespace TORLENIX.RevitConnector.UI.Views;

public partial class ImportRisersWindow : WindowBase
{
    public ImportRisersWindow()
    {
        InitializeComponent();
    }
}
