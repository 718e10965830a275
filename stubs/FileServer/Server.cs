// Stand-in for the upload server that FileManagerClass posts to; it is not the real server.
// It keeps the files for real in a storage folder and answers each POST with one line, TRUE or FALSE.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace FileServer
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;
        private readonly string storage;
        private readonly string token;

        /// <summary>
        /// Server for the prefix, keeping files in the storage folder.
        /// </summary>
        /// <param name="prefix">Listener prefix, e.g. http://127.0.0.1:5080/.</param>
        /// <param name="storage">Folder in where files are kept.</param>
        /// <param name="token">Session security token that requests must carry.</param>
        public Server(string prefix, string storage, string token)
        {
            listener.Prefixes.Add(prefix);
            basePath = new Uri(prefix).AbsolutePath;
            this.storage = storage;
            this.token = token;
        }

        static void Main(string[] args)
        {
            new Server(args[0], args[1], args[2]).Start();
            Console.WriteLine("Serving {0} on {1}", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening; requests are answered one at a time on a background thread.
        /// </summary>
        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        Handle(context.Request, context.Response);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(exc.Message);
                    }
                    context.Response.Close();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "POST")
            {
                string file = Path.Combine(storage, Uri.UnescapeDataString(request.Url.AbsolutePath.Substring(basePath.Length)));
                if (!File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentLength64 = new FileInfo(file).Length;
                if (request.HttpMethod == "GET")
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        stream.CopyTo(response.OutputStream);
                    }
                }
                return;
            }

            // File uploads carry their fields in the query string, the other requests in the form body.
            NameValueCollection fields = HttpUtility.ParseQueryString(request.Url.Query);
            if (!IsSet(fields, "UPLOAD"))
            {
                fields = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            }
            bool valid = fields["SST"] == token;
            string line;
            if (IsSet(fields, "UPLOAD"))
            {
                line = Answer(valid && Upload(request, fields));
            }
            else if (IsSet(fields, "DEL") && fields["FILE"] != null)
            {
                string file = Path.Combine(CaseFolder(fields["FOLDER"], fields["CONS"]), fields["FILE"]);
                line = Answer(valid && File.Exists(file));
                if (line == "TRUE")
                {
                    File.Delete(file);
                }
            }
            else if (IsSet(fields, "DEL"))
            {
                string folder = Path.Combine(storage, fields["PATH"]);
                line = Answer(Directory.Exists(folder));
                if (line == "TRUE")
                {
                    Directory.Delete(folder, true);
                }
            }
            else if (IsSet(fields, "TRANSFER"))
            {
                line = Answer(valid && Transfer(CaseFolder(fields["TYPESRC"], fields["CONSSRC"]), CaseFolder(fields["TYPETGT"], fields["CONSTGT"])));
            }
            else if (IsSet(fields, "LIST"))
            {
                string folder = CaseFolder(fields["TYPE"], fields["CASE"]);
                line = Directory.Exists(folder) ? string.Join("|", Directory.GetFiles(folder).Select(Path.GetFileName)) : "";
            }
            else
            {
                line = Answer(false);
            }

            byte[] answer = Encoding.UTF8.GetBytes(line + "\r\n");
            response.OutputStream.Write(answer, 0, answer.Length);
        }

        /// <summary>
        /// Stores the posted file in the PATH folder, or in the case folder of FOLDER and CONS.
        /// </summary>
        /// <returns>False when a PATH upload's HASH does not match the bytes received.</returns>
        private bool Upload(HttpListenerRequest request, NameValueCollection fields)
        {
            StreamContent content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            HttpContent part = content.ReadAsMultipartAsync().Result.Contents[0];
            byte[] data = part.ReadAsByteArrayAsync().Result;

            string folder;
            if (fields["PATH"] != null)
            {
                string hash = BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "");
                if (!hash.Equals(fields["HASH"], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                folder = Path.Combine(storage, fields["PATH"]);
            }
            else
            {
                folder = CaseFolder(fields["FOLDER"], fields["CONS"]);
            }

            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(part.Headers.ContentDisposition.FileName.Trim('"'))), data);
            return true;
        }

        /// <summary>
        /// Moves every file of the source case into the target case.
        /// </summary>
        private static bool Transfer(string source, string target)
        {
            if (!Directory.Exists(source))
            {
                return false;
            }
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Move(file, Path.Combine(target, Path.GetFileName(file)));
            }
            return true;
        }

        private string CaseFolder(string caseType, string caseId)
        {
            return Path.Combine(storage, caseType, caseId);
        }

        private static string Answer(bool success)
        {
            return success ? "TRUE" : "FALSE";
        }

        private static bool IsSet(NameValueCollection fields, string flag)
        {
            return "TRUE".Equals(fields[flag], StringComparison.OrdinalIgnoreCase);
        }
    }
}
