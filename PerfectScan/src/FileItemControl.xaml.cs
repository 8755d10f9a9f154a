/*
 * A plain user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace PerfectScan
{
    public partial class FileItemControl : UserControl
    {
        public FileItemControl()
        {
            InitializeComponent();
        }
    }
}
