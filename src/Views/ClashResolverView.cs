/*
 * Code-behind that nudges the view model's offset: each quick button adds plus or minus 100 to one
 * of X, Y or Z.
 */
using System.Windows.Controls;
using System.Windows;
using LorroFen.ViewModels;

namespace LorroFen.Views
{
    public partial class ClashResolverView : UserControl
    {
        public ClashResolverView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each handler changes one axis by 100 units and passes zero for the other two.
        /// </summary>
        private void BtnQuickXPlus_Click(object sender, RoutedEventArgs e) => UpdateOffset(100, 0, 0);
        private void BtnQuickXMinus_Click(object sender, RoutedEventArgs e) => UpdateOffset(-100, 0, 0);
        private void BtnQuickYPlus_Click(object sender, RoutedEventArgs e) => UpdateOffset(0, 100, 0);
        private void BtnQuickYMinus_Click(object sender, RoutedEventArgs e) => UpdateOffset(0, -100, 0);
        private void BtnQuickZPlus_Click(object sender, RoutedEventArgs e) => UpdateOffset(0, 0, 100);
        private void BtnQuickZMinus_Click(object sender, RoutedEventArgs e) => UpdateOffset(0, 0, -100);

        private void UpdateOffset(double dx, double dy, double dz)
        {
            // Without a ClashResolverViewModel as DataContext the click is ignored; all three
            // additions run even for zero deltas.
            if (DataContext is ClashResolverViewModel vm)
            {
                vm.OffsetX += dx;
                vm.OffsetY += dy;
                vm.OffsetZ += dz;
            }
        }
    }
}
