/*
 * Holds one stored document's details and exposes them as ready-formatted, read-only strings for
 * data binding, plus two writable UI flags. Only DocumentVisibility raises PropertyChanged; every
 * other value is fixed at construction or, for IsSelected, changed without notice.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace PerfectScan
{
    public class DocumentDisplayRecord : INotifyPropertyChanged
    {
        private string _dirName;
        private string _title;
        private string _thumbnail;
        private DateTime _dateTime;
        private long _size;
        private int _pageCount;
        private bool _isSelected;
        private Visibility _visibility;

        /// <summary>
        /// Every record starts unselected and visible. The caller supplies the size in bytes and
        /// the raw timestamp, and the getters format them on each read.
        /// </summary>
        public DocumentDisplayRecord(string dirName,string title, string thumbnail, DateTime dateTime, long size, int pageCount)
        {
            _title = title;
            _thumbnail = thumbnail;
            _dateTime = dateTime;
            _size = size;
            _pageCount = pageCount;
            _dirName = dirName;
            _isSelected = false;
            _visibility = Visibility.Visible;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            // The null check skips raising the event when no handler is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public string DirName
        {
            get { return _dirName; }
        }

        public string Title
        {
            get { return _title; }
        }

        public string Thumbnail
        {
            get { return _thumbnail; }
        }

        public string DateTime
        {
            // Uses the current culture's short date and short time patterns, joined by one space.
            get { return _dateTime.ToShortDateString() + " " + _dateTime.ToShortTimeString(); }
        }

        public string Size
        {
            // Converts bytes to mebibytes with two decimals: 1572864 bytes gives 1572864 / 1048576
            // = 1.5, shown as "1.50 Mb".
            get { return string.Format("{0:0.00}", (float)_size / (1024 * 1024)) + " Mb"; }
        }

        public string PageCount
        {
            get { return _pageCount.ToString(); }
        }

        public Boolean IsSelected
        {
            get { return _isSelected; }
            // Setting this raises no PropertyChanged, so a bound view only sees the new value when
            // it reads the property again.
            set { _isSelected = value; }
        }

        public Visibility DocumentVisibility
        {
            get { return _visibility; }
            set
            {
                _visibility = value;
                NotifyPropertyChanged("DocumentVisibility");
            }
        }


    }
}
