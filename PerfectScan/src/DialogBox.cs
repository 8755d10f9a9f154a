using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace PerfectScan
{
	/// <summary>
	/// It wraps UserControl, and has Show/Hide functionality
	/// </summary>
	public class DialogBox
	{
		/// <summary>
		/// _isActive is only reset by Hide; Show does not set it.
		/// </summary>
		internal UserControl _dialogControl;
		internal bool _isActive;

		public DialogBox(UserControl dialogControl)
		{
			_dialogControl = dialogControl;
			_isActive = false;
		}

		public void Show()
		{
			_dialogControl.Visibility = Visibility.Visible;			
		}

		// Hide also sets _isActive to false
		public void Hide()
		{
            _isActive = false;
			_dialogControl.Visibility = Visibility.Collapsed;
		}
	}
}
