using BrivoLin.Views.Utils;

namespace TORLENIX.RevitConnector.UI.Views;

public partial class ImportCableTraysWindow : WindowBase
{
    public ImportCableTraysWindow()
    {
        InitializeComponent();
    }
}
