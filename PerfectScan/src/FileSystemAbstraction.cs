/*
 * Abstract base for browsing and creating folders with asynchronous completion. The operations
 * return void and report back through the delegate passed in, which carries a success flag and a
 * message.
 */
using System.Collections.Generic;

namespace PerfectScan
{
    public abstract class FileSystemAbstraction
    {
        public delegate void GetDirContentsCompletedHandler(string path, List<string> subDirs, List<string> files, bool result, string message);
        public delegate void CreateDirectoryCompletedHandler(bool result, string message);
        public delegate void StatusUpdate(string message);

        public abstract string GetStartFolderPath();
        public abstract void GetFolderContent(string path, GetDirContentsCompletedHandler getDirContentsCompletedHandler);
        public abstract void CreateFolder(string parentDirPath, string dirName, CreateDirectoryCompletedHandler createDirectoryCompletedHandler);
    }
}
