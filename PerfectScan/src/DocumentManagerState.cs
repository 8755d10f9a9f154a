/*
 * Plain data holders for a DocumentManager's restorable state. GetTransientState and Create use
 * DocumentManagerState for the page index, document folder and temp image name.
 * GetTransientEditingState fills DocumentManagerEditingState with the operation and the editor's
 * own state.
 */
using System;
using System.Windows;
using System.Windows.Controls;


using System.IO.IsolatedStorage;
using Microsoft.Phone.Tasks;
using System.Runtime.Serialization.Json;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace PerfectScan
{
    public class DocumentManagerState
    {
        public static string CURRENT_INDEX_KEY = "currIndex";
        public static string DOC_FOLDER_KEY = "docFolder";
        public static string EDITED_IMAGE_FILE_NAME = "imageFileName";

        /// <summary>
        /// currentIndex may be -1 and editiedImageFileName empty, matching DocumentManager's
        /// no-page and no-edit values.
        /// </summary>
        public int currentIndex;
        public string documentDirName;
        public string editiedImageFileName;
    }

    public class DocumentManagerEditingState
    {
        public static string EDIT_OPERATION = "_operation";
        public static string OPERATION_PARAMS = "stepParams";

        public DocumentManager.EDIT_OPERATION eop;
        public Object operationParams;
    }
}
