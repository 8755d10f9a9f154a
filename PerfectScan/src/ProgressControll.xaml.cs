/*
 * User control whose Text property reads and writes the text of its ProgressText element, defined
 * in the control's XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PerfectScan
{
	public partial class ProgressControll : UserControl
	{
		public ProgressControll()
		{
			this.InitializeComponent();
		}

		public string Text
		{
			get {
				return ProgressText.Text;
			}

			set {
				ProgressText.Text = value;
			}
		}
	}
}
