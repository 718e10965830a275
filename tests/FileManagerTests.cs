/*
 * Drives each FileManagerInterface call against one in-process FileServer.Server that every test
 * shares through static fields, started on a free loopback port. xUnit builds a new instance per
 * test, so each test gets its own case id and local folder and sees only the files it attached.
 * Results are checked through the manager's own ListFiles and directly in the server's storage
 * folder. Failure cases expect an exception whose message also appears in AxComFileManager.log.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AxComFileManager;
using FileServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each job of FileManagerClass, used through FileManagerInterface against the stand-in server.
    /// </summary>
    public class FileManagerTests
    {
        const string Token = "token";
        /// <summary>
        /// Static initializers run in textual order, so Storage is set before StartServer hands it
        /// to the Server.
        /// </summary>
        static readonly string Storage = UploaderTests.NewFolder();
        static readonly string Address = StartServer();

        private readonly FileManagerInterface manager = new FileManagerClass();
        private readonly string caseId = Guid.NewGuid().ToString();
        private readonly string local = UploaderTests.NewFolder();

        public FileManagerTests()
        {
            manager.ServerAddress = Address;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port; stopping the probe frees it again, and
        /// nothing answers on it until a server takes it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string StartServer()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            new Server(prefix, Storage, Token).Start();
            return prefix;
        }

        private string LocalFile(string name)
        {
            string path = Path.Combine(local, name);
            File.WriteAllText(path, "content of " + name);
            return path;
        }

        /// <summary>
        /// The log is deleted first so the check can only match text written by this one call, in
        /// the log of the current directory.
        /// </summary>
        private static void AssertThrowsAndLogs(Action call)
        {
            File.Delete("AxComFileManager.log");
            Exception exc = Assert.ThrowsAny<Exception>(call);
            Assert.Contains(exc.Message, File.ReadAllText("AxComFileManager.log"));
        }

        [Fact]
        public void AttachFileThenListFilesNamesBoth()
        {
            Assert.True(manager.AttachFile(LocalFile("a.txt"), caseId, "claim", Token));
            Assert.True(manager.AttachFile(LocalFile("b.txt"), caseId, "claim", Token));

            // The server joins names with | in directory order, so they are sorted before
            // comparing.
            string[] names = manager.ListFiles(caseId, "claim").Split('|');
            Array.Sort(names);
            Assert.Equal(new[] { "a.txt", "b.txt" }, names);
        }

        [Fact]
        public void DeleteFileRemovesItAndFailsForAMissingFile()
        {
            manager.AttachFile(LocalFile("a.txt"), caseId, "claim", Token);
            manager.AttachFile(LocalFile("b.txt"), caseId, "claim", Token);

            Assert.True(manager.DeleteFile("a.txt", caseId, "claim", Token));
            Assert.Equal("b.txt", manager.ListFiles(caseId, "claim"));
            Assert.False(manager.DeleteFile("a.txt", caseId, "claim", Token));
        }

        [Fact]
        public void MoveFilesListsThemUnderTheTarget()
        {
            string target = Guid.NewGuid().ToString();
            manager.AttachFile(LocalFile("a.txt"), caseId, "claim", Token);

            Assert.True(manager.MoveFiles("claim", "archive", caseId, target, Token));
            Assert.Equal("a.txt", manager.ListFiles(target, "archive"));
            // Transfer leaves the source folder in place but empty, so its listing is an empty
            // string.
            Assert.Equal("", manager.ListFiles(caseId, "claim"));
        }

        [Fact]
        public void UploadFileStoresItsBytesAndDeleteFolderRemovesThem()
        {
            string file = LocalFile("report.txt");

            Assert.True(manager.UploadFile(caseId, file, Token));
            // The bytes land directly in Storage/caseId, the folder a PATH upload gets on the
            // server, not in a type and case folder.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Storage, caseId, "report.txt")));
            Assert.True(manager.DeleteFolder(caseId));
            Assert.False(Directory.Exists(Path.Combine(Storage, caseId)));
        }

        [Fact]
        public void GetUrlFileSizeGivesTheUploadedLengthAndThrowsForAMissingFile()
        {
            string file = LocalFile("report.txt");
            manager.UploadFile(caseId, file, Token);

            // The server maps the URL past its prefix into its storage folder and answers 404 for
            // a missing file.
            Assert.Equal(new FileInfo(file).Length, manager.GetUrlFileSize(Address + caseId + "/report.txt"));
            AssertThrowsAndLogs(() => manager.GetUrlFileSize(Address + caseId + "/missing.txt"));
        }

        [Fact]
        public void EncodeUriAndDecodeUri()
        {
            Assert.Equal("a%20b%3Ec", manager.EncodeUri("a b>c"));
            Assert.Equal("a b>c", manager.DecodeUri("a%20b%3Ec"));
        }

        [Fact]
        public void GetLocalFileSizeGivesTheLengthAndThrowsForAMissingFile()
        {
            // "content of report.txt" is 11 + 10 = 21 characters, one byte each in the UTF-8 that
            // File.WriteAllText writes.
            Assert.Equal(21, manager.GetLocalFileSize(LocalFile("report.txt")));
            AssertThrowsAndLogs(() => manager.GetLocalFileSize(Path.Combine(local, "missing.txt")));
        }

        [Fact]
        public void ServerThatDoesNotAnswerThrowsAndLogs()
        {
            // A port just freed by FreePort has no listener, so the request fails.
            manager.ServerAddress = "http://127.0.0.1:" + FreePort() + "/";
            AssertThrowsAndLogs(() => manager.ListFiles(caseId, "claim"));
        }
    }
}
