using System.Windows.Ink;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using jpeginfoph;
using fpdfph;

using System.Windows.Threading;

namespace PerfectScan
{
  /// <summary>
  /// The explicit values are fixed, so a stored or passed integer keeps mapping to the same format.
  /// </summary>
  public enum PageFormatType
  {
      Letter = 0, 
      Legal = 1,
      A4 = 2
  };

  public enum PageOrientationType
  {
      Portrait = 0,
      Landscape = 1
  };
}
