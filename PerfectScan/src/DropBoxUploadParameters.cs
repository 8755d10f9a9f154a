/*
 * A plain settings holder: every property reads and writes its own private field with no checks. A
 * caller fills in only the values an operation needs, and the rest keep their defaults (null for
 * strings, streams and objects, 0 for the index). The fields are grouped by the request they
 * serve: shared document and export settings, file and image uploads, a directory listing and
 * folder creation. Nothing here ties the groups together; which ones are set, and in what order,
 * is up to the code that builds and reads the object.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;

namespace PerfectScan
{
    public class DropBoxUploadParameters
    {
        // Common
        private DocumentManager _docManger;
        private ExportOptions _exportOptions;


        // Upload Files
        private string _uploadDirectory;
        /// <summary>
        /// Each path in this class is paired with an Id string; both are stored independently, and
        /// nothing here keeps them consistent.
        /// </summary>
        private string _uploadDirectoryId;
        private string _uploadDirectoryUploadId;
        /// <summary>
        /// Only the reference is kept; this class never opens, rewinds or disposes the stream, so
        /// its position and lifetime belong to whoever sets it.
        /// </summary>
        private Stream _pdfStream;
        
        // Upload Images
        private Stream _currJpegStream;        
        /// <summary>
        /// Starts at 0 and is never changed here, so a reader cannot tell an unset index from an
        /// explicit 0.
        /// </summary>
        private int _currJpegIndex;

        /// <summary>
        /// Kept as ordinary strings next to the other request values.
        /// </summary>
        private string _username;
        private string _password;

        // Directory Contents
        private string _dirContentsPath;
        private string _dirContentsPathId;

        // Create Folder
        private string _createDirParentPath;
        private string _createDirParentPathId;
        private string _createDirName;

        public DocumentManager DocManager 
        {
            get { return _docManger; }
            set { _docManger = value; }
        }

        public ExportOptions ExportOptions
        {
            get { return _exportOptions; }
            set { _exportOptions = value; }
        }

        public string UploadDirectory
        {
            get { return _uploadDirectory; }
            set { _uploadDirectory = value; }
        }

        public string UploadDirectoryId
        {
            get { return _uploadDirectoryId; }
            set { _uploadDirectoryId = value; }
        }

        public string UploadDirectoryUploadId
        {
            get { return _uploadDirectoryUploadId; }
            set { _uploadDirectoryUploadId = value;  }
        }

        public Stream PdfStream
        {
            get { return _pdfStream; }
            set { _pdfStream = value; }
        }

        public int CurrentJpegIndex
        {
            get { return _currJpegIndex; }
            set { _currJpegIndex = value; }
        }

        public Stream CurrentJpegStream
        {
            get { return _currJpegStream; }
            set { _currJpegStream = value; }
        }

        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }           

        public string DirContentsPath
        {
            get { return _dirContentsPath; }
            set { _dirContentsPath = value; }
        }

        public string DirContentsPathId
        {
            get { return _dirContentsPathId; }
            set { _dirContentsPathId = value; }
        }

        public string CreateDirParentPath
        {
            get { return _createDirParentPath; }
            set { _createDirParentPath = value; }
        }

        public string CreateDirParentPathId
        {
            get { return _createDirParentPathId; }
            set { _createDirParentPathId = value; }
        }

        public string CreateDirName
        {
            get { return _createDirName; }
            set { _createDirName = value; }
        }

        /// <summary>
        /// Leaves every field at its default; all values arrive through the property setters.
        /// </summary>
        public DropBoxUploadParameters()
        {
        }
    }
}
