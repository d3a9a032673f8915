/*
 * Builds the export window from its XAML; this code-behind adds no behaviour beyond
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Navisworks.Api;
using LorroFen.Models;
using LorroFen.Services;

namespace LorroFen.Views
{
    public partial class BcfExportView : Window
    {
        public BcfExportView()
        {
            InitializeComponent();
        }
    }
}
