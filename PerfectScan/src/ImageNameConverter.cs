/*
 * A binding converter that turns an isolated-storage file path into a BitmapImage, giving null
 * when no such file exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.IsolatedStorage;

namespace PerfectScan
{
    public class ImageNameConverter : System.Windows.Data.IValueConverter
        {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The store is opened for each conversion and disposed before returning, and the file
            // stream is closed right after SetSource reads it.
            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();
            BitmapImage image = null;
            if (isoFile.FileExists((String) value))
            {
                IsolatedStorageFileStream iss = isoFile.OpenFile((String)value, FileMode.Open);
                image = new BitmapImage();
                image.SetSource(iss);
                iss.Close();
            }
            isoFile.Dispose();
            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Because this throws, bindings that use this converter can only be one-way.
            throw new NotSupportedException();
        }

        }
    }
