/*
 * Project options window based on WindowBase. The constructor loads its XAML layout and sets the
 * labels that have a Localizations key; the class is internal, so XAML cannot name it.
 */
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Resources;
using BrivoLin.Views.Utils;
using System.Windows;
using System.Windows.Controls;

namespace TORLENIX.RevitConnector.UI.Views
{   
    public partial class ProjectOptionsWindow : WindowBase
    {     
        public ProjectOptionsWindow()
        {
            InitializeComponent();
            Title = Localizations.Ribbon_ButtonProjectOptions;
            ProjectLabel.Text = Localizations.Ribbon_TooltipSelectedProject;
            VentLabel.Text = Localizations.Discipline_Vent;
            PipeLabel.Text = Localizations.Discipline_Pipe;
            ElecLabel.Text = Localizations.Discipline_Elec;
        }
    }
}
