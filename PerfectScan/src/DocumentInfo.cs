/*
 * Keeps a document's metadata (display name, directory name, whether a name was given, creation
 * time, size and page count) in an XML file in the application's isolated storage, at a path
 * derived from the directory name. The constructor loads that file if it exists; otherwise it
 * fills in defaults and writes them at once. Every property setter changes one field and then
 * calls Save, which rewrites the whole file. Load reads the file back field by field.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml;

namespace PerfectScan
{
    public class DocumentInfo
    {
        /// <summary>
        /// Display name; starts as the default until the Name setter or a loaded file supplies one.
        /// </summary>
        private string _name;
        /// <summary>
        /// InfoFilePath is built from this; Load can replace it with the stored value, which moves
        /// later saves to the path for that value.
        /// </summary>
        private string _dirName;
        /// <summary>
        /// Becomes true only when Name is set or a loaded file has is_named "1"; IsNamed reports
        /// it.
        /// </summary>
        private bool _isNameSaved;
        private DateTime _creationDateTime;
        private long _size;
        private int _pageCount;

        private static string _defuaultName = "newdocument";
        /// <summary>
        /// The enum values index _elementNameStrings, so both lists must keep the same order:
        /// DOCUMENT is 0 and maps to "document", PAGE_COUNT is 6 and maps to "page_count".
        /// </summary>
        private enum ELEMENT_NAMES { DOCUMENT, NAME, DIR_NAME, IS_NAMED, DATETIME, SIZE, PAGE_COUNT };
        private static string[] _elementNameStrings = { "document", "name", "dir_name", "is_named", "datetime", "size", "page_count" };
        /// <summary>
        /// Target of the processing instruction that carries each value, so a field is written as
        /// &lt;name&gt;&lt;?value text?&gt;&lt;/name&gt;.
        /// </summary>
        private static string _ATTR_NAME = "value";
        /// <summary>
        /// Load treats any stored is_named text other than "1" as false.
        /// </summary>
        private static string _TRUE = "1";
        private static string _FALSE = "0";

        public DocumentInfo(string dirName)
        {
            _dirName = dirName;

            // The path depends on _dirName, so it must be set before this check.
            IsolatedStorageFile appData = IsolatedStorageFile.GetUserStoreForApplication();
            if (appData.FileExists(InfoFilePath))
            {
                Load();
            }
            else
            {
                // With no stored file, start from defaults and write them so the next Load finds a
                // file.
                _name = _defuaultName;
                _isNameSaved = false;
                _creationDateTime = DateTime.Now;
                _size = 0;
                _pageCount = 0;

                Save();
            }
        }

       

        public void Load()
        {
            IsolatedStorageFile appData = IsolatedStorageFile.GetUserStoreForApplication();
            // FileMode.Open throws if the file is missing; the constructor checks for the file
            // before calling Load.
            IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(InfoFilePath, FileMode.Open, FileAccess.Read, appData);

            using (XmlReader reader = XmlReader.Create(fileStream))
            {
                // Name of the most recently opened element; a processing instruction's value goes
                // to the field that element names.
                string currElem = "";

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            currElem = reader.Name;
                            break;

                        // Save stores each value as processing-instruction data inside its
                        // element, so values arrive here rather than as text nodes. Elements may
                        // come in any order, and a field with no element keeps its current value.
                        case XmlNodeType.ProcessingInstruction:
                        case XmlNodeType.XmlDeclaration:
                            if (currElem == _elementNameStrings[(int)ELEMENT_NAMES.NAME])
                            {
                                _name = reader.Value;
                            }
                            else if (currElem == _elementNameStrings[(int)ELEMENT_NAMES.DIR_NAME])
                            {
                                _dirName = reader.Value;
                            }
                            else if (currElem == _elementNameStrings[(int)ELEMENT_NAMES.IS_NAMED])
                            {
                                _isNameSaved = (reader.Value == _TRUE);
                            }
                            else if (currElem == _elementNameStrings[(int)ELEMENT_NAMES.DATETIME])
                            {
                                // The stored text is a tick count, so the loaded DateTime has the
                                // same ticks that Save wrote.
                                _creationDateTime = new DateTime(Convert.ToInt64(reader.Value));
                            }
                            else if (currElem == _elementNameStrings[(int)ELEMENT_NAMES.SIZE])
                            {
                                _size = Convert.ToInt64(reader.Value);
                            }
                            else if (currElem == _elementNameStrings[(int)ELEMENT_NAMES.PAGE_COUNT])
                            {
                                _pageCount = Convert.ToInt32(reader.Value);
                            }
                            break;

                        case XmlNodeType.EndElement:
                            break;
                    }
                }
            }
            // With default reader settings, disposing the reader leaves the stream open, so the
            // stream is closed here.
            fileStream.Close();
        }

        public void Save()
        {
            IsolatedStorageFile appData = IsolatedStorageFile.GetUserStoreForApplication();
            // FileMode.Create truncates an existing file, so each Save replaces the whole
            // document.
            IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(InfoFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, appData);

            using (XmlWriter writer = XmlWriter.Create(fileStream))
            {
                writer.WriteStartElement(_elementNameStrings[(int)ELEMENT_NAMES.DOCUMENT]);

                writer.WriteStartElement(_elementNameStrings[(int)ELEMENT_NAMES.NAME]);
                writer.WriteProcessingInstruction(_ATTR_NAME, _name);
                writer.WriteFullEndElement();

                writer.WriteStartElement(_elementNameStrings[(int)ELEMENT_NAMES.DIR_NAME]);
                writer.WriteProcessingInstruction(_ATTR_NAME, _dirName);
                writer.WriteFullEndElement();

                writer.WriteStartElement(_elementNameStrings[(int)ELEMENT_NAMES.IS_NAMED]);
                string isNamedTrue = _FALSE;
                if (_isNameSaved)
                {
                    isNamedTrue = _TRUE;
                }
                writer.WriteProcessingInstruction(_ATTR_NAME, isNamedTrue);
                writer.WriteFullEndElement();

                writer.WriteStartElement(_elementNameStrings[(int)ELEMENT_NAMES.DATETIME]);
                // Ticks rather than a formatted date, so Load can rebuild the value with new
                // DateTime(long).
                writer.WriteProcessingInstruction(_ATTR_NAME, _creationDateTime.Ticks.ToString());
                writer.WriteFullEndElement();

                writer.WriteStartElement(_elementNameStrings[(int)ELEMENT_NAMES.SIZE]);
                writer.WriteProcessingInstruction(_ATTR_NAME, _size.ToString());
                writer.WriteFullEndElement();

                writer.WriteStartElement(_elementNameStrings[(int)ELEMENT_NAMES.PAGE_COUNT]);
                writer.WriteProcessingInstruction(_ATTR_NAME, _pageCount.ToString());
                writer.WriteFullEndElement();
                
                // Closes the root "document" element opened first.
                writer.WriteFullEndElement();
            }
            // Leaving the using block has flushed the writer into the stream, which is closed only
            // now.
            fileStream.Close();
        }

        public bool IsNamed()
        {
            return _isNameSaved;
        }

        public string DirName
        {
            get
            {
                return _dirName;
            }
        }

        /// <summary>
        /// Setting a name also marks the document as named and saves at once. Each setter below
        /// saves the whole file in the same way.
        /// </summary>
        public string Name
        {
            set
            {
                _name = value;
                _isNameSaved = true;
                Save();
            }
            get
            {
                return _name;
            }
        }

        public DateTime CreationDateTime
        {
            set
            {
                _creationDateTime = value;
                Save();
            }
            get
            {
                return _creationDateTime;
            }
        }

        public long Size
        {
            set
            {
                _size = value;
                Save();
            }
            get
            {
                return _size;
            }
        }

        public int PageCount
        {
            set
            {
                _pageCount = value;
                Save();
            }
            get
            {
                return _pageCount;
            }
        }

        /// <summary>
        /// The path comes from FS.GetDocumentInfoPath for the current _dirName.
        /// </summary>
        private string InfoFilePath
        {
            get
            {
                return FS.GetDocumentInfoPath(_dirName);
            }
        }
    }
}
