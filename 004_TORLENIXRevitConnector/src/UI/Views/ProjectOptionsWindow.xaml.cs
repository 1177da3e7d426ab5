/*
 * Project options window based on WindowBase. The constructor only loads its XAML layout.
 */
using TORLENIX.RevitConnector.Enums;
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
        }
    }
}
