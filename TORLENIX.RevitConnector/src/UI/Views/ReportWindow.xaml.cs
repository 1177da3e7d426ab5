/*
 * Builds the modeless report window from its markup after the base class constructor runs; the
 * window adds no state or behaviour of its own here.
 */
using BelviLix.Common3.UI.Utils;
using System.Windows;
using System.Windows.Controls;
using BrivoLin.Utils;
using BrivoLin.Views.Utils;
using TORLENIX.RevitConnector.Resources;


namespace TORLENIX.RevitConnector.UI.Views
{
    /// <summary>
    /// Interaction logic for ReportWindow.xaml
    /// </summary>
    public partial class ReportWindow : ModelessWindowBase
    {
        public ReportWindow()
            : base()
        {
            InitializeComponent();
            Title = Localizations.AppName;
		}	
	}
}
