using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace dropboxlib
{
    /// <summary>
    /// Json response for account info
    /// Note:  This implementation implements only those members used within this library.  There is more information returned for a user.
    /// </summary>
    [DataContract]
    public class DropBoxJsonAccount
    {
        /// <summary>
        /// Only the display name is read from the account response; other fields in the JSON are
        /// ignored when deserializing.
        /// </summary>
        [DataMember]
        public string display_name { get; set; }
    }


    /// <summary>
    /// Json response for authentication request
    /// </summary>
    [DataContract]
    public class DropBoxJsonAuth
    {
        /// <summary>
        /// The token and secret returned here become the user half of the pair passed to the
        /// DropBoxClient constructor.
        /// </summary>
        [DataMember]
        public string token { get; set; }
        [DataMember]
        public string secret { get; set; }
    }


    /// <summary>
    /// Json dir entry from get directory
    /// </summary>
    [DataContract]
    public class DropBoxJsonDirEntry
    {
        /// <summary>
        /// Both members share Order 1, so the serializer orders them alphabetically within that
        /// group.
        /// </summary>
        [DataMember(Order = 1)]
        public bool is_dir { get; set; }

        [DataMember(Order = 1)]
        public string path { get; set; }
    }


    /// <summary>
    /// Json from dir requests
    /// </summary>
    [DataContract]
    public class DropBoxJsonDir
    {
        [DataMember(Order = 1)]
        public bool is_dir { get; set; }

        [DataMember(Order = 1)]
        public string path { get; set; }

        /// <summary>
        /// Each entry is sorted into the subdirectory or file list by its own is_dir flag.
        /// </summary>
        [DataMember]
        public List<DropBoxJsonDirEntry> contents { get; set; }
    }


    /// <summary>
    /// Native data for auth tokens and secrets
    /// </summary>
    public class DropBoxAuthContext
    {
        private string _token;
        private string _secret;




        /// <summary>
        /// Holds one token and secret pair; values are fixed once constructed.
        /// </summary>
        public DropBoxAuthContext(string token, string secret)
        {
            _token = token;
            _secret = secret;
        }


        public string Token
        {
            get { return _token; }
        }

        public string Secret
        {
            get { return _secret; }
        }
    }
}
