/*
 * Shows the contents of one folder of a FileSystemAbstraction as a list of buttons and lets the
 * user move into subfolders or back up. Each load is asynchronous: GetFolderContent is given
 * OnDirContentReceived as its callback, and that callback either rebuilds the list and commits the
 * new current path, or handles the failure. _newPath holds the path of the latest request, so that
 * a failed load can fall back to the root before an error is shown. _reportError chooses whether a
 * final failure appears in a message box on the host page or as an inline message with a retry
 * button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;

namespace PerfectScan
{
    public partial class FileSystemNavigationControl : UserControl
    {
        /// <summary>
        /// Starts at the root with no file system or host. The icon table holds eleven images plus
        /// a map from a dotted extension to an image index, where some extensions share an image
        /// (".htm" and ".html", ".jpg" and ".jpeg"); the keys "._folder_" and "._file_" are read
        /// through FileName2Icon, where Path.GetExtension returns the whole name because its only
        /// dot comes first.
        /// </summary>
        public FileSystemNavigationControl()
        {
            InitializeComponent();
            _currentPath = "/";
            _fileSystem = null;
            _hostPage = null;
            _hostLayoutRoot = null;
            _iconImages = new BitmapImage[11];
            _ext2IconIndex = new Dictionary<string, int>();

            _iconImages[0] = new BitmapImage(new Uri("file_icons/folder.png", UriKind.Relative));
            _ext2IconIndex["._folder_"] = 0;
            _iconImages[1] = new BitmapImage(new Uri("file_icons/file.png", UriKind.Relative));
            _ext2IconIndex["._file_"] = 1;
            _iconImages[2] = new BitmapImage(new Uri("file_icons/avi.png", UriKind.Relative));
            _ext2IconIndex[".avi"] = 2;
            _iconImages[3] = new BitmapImage(new Uri("file_icons/doc.png", UriKind.Relative));
            _ext2IconIndex[".doc"] = 3;
            _iconImages[4] = new BitmapImage(new Uri("file_icons/htm.png", UriKind.Relative));
            _ext2IconIndex[".htm"] = 4;
            _ext2IconIndex[".html"] = 4;
            _iconImages[5] = new BitmapImage(new Uri("file_icons/jpg.png", UriKind.Relative));
            _ext2IconIndex[".jpeg"] = 5;
            _ext2IconIndex[".jpg"] = 5;
            _iconImages[6] = new BitmapImage(new Uri("file_icons/mp3.png", UriKind.Relative));
            _ext2IconIndex[".mp3"] = 6;
            _iconImages[7] = new BitmapImage(new Uri("file_icons/pdf.png", UriKind.Relative));
            _ext2IconIndex[".pdf"] = 7;
            _iconImages[8] = new BitmapImage(new Uri("file_icons/ppt.png", UriKind.Relative));
            _ext2IconIndex[".ppt"] = 8;
            _iconImages[9] = new BitmapImage(new Uri("file_icons/xls.png", UriKind.Relative));
            _ext2IconIndex[".xls"] = 9;
            _iconImages[10] = new BitmapImage(new Uri("file_icons/zip.png", UriKind.Relative));
            _ext2IconIndex[".zip"] = 10;
       }

        /// <summary>
        /// The page and panel are used only to build the error message box, so they are needed
        /// before a load can fail while _reportError is true.
        /// </summary>
        public void ConnectToHostLayout(PhoneApplicationPage page, Panel layoutRoot)
        {
            _hostPage = page;
            _hostLayoutRoot = layoutRoot;
        }

        /// <summary>
        /// Begins the first load at the file system's start folder; _newPath records that request
        /// so that its failure can fall back to the root.
        /// </summary>
        public void ConnectToFileSystem(FileSystemAbstraction fileSystem, bool reportError)
        {
            _fileSystem = fileSystem;
            _currentPath = fileSystem.GetStartFolderPath();
            _newPath = _currentPath;
            _reportError = reportError;
            fileSystem.GetFolderContent(_currentPath, new FileSystemAbstraction.GetDirContentsCompletedHandler(OnDirContentReceived));
        }

        /// <summary>
        /// After this, folder and up clicks do nothing, while Refresh and retry still call through
        /// _fileSystem.
        /// </summary>
        public void DisconnectFromFileSystem()
        {
            _fileSystem = null;
        }

        /// <summary>
        /// Reloads the current folder and leaves _reportError as it is.
        /// </summary>
        public void Refresh()
        {
            _newPath = _currentPath;
            _fileSystem.GetFolderContent(_currentPath, new FileSystemAbstraction.GetDirContentsCompletedHandler(OnDirContentReceived));
        }

        public string CurrentDirectory
        {
            get { return _currentPath; }
        }

        /// <summary>
        /// _activityStarted is raised before loads started by clicks or retry, and
        /// _activityFinished after a load is shown or its failure reported.
        /// </summary>
        public delegate void ActivityStartedHandler();
        public event ActivityStartedHandler _activityStarted;

        public delegate void ActivityFinishedHandler();
        public event ActivityFinishedHandler _activityFinished;

        public delegate void NewFolderRequestedHandler();
        public event NewFolderRequestedHandler _newFolderRequested; 

        /// <summary>
        /// On success the list is rebuilt with a ".." entry unless at the root, then folders, which
        /// are clickable, then files, which are disabled. Each is captioned with the text after its
        /// last '/', so "/Docs/a.pdf" shows "a.pdf", and a name with no '/' is shown whole because
        /// LastIndexOf returns -1.
        /// </summary>
        private void OnDirContentReceived(string path, List<string> directories, List<string> files, bool result, string message)
        {
            if (dropBoxFolderList == null)

                return;
            if (result)
            {
                dropBoxFolderList.Children.Clear();

                UIElement uiElement;

                // Both "/" and "" mean the root; "" is what OnGoUp requests from a top-level
                // folder.
                if (path != "/" && path != "")
                {
                    uiElement = BuildItemContainer("..", FileName2Icon("._folder_"), new RoutedEventHandler(OnGoUp));
                    dropBoxFolderList.Children.Add(uiElement);
                }

                foreach (string dir in directories)
                {
                    uiElement = BuildItemContainer(dir.Substring(dir.LastIndexOf("/") + 1), FileName2Icon("._folder_"), new RoutedEventHandler(OnFolderClicked));
                    dropBoxFolderList.Children.Add(uiElement);
                }

                foreach (string file in files)
                {
                    uiElement = BuildItemContainer(file.Substring(file.LastIndexOf("/") + 1), FileName2Icon(file), null);
                    dropBoxFolderList.Children.Add(uiElement);
                }

                // The current path changes only on success, so a failed navigation keeps the
                // previous folder as the base for the next click.
                _currentPath = path;

                if (_currentPath == "")

                    _currentPath = "/";
                currDirTextBlock.Text = _currentPath;

                _activityFinished();
            }
            else
            {
                // A failed request for any path but "/" is retried once at the root. Clicking
                // "Sub" in "/Docs" requests "/Docs/Sub"; if that fails "/" is requested, and only
                // if that also fails is the error shown.
                if (_newPath != "/")
                {
                    _newPath = "/";
                    _fileSystem.GetFolderContent(_newPath, new FileSystemAbstraction.GetDirContentsCompletedHandler(OnDirContentReceived));
                }
                else
                {
                    // Clicks set _reportError, so their final failures get a message box; a
                    // connect with reportError false, and any retry, show the inline message and
                    // retry button instead.
                    if (_reportError)
                        new CustomMessageBox(_hostPage, _hostLayoutRoot, "Error", message);
                    else
                    {
                        ContentLoadingMessage.Text = "content loading failed";
                        ContentLoadingRetryButton.Visibility = Visibility.Visible;
                    }

                    _activityFinished();
                }
            }
        }

        /// <summary>
        /// Builds the child path from the button's caption: "/" plus "Docs" gives "/Docs" with no
        /// doubled slash, and "/Docs" plus "Sub" gives "/Docs/Sub".
        /// </summary>
        private void OnFolderClicked(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            FileItemControl fileContainer = b.Content as FileItemControl;

            _reportError = true;

            String newPath = _currentPath;

            if (newPath != "/")

                newPath += "/";

            newPath += fileContainer.text.Text;

            if (_fileSystem != null)
            {
                _activityStarted();

                _newPath = newPath;

                _fileSystem.GetFolderContent(newPath, new FileSystemAbstraction.GetDirContentsCompletedHandler(OnDirContentReceived));
            }
        }

        /// <summary>
        /// Cuts the current path at its last '/': "/Docs/Sub" gives "/Docs", and "/Docs" gives "",
        /// which the callback records as "/".
        /// </summary>
        private void OnGoUp(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            FileItemControl fileContainer = b.Content as FileItemControl;

            _reportError = true;

            string newPath = _currentPath.Substring(0, _currentPath.LastIndexOf('/'));

            if (_fileSystem != null)
            {
                _activityStarted();

                _newPath = newPath;

                _fileSystem.GetFolderContent(newPath, new FileSystemAbstraction.GetDirContentsCompletedHandler(OnDirContentReceived));
            }
        }

        /// <summary>
        /// Handler for the inline retry button: restores the loading text, hides the button and
        /// clears _reportError so a repeated failure stays inline.
        /// </summary>
        private void OnRetryLoading(object sender, RoutedEventArgs e)
        {
            ContentLoadingMessage.Text = "loading content...";
            ContentLoadingRetryButton.Visibility = Visibility.Collapsed;
            _activityStarted();
            _reportError = false;
            _newPath = _currentPath;
            _fileSystem.GetFolderContent(_currentPath, new FileSystemAbstraction.GetDirContentsCompletedHandler(OnDirContentReceived));
        }

        private struct FolderContent
        {
            public List<string> directories;
            public List<string> files;
        };

        /// <summary>
        /// Wraps an icon and caption in a button styled "FileButton". A null onClick gives a
        /// disabled button drawn with "DisabledBrush", and adding a null handler to Click has no
        /// effect; files are built this way, so only folders and ".." respond to taps.
        /// </summary>
        private UIElement BuildItemContainer(string text, BitmapImage icon, RoutedEventHandler onClick)
        {
            FileItemControl fileContainer = new FileItemControl();
            fileContainer.text.Text = text;
            fileContainer.icon.Source = icon;

            var folderButton = new Button();
            folderButton.Style = Application.Current.Resources["FileButton"] as Style;

            folderButton.Click += onClick;
            folderButton.Content = fileContainer;

            if (onClick != null)
            {
                folderButton.Foreground = Application.Current.Resources["TextBrush"] as System.Windows.Media.Brush;
                folderButton.BorderBrush = Application.Current.Resources["TextBrush"] as System.Windows.Media.Brush;
                fileContainer.text.Foreground = Application.Current.Resources["TextBrush"] as System.Windows.Media.Brush;
                folderButton.IsEnabled = true;
            }
            else
            {
                folderButton.Foreground = Application.Current.Resources["DisabledBrush"] as System.Windows.Media.Brush;
                folderButton.BorderBrush = Application.Current.Resources["DisabledBrush"] as System.Windows.Media.Brush;
                fileContainer.text.Foreground = Application.Current.Resources["DisabledBrush"] as System.Windows.Media.Brush;
                folderButton.IsEnabled = false;
            }

            return folderButton;
        }

        /// <summary>
        /// The lookup is case-sensitive because the dictionary uses the default comparer, so
        /// "a.JPG" gets the generic file icon, as do names with no extension or an unmapped one. If
        /// Path.GetExtension throws, for example on invalid path characters, the generic icon is
        /// used too.
        /// </summary>
        private BitmapImage FileName2Icon(string fileName)
        {
            string Ext= null;
			
			try{
				Ext = Path.GetExtension(fileName);
			} catch {
				Ext= null;
			}

            if (Ext != null && _ext2IconIndex.ContainsKey(Ext))
                return _iconImages[_ext2IconIndex[Ext]];
            else
                return _iconImages[_ext2IconIndex["._file_"]];
        }

        /// <summary>
        /// Only raises the event; creating the folder is left to the subscriber.
        /// </summary>
        private void OnNewFolderClicked(object sender, RoutedEventArgs e)
        {
            _newFolderRequested();
        }


        /// <summary>
        /// The folder last shown successfully, "/" at the root; it is the base for child and parent
        /// paths.
        /// </summary>
        private String _currentPath;
        /// <summary>
        /// Path of the latest request, checked against "/" when that request fails.
        /// </summary>
        private String _newPath;
        private bool _reportError;
        private FileSystemAbstraction _fileSystem;
        private BitmapImage[] _iconImages;
        private Dictionary<string, int> _ext2IconIndex;

        private PhoneApplicationPage _hostPage;
        private Panel _hostLayoutRoot;
    }
}
