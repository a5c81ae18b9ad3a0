/*
 * Plain window that only loads its XAML-defined content, with no further logic.
 */
using System.Windows;

namespace Minetia
{
    /// <summary>
    /// WindowContactUs.xaml 的交互逻辑
    /// </summary>
    public partial class WindowContactUs : Window
    {
        public WindowContactUs()
        {
            InitializeComponent();
        }
    }
}
