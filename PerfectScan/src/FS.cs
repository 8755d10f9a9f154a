/*
 * Builds backslash-separated relative paths inside the application's isolated storage, and
 * creates, lists and deletes the directories behind them. Documents live under "documents\<name>",
 * each holding "docthumbnail.jpeg", "documentInfo.xml", a "pages" directory and a "thumbnails"
 * directory. Page files are named "<index>.jpeg". Signatures and temporary images have their own
 * roots. Path builders only concatenate strings and never touch storage, so callers run the
 * matching Ensure method before writing. Each storage method opens the user store itself, and the
 * only shared state is the constant name fields.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.IO.IsolatedStorage;

namespace PerfectScan
{
  public class FS
  {
    private static string _temporaryRoot = "temp";
    private static string _signaturesRoot = "signatures";
    private static string _documentsRoot = "documents";
    private static string _pagesDir = "pages";
    private static string _thumbnailsDir = "thumbnails";
    private static string _documentThumbnailName = "docthumbnail.jpeg";
    private static string _documentInfoName = "documentInfo.xml";



    public static string[] GetDocumentsDirNames()
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();
      
      // Lists subdirectories directly under the documents root, returning bare names rather than
      // full paths; these are the document names the other path builders expect.
      return myStore.GetDirectoryNames(_documentsRoot + @"\*");
    }

    public static string GetDocumentPath(string documentName)
    {
      return _documentsRoot + @"\" + documentName;
    }

    public static string GetDocumentThumbnailPath(string documentName)
    {
      return GetDocumentPath(documentName) + @"\" + _documentThumbnailName;
    }

    public static string GetDocumentInfoPath(string documentName)
    {
      return GetDocumentPath(documentName) + @"\" + _documentInfoName;
    }

    public static string GetDocumentPagesPath(string documentName)
    {
      return GetDocumentPath(documentName) + @"\" + _pagesDir;
    }

    public static string GetDocumentPagePath(string documentName, string pageFileName)
    {
      return GetDocumentPagesPath(documentName) + @"\" + pageFileName;
    }

    public static string GetDocumentPagePath(string documentName, int pageIndex)
    {
      // Example: document "scan" with pageIndex 3 gives "documents\scan\pages\3.jpeg"; the
      // thumbnail overload builds the same name under "thumbnails".
      return GetDocumentPagePath(documentName, pageIndex.ToString() + ".jpeg");
    }

    public static string GetDocumentPageThumbnailsPath(string documentName)
    {
      return GetDocumentPath(documentName) + @"\" + _thumbnailsDir;
    }

    public static string GetDocumentPageThumbnailPath(string documentName, string pageFileName)
    {
      return GetDocumentPageThumbnailsPath(documentName) + @"\" + pageFileName;
    }

    public static string GetDocumentPageThumbnailPath(string documentName, int pageIndex)
    {
      return GetDocumentPageThumbnailPath(documentName, pageIndex.ToString() + ".jpeg");
    }

    public static string[] GetDocumentPageFileNames(string dirName)
    {
      IsolatedStorageFile      myStore = IsolatedStorageFile.GetUserStoreForApplication();
      // GetFileNames returns bare file names, not paths, so the sorted result holds names to pass
      // to the pageFileName overloads.
      string[]                 fileNames = myStore.GetFileNames(GetDocumentPagesPath(dirName) + @"\*.jpeg");
      List<FileSortElem>       sortElemList = new List<FileSortElem>();

      for (int i = 0; i < fileNames.Length; i++)
        sortElemList.Add(new FileSortElem(fileNames[i]));

      // The order is whatever FileSortElem.Compare defines, not the order the store returned.
      sortElemList.Sort(new System.Comparison<FileSortElem>(FileSortElem.Compare));

      // Each element's FilePath is written back into the original array, so the result has exactly
      // as many entries as files found.
      for (int i = 0; i < sortElemList.Count; i++)
        fileNames[i] = sortElemList[i].FilePath;

      return fileNames;
    }

    public static void EnsureDocumentsDirectory()
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();

      if (myStore.DirectoryExists(_documentsRoot) == false)
      {
        myStore.CreateDirectory(_documentsRoot);
      }
    }

    /// <summary>
    /// Each level is created only if missing, so repeated calls are harmless; the documents root
    /// itself is handled by EnsureDocumentsDirectory.
    /// </summary>
    public static void EnsureDocumentStructure(string dirName)
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();
      
      if (myStore.DirectoryExists(GetDocumentPath(dirName)) ==
        false)
      {
        myStore.CreateDirectory(GetDocumentPath(dirName));
      }

      if (myStore.DirectoryExists(GetDocumentPagesPath(dirName)) == false)
      {
        myStore.CreateDirectory(GetDocumentPagesPath(dirName));
      }

      if (myStore.DirectoryExists(GetDocumentPageThumbnailsPath(dirName)) ==
        false)
      {
        myStore.CreateDirectory(GetDocumentPageThumbnailsPath(dirName));
      }
    }

    public static void DeleteDocument(string dirName)
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();
     
      // The pages and thumbnails subdirectories are emptied and removed first, because a directory
      // must be empty before the store can delete it.
      if (myStore.DirectoryExists(GetDocumentPath(dirName)) == true)
      {
        DeleteDirectoryWithFiles(myStore, GetDocumentPagesPath(dirName));
        DeleteDirectoryWithFiles(myStore, GetDocumentPageThumbnailsPath(dirName));
      }
      // Runs even when the document is missing; DeleteDirectoryWithFiles checks existence first,
      // so a missing document is a no-op. It also removes the thumbnail and info files kept
      // directly in the document directory.
      DeleteDirectoryWithFiles(myStore, GetDocumentPath(dirName));
    }

    private static void DeleteDirectoryWithFiles(IsolatedStorageFile myStore, string path)
    {
      if (myStore.DirectoryExists(path) == true)
      {
        // Only files directly in path are deleted, with no recursion, so any subdirectories must
        // already be gone before DeleteDirectory runs.
        string[]    fileNames = myStore.GetFileNames(path + @"\*");
        for (int j = 0; j < fileNames.Length; j++)
        {
          myStore.DeleteFile(path + @"\" + fileNames[j]);
        }
        myStore.DeleteDirectory(path);
      }
    }

    public static void EnsureSignaturesDirectory()
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();

      if (myStore.DirectoryExists(_signaturesRoot) == false)
      {
        myStore.CreateDirectory(_signaturesRoot);
      }

      // Creating the signatures root also ensures the temp directory exists.
      EnsureTempDirectory();
    }

    public static string[] GetSignatureFileNames()
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();

      // Ensures the directory first, so the listing never runs against a missing root.
      EnsureSignaturesDirectory();
      
      return myStore.GetFileNames(_signaturesRoot + @"\*");
    }

    public static string GetSignatureFilePath(string fileName)
    {
      return _signaturesRoot + @"\" + fileName;
    }

    public static void EnsureTempDirectory()
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();

      if (myStore.DirectoryExists(_temporaryRoot) == false)
      {
        myStore.CreateDirectory(_temporaryRoot);
      }
    }

    public static void EmptyTempDirectory()
    {
      IsolatedStorageFile    myStore = IsolatedStorageFile.GetUserStoreForApplication();

      // Deletes the files but keeps the temp directory itself, so it stays usable without another
      // EnsureTempDirectory call.
      if (myStore.DirectoryExists(_temporaryRoot) == true)
      {
        string[]    fileNames = myStore.GetFileNames(_temporaryRoot + @"\*");
        for (int j = 0; j < fileNames.Length; j++)
        {
          myStore.DeleteFile(_temporaryRoot + @"\" + fileNames[j]);
        }
      }
    }

    public static string GetTempImagePath(string tempImageName)
    {
      return _temporaryRoot + @"\" + tempImageName;
    }
  }
}
