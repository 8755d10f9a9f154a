/*
 * Pairs a file path with the integer parsed from its file name so that paths can be sorted
 * numerically.
 */
using System;
using System.IO;

namespace PerfectScan
{
    public class FileSortElem
    {
        private string _filePath;
        private int _index;

        public FileSortElem(string filePath)
        {
            _filePath = filePath;
            string fileName = Path.GetFileNameWithoutExtension(_filePath);
            // A name that isn't an integer leaves _index at 0.
            Int32.TryParse(fileName, out _index);
        }

        public string FilePath
        {
            get
            {
                return _filePath;
            }
        }

        /// <summary>
        /// Sorts ascending by index, so "3.jpg" comes before "12.jpg", which string order would
        /// reverse.
        /// </summary>
        public static int Compare(FileSortElem e1, FileSortElem e2)
        {
            int ret = 0;
            if (e1._index < e2._index)
            {
                ret = -1;
            }
            else if(e1._index > e2._index)
            {
                ret = 1;
            }
            return ret;
        }
    }

}
