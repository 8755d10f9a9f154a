/*
 * A list item control that holds one Signature; the picker dialog builds one per signature and
 * reads it back through GetSignature when that item's delete button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public partial class SignatureItemControl : System.Windows.Controls.UserControl
    {
        Signature _signature = null;

        public SignatureItemControl(Signature sign)
        {
            InitializeComponent();

            // Stored as passed in, so a null argument is kept and later returned by GetSignature.
            _signature = sign;
        }

        /// <summary>
        /// Gets the associated signature.
        /// </summary>
        /// <returns></returns>
        public Signature GetSignature()
        {
            return _signature;
        }
    }
}
