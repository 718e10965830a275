using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace AxComFileManager
{
    /// <summary>
    /// COM clients create this class through this ProgId and CLSID, so changing either breaks
    /// callers registered against the current values.
    /// </summary>
    [ProgId("AxComFileManager.FileManagerClass")]
    [ComVisible(true)]
    [Guid("64453142-3845-43E3-A6F4-6C7F97810986")]
    public class FileManagerClass : FileManagerInterface
    {
        static readonly int MAX_CHUNCK_SIZE = 4096;

        private string serverAddress;

        /// <summary>
        /// Server address in where files should be uploaded.
        /// </summary>
        public string ServerAddress
        {
            get
            {
                return serverAddress;
            }
            set
            {
                serverAddress = value;
            }
        }

        /// <summary>
        /// Time in milliseconds which the Web Client will wait in order to get response.
        /// </summary> 
        public int Timeout
        {
            get;
            set;
        }

        public FileManagerClass()
        {
            // Five minutes, 300000 ms. WebClientMod applies it to every request it creates, and
            // GetUrlFileSize sets it on its HEAD request.
            Timeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
        }

        /// <summary>
        /// Uploads local file into server.
        /// </summary>
        /// <param name="fileName">File name to be uploaded in the server.</param>
        /// <param name="pathFile">Local file path.</param>
        /// <param name="sst">Session security token.</param>
        /// <returns>True if file was uploaded successfully, False otherwise.</returns>
        public bool UploadFile(string pathFile, string fileName, string sst)
        {
            NameValueCollection post = new NameValueCollection();
            post.Add("UPLOAD", "TRUE");
            post.Add("PATH", pathFile);
            // FileHash opens the local file before any request is made. A missing or locked file
            // therefore throws from here without passing through HandleException, and it is never
            // logged.
            post.Add("HASH", FileHash(fileName));
            post.Add("SST", sst);

            return this.SendFileRequest(serverAddress, fileName, post);
        }

        /// <summary>
        /// Delete folder in the server.
        /// </summary>
        /// <param name="pathFolder">Server folder path.</param>
        /// <returns>True if folder was deleted successfully, False otherwise.</returns>
        public bool DeleteFolder(string pathFolder)
        {
            // Create Post data
            NameValueCollection post = new NameValueCollection();
            post.Add("DEL", "TRUE");
            post.Add("PATH", pathFolder);

            return this.SendValueRequest(serverAddress, post);
        }

        /// <summary>
        /// Attach File to a case folder.
        /// </summary>
        /// <param name="fileName">Local file to be uploaded.</param>
        /// <param name="caseId">Case Id</param>
        /// <param name="caseType">Case Type</param>
        /// <param name="sst">Session security token.</param>
        /// <returns>True if file was attached successfully, False otherwise.</returns>
        public bool AttachFile(string fileName, string caseId, string caseType, string sst)
        {
            NameValueCollection post = new NameValueCollection();
            post.Add("FOLDER", caseType);
            post.Add("CONS", caseId);
            post.Add("UPLOAD", "TRUE");
            post.Add("SST", sst);

            return this.SendFileRequest(serverAddress, fileName, post);
        }

        /// <summary>
        /// Delete File from a case folder.
        /// </summary>
        /// <param name="caseId">Case Id</param>
        /// <param name="caseType">Case Type</param>
        /// <param name="sst">Session security token.</param>
        /// <returns>True if file was deleted successfully, False otherwise.</returns>
        public bool DeleteFile(string fileName, string caseId, string caseType, string sst)
        {
            NameValueCollection post = new NameValueCollection();
            post.Add("DEL", "True");
            post.Add("FILE", fileName);
            post.Add("FOLDER", caseType);
            post.Add("CONS", caseId);
            post.Add("SST", sst);

            return this.SendValueRequest(serverAddress, post);
        }

        /// <summary>
        /// Move files from one case to another.
        /// </summary>
        /// <param name="sst">Session security token.</param>
        /// <returns>True if the file was moved successfully, False otherwise.</returns>
        public bool MoveFiles(string sourceType, string targetType, string sourceId, string targetId, string sst)
        {
            NameValueCollection post = new NameValueCollection();
            post.Add("TRANSFER", "True");
            post.Add("TYPESRC", sourceType);
            post.Add("TYPETGT", targetType);
            post.Add("CONSSRC", sourceId);
            post.Add("CONSTGT", targetId);
            post.Add("SST", sst);

            return this.SendValueRequest(serverAddress, post);
        }

        /// <summary>
        /// Server response with matches from search.
        /// </summary>
        /// <param name="caseId">Case Id.</param>
        /// <param name="caseType">Type of the case this request will be windmill>index>datatype>year>id (format).</param>
        /// <returns>First line of the server response.</returns>
        public string ListFiles(string caseId, string caseType)
        {
            NameValueCollection post = new NameValueCollection();
            post.Add("LIST", "True");
            post.Add("TYPE", caseType);
            post.Add("CASE", caseId);

            return this.SendRequest(serverAddress, post);
        }

        /// <summary>
        /// Decodes a Uri.
        /// </summary>
        /// <param name="encodedUri">Value to be decoded.</param>
        /// <returns>Decoded value.</returns>
        public string DecodeUri(string encodedUri)
        {
            return Uri.UnescapeDataString(encodedUri);
        }

        /// <summary>
        /// Encodes a Uri.
        /// </summary>
        /// <param name="decodedUri">Value to be encoded.</param>
        /// <returns>Encoded value.</returns>
        public string EncodeUri(string decodedUri)
        {
            return Uri.EscapeDataString(decodedUri);
        }

        /// <summary>
        /// Size of the file located in the source server, asked for by a HEAD request.
        /// </summary>
        /// <param name="path">File path which size is wanted to be known.</param>
        /// <returns>The Content-Length of the file specified in the path.</returns>
        public long GetUrlFileSize(string path)
        {
            long result = 0;

            try
            {
                WebRequest request = WebRequest.Create(path);
                request.Method = "HEAD";
                request.Timeout = Timeout;
                using (WebResponse response = request.GetResponse())
                {
                    // ContentLength is -1 when the server sends no Content-Length header, so
                    // callers can get -1 as well as a real size.
                    result = response.ContentLength;
                }
            }
            catch (Exception exc)
            {
                // HandleException logs and then rethrows, so a failure reaches the caller as an
                // exception and never as the 0 default.
                HandleException(exc);
            }

            return result;
        }

        /// <summary>
        /// Size of a local file.
        /// </summary>
        /// <param name="path">File path which size is wanted to be known.</param>
        /// <returns>The size of the file specified in the path.</returns>
        public long GetLocalFileSize(string path)
        {
            long result = 0;

            try
            {
                FileInfo fi = new FileInfo(path);
                result = fi.Length;
            }
            catch (Exception exc)
            {
                HandleException(exc);
            }

            return result;
        }

        /// <summary>
        /// Uploads a file to the server using the Web Client Ex.
        /// </summary>
        /// <param name="address">Server address where files should be uploaded.</param>
        /// <param name="fileName">File to upload.</param>
        /// <param name="queryString">Query string to send the file.</param>
        /// <returns>True if the operation was success, false otherwise.</returns>
        private bool SendFileRequest(string address, string fileName, NameValueCollection queryString)
        {
            bool result = false;

            using (WebClientMod s = new WebClientMod())
            {
                // Setting QueryString puts every post field in the URL, and only the file itself
                // goes in the multipart request body.
                s.QueryString = queryString;
                s.Timeout = Timeout;

                try
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    // The stopwatch covers both the upload and the response parsing. On failure
                    // nothing is timed or logged, because HandleException throws first.
                    MemoryStream responseData = new MemoryStream(s.UploadFile(address, fileName));
                    result = ReadResponse(responseData);
                    sw.Stop();

                    WriteElapsed("SendFileRequest", sw.Elapsed);
                }
                catch (Exception exc)
                {
                    // Since this rethrows, result stays false only when the reply was read and its
                    // first non-blank line is not TRUE.
                    HandleException(exc);
                }
            }

            return result;
        }

        /// <summary>
        /// Send a request with a boolean response.
        /// </summary>
        private bool SendValueRequest(string address, NameValueCollection queryString)
        {
            bool result = false;

            using (WebClientMod s = new WebClientMod())
            {
                s.Timeout = Timeout;

                try
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    // UploadValues posts the fields form-encoded in the body, unlike
                    // SendFileRequest, which carries them in the query string.
                    MemoryStream responseData = new MemoryStream(s.UploadValues(address, queryString));
                    result = ReadResponse(responseData);
                    sw.Stop();
                    WriteElapsed("SendValueRequest", sw.Elapsed);
                }
                catch (Exception exc)
                {
                    HandleException(exc);
                }
            }

            return result;
        }

        /// <summary>
        /// Send a request with a string response.
        /// </summary>
        private string SendRequest(string address, NameValueCollection queryString)
        {
            string result = "";

            using (WebClientMod s = new WebClientMod())
            {
                s.Timeout = Timeout;

                try
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    MemoryStream responseData = new MemoryStream(s.UploadValues(address, queryString));
                    StreamReader stream = new StreamReader(responseData);
                    result = stream.ReadToEnd();
                    // Only the text before the first CRLF is returned, and a reply split by bare
                    // LF comes back whole. Example: "a.pdf\r\nb.pdf" gives "a.pdf".
                    int index = result.IndexOf("\r\n");
                    if (index != -1)
                    {
                        result = result.Substring(0, index);
                    }
                    sw.Stop();
                    WriteElapsed("SendRequest", sw.Elapsed);
                }
                catch (Exception exc)
                {
                    HandleException(exc);
                }
            }

            return result;
        }

        /// <summary>
        /// Response from the posted request.
        /// </summary>
        /// <param name="responseData">The memory string containing response data.</param>
        /// <returns>True if response has success value inside, False otherwise.</returns>
        private static bool ReadResponse(MemoryStream responseData)
        {
            bool result = false;
            string line;
            StreamReader sr = new StreamReader(responseData);

            do
            {
                string rawLine = sr.ReadLine();
                if (rawLine == null)
                {
                    break;
                }
                line = rawLine.Trim();
                if (!string.IsNullOrEmpty(line))
                {
                    result = line.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                }
            }
            while (string.IsNullOrEmpty(line));

            return result;
        }

        /// <summary>
        /// Hash of the local file.
        /// </summary>
        /// <param name="fileName">The file name which hash will be generated.</param>
        /// <returns>Returns the hash of the file.</returns>
        private string FileHash(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(fileName))
            {
                // FileShare.ReadWrite lets the file be hashed while another process still has it
                // open for writing.
                using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    // The whole file is held in one buffer, so memory use grows with file size.
                    byte[] buffer = new byte[fileStream.Length];
                    fileStream.Read(buffer, 0, buffer.Length);

                    foreach (byte b in md5.ComputeHash(buffer))
                    {
                        sb.AppendFormat("{0:X2}", b);
                    }
                }
            }

            return sb.ToString();
        }

        #region AUXILIAR METHODS

        /// <summary>
        /// Logs the exception and then rethrows it. ExceptionDispatchInfo keeps the original stack
        /// trace, so every catch block that calls this still ends in a throw.
        /// </summary>
        private void HandleException(Exception exc)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(exc.ToString());
            sb.AppendLine(exc.Message);
            sb.AppendFormat(exc.StackTrace);

            WriteMessage(sb.ToString());

            ExceptionDispatchInfo.Capture(exc).Throw();
        }

        private void WriteMessage(string message)
        {
            try
            {
                // This is a relative name, so the log is written to the process's current working
                // directory.
                string logFile = "AxComFileManager.log";

                if (File.Exists(logFile))
                {
                    // check file size
                    FileInfo cFileInfo = new FileInfo(logFile);

                    // Above 1 MiB (1,048,576 bytes) the log is deleted and started again, not
                    // rotated. The size check runs before the write, so the file can exceed the
                    // limit by one message.
                    if (cFileInfo.Length > 1024 * 1024)
                    {
                        File.Delete(logFile);
                    }
                }

                using (StreamWriter streamWriter = new StreamWriter(logFile, true))
                {
                    // display to console
                    Trace.Write(message);
                    // write to file
                    streamWriter.Write(string.Format("[{0}] - ", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
                    streamWriter.WriteLine(message);
                }
            }
            catch (Exception e)
            {
                Trace.Write(e.Message);
            }
        }

        private void WriteElapsed(string message, TimeSpan ts)
        {
            // Whole days are dropped because ts.Hours runs only 0 to 23. Example: 1.5 s logs
            // "SendFileRequest time: 00:00:01.500".
            WriteMessage(string.Format("{0} time: {1:00}:{2:00}:{3:00}.{4:000}", message, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds));
        }

        #endregion
    }

    /// <summary>
    /// WebClient has no timeout setting of its own, so this subclass copies Timeout, in
    /// milliseconds, onto each request it builds.
    /// </summary>
    class WebClientMod : WebClient
    {
        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            request.Timeout = Timeout;

            return request;
        }
    }
}
