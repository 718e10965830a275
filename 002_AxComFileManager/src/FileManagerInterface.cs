using System.Runtime.InteropServices;

namespace AxComFileManager
{
    /// <summary>
    /// COM clients bind to this interface by its GUID, so keep it fixed. The interface is dual by
    /// default, and its vtable follows member declaration order. Reordering or inserting members
    /// breaks clients compiled against it, so add new members only at the end. Several behaviours
    /// come from FileManagerClass, not from these summaries. ListFiles returns only the first line
    /// of the server reply. GetUrlFileSize can return -1 when the server sends no Content-Length.
    /// Every method rethrows failures as exceptions instead of returning false or 0.
    /// </summary>
    [Guid("CB0E6CB5-EBC3-4A94-8FB5-5798D6DE4C54")]
    [ComVisible(true)]
    public interface FileManagerInterface
    {
        /// <summary>
        /// Server address in where files should be uploaded.
        /// </summary>
        string ServerAddress { get; set; }

        /// <summary>
        /// Attach a file into the server.
        /// </summary>
        /// <param name="fileName">File to be uploaded.</param>
        /// <param name="caseId">Case Id.</param>
        /// <param name="caseType">Case Type.</param>
        /// <param name="sst">Session security token.</param>
        /// <returns>True if the operation is success, false otherwise.</returns>
        bool AttachFile(string fileName, string caseId, string caseType, string sst);

        /// <summary>
        /// Deletes a file from the server.
        /// </summary>
        /// <param name="fileName">File to be deleted.</param>
        /// <param name="caseId">Case Id.</param>
        /// <param name="caseType">Case Type.</param>
        /// <param name="sst">Session security token.</param>
        /// <returns>True if the operation is success, false otherwise.</returns>
        bool DeleteFile(string fileName, string caseId, string caseType, string sst);

        /// <summary>
        /// Upload a file into the server.
        /// </summary>
        /// <param name="pathFile">Path of the source file to be uploaded.</param>
        /// <param name="fileName">File to be uploaded.</param>
        /// <param name="sst">Session security token.</param>
        /// <returns>True if the operation is success, false otherwise.</returns>
        bool UploadFile(string pathFile, string fileName, string sst);
        
        /// <summary>
        /// Deletes a folder from the server.
        /// </summary>
        /// <param name="pathFolder">Path of the server folder to be deleted.</param>
        /// <returns>True if the operation is success, false otherwise.</returns>
        bool DeleteFolder(string pathFolder);

        /// <summary>
        /// Lists files in the server.
        /// </summary>
        /// <param name="caseId">Case Id.</param>
        /// <param name="caseType">Type of the case this request will be windmill>index>datatype>year>id (format).</param>
        /// <returns>List of files in the server.</returns>
        string ListFiles(string caseId, string caseType);

        /// <summary>
        /// Decodes a Uri.
        /// </summary>
        /// <param name="encodedUri">Value to be decoded.</param>
        /// <returns>Decoded value.</returns>
        string DecodeUri(string encodedUri);

        /// <summary>
        /// Encodes a Uri.
        /// </summary>
        /// <param name="decodedUri">Value to be encoded.</param>
        /// <returns>Encoded value.</returns>
        string EncodeUri(string decodedUri);

        /// <summary>
        /// Size of the file located in the source server.
        /// </summary>
        /// <param name="path">File path which size is wanted to be known.</param>
        /// <returns>The size of the file specified in the path.</returns>
        long GetUrlFileSize(string path);

        /// <summary>
        /// Size of a local file.
        /// </summary>
        /// <param name="path">File path which size is wanted to be known.</param>
        /// <returns>The size of the file specified in the path.</returns>
        long GetLocalFileSize(string path);

        /// <summary>
        /// Move files from one case to another on the server.
        /// </summary>
        bool MoveFiles(string sourceType, string targetType, string sourceId, string targetId, string sst);
    }
}
