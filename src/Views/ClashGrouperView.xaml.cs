/*
 * Creates the window from its XAML; no other behaviour is defined here.
 */
using System.Windows;

namespace LorroFen.Views
{
    public partial class ClashGrouperView : Window
    {
        public ClashGrouperView()
        {
            InitializeComponent();
        }
    }
}
