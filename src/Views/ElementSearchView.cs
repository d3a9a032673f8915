/*
 * Code-behind for a user control that only runs InitializeComponent.
 */
using System.Windows.Controls;

namespace LorroFen.Views
{
    public partial class ElementSearchView : UserControl
    {
        public ElementSearchView()
        {
            InitializeComponent();
        }
    }
}
