/*
 * Builds the report window's XAML-defined content; the code-behind adds no logic.
 */
using System.Windows;
using LorroFen.Models;
using LorroFen.Services;

namespace LorroFen.Views
{
    public partial class BcfExportReportView : Window
    {
        public BcfExportReportView()
        {
            InitializeComponent();
        }
    }
}
