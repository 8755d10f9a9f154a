/*
 * Reports whether the app runs under a trial license, reading Marketplace license information once
 * and caching it in static fields. IsTrialAndNotification also asks the user to buy; accepting
 * clears the cache and opens the Marketplace page, so the next check reads the license again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PerfectScan
{
    public class TrialManager
    {
        static private bool _isTrial = false;
        static bool _isChecked = false;

        // Pops alert dialog if in trial step.
        public static bool IsTrialAndNotification()
        {
            bool isTrial = IsTrial();
            if (isTrial)
            {
                MessageBoxResult res = MessageBox.Show("This functionality is not accesible in trial step. Would you like to buy full version?","Info", MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.OK)
                {
                    // Cleared so the next IsTrial call reads the license again and sees a purchase
                    // made from the Marketplace page.
                    _isChecked = false;
                    LaunchMarketplaceBuy();
                }
            }
            return isTrial;
        }
         
        public static bool IsTrial()
        {
            if (!_isChecked)
            {
                Microsoft.Phone.Marketplace.LicenseInformation lic = new Microsoft.Phone.Marketplace.LicenseInformation();
                _isTrial = lic.IsTrial();
                _isChecked = true;
            }
            return _isTrial;
        }

        static private void LaunchMarketplaceBuy()
        {
            Microsoft.Phone.Tasks.MarketplaceDetailTask task;
            task = new Microsoft.Phone.Tasks.MarketplaceDetailTask();
            task.ContentIdentifier = null;
            task.ContentType = Microsoft.Phone.Tasks.MarketplaceContentType.Applications;
            task.Show();
        }
    }
}
