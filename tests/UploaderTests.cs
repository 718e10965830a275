/*
 * Runs the Renlaza.VideoUploader assembly two ways: as a mono process whose working directory is a
 * fresh temp folder, reading back the log it leaves there, and in-process by calling its
 * non-public Entry.Main through reflection. The process runs check which .avi files reach the
 * destination and what the log keeps. The in-process runs work in the test's current directory and
 * cover a log that cannot be opened and a second instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built uploader as its user does: under mono, in a folder of .avi files.
    /// </summary>
    public class UploaderTests
    {
        /// <summary>
        /// Loaded by name so that Run, through its file location, and Main, through reflection, use
        /// the same built assembly.
        /// </summary>
        static readonly Assembly Uploader = Assembly.Load("Renlaza.VideoUploader");

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string Run(string folder, string arguments)
        {
            // The test files and the log sit in the working directory, so WaitForExit must finish
            // before the log is read.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Uploader.Location + "\" " + arguments);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            Process.Start(start).WaitForExit();
            return File.ReadAllText(Path.Combine(folder, "Renlaza.VideoUploader.log"));
        }

        [Fact]
        public void MovesNewAviFilesAndRestartsALargeLog()
        {
            string folder = NewFolder();
            string destination = Path.Combine(folder, "dest dir");
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "c.avi"), "kept");
            foreach (string name in new[] { "a.avi", "b.avi", "c.avi", "t.txt" })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
            }
            // One character over 100000; the assertion below expects none of these characters
            // kept.
            File.WriteAllText(Path.Combine(folder, "Renlaza.VideoUploader.log"), new string('x', 100001));

            string log = Run(folder, destination);

            foreach (string name in new[] { "a.avi", "b.avi" })
            {
                Assert.Equal(name, File.ReadAllText(Path.Combine(destination, name)));
                Assert.False(File.Exists(Path.Combine(folder, name)));
                Assert.Contains("\tCopied file " + Path.Combine(folder, name) + " to " + destination, log);
                Assert.Contains("\tDeleted file " + Path.Combine(folder, name) + " from local computer", log);
            }
            Assert.True(File.Exists(Path.Combine(folder, "t.txt")));
            // c.avi already exists in the destination, so it is expected to stay in both places
            // with the destination copy unchanged.
            Assert.True(File.Exists(Path.Combine(folder, "c.avi")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(destination, "c.avi")));
            Assert.DoesNotContain("xxx", log);
        }

        [Fact]
        public void MissingDestinationKeepsTheFileAndAppendsTheErrorToTheLog()
        {
            string folder = NewFolder();
            string file = Path.Combine(folder, "a.avi");
            string destination = Path.Combine(folder, "missing");
            File.WriteAllText(file, "a");
            File.WriteAllText(Path.Combine(folder, "Renlaza.VideoUploader.log"), "previous\n");
            // The same copy is tried here so the expected message uses the runtime's own wording
            // for a missing folder.
            Exception expected = Record.Exception(() => File.Copy(file, destination + "/a.avi"));

            string log = Run(folder, destination);

            Assert.True(File.Exists(file));
            Assert.StartsWith("previous\n", log);
            Assert.Contains("\t" + expected.Message, log);
        }

        private static void Main(params string[] arguments)
        {
            // arguments is wrapped as the only element of the object array so Invoke passes it as
            // Main's string[] parameter.
            Uploader.GetType("Renlaza.VideoUploader.Entry").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arguments });
        }

        [Fact]
        public void LogThatCannotBeOpenedStillMovesTheFiles()
        {
            string destination = NewFolder();
            File.WriteAllText("a.avi", "a");
            // A directory with the log's name keeps the log from being opened as a file.
            Directory.CreateDirectory("Renlaza.VideoUploader.log");
            try
            {
                Exception error = null;
                Thread run = new Thread(() => error = Record.Exception(() => Main(destination)));
                // Windows Forms message boxes need a single-threaded apartment.
                run.SetApartmentState(ApartmentState.STA);
                run.Start();
                // The message box that tells of the log waits for its OK, as a user gives it.
                while (!run.Join(200))
                {
                    foreach (Form box in Application.OpenForms)
                    {
                        // BeginInvoke runs Close on the form's own thread, which is busy in the
                        // box's message loop.
                        box.BeginInvoke(new Action(box.Close));
                    }
                }
                Assert.Null(error);
                Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.avi")));
                Assert.False(File.Exists("a.avi"));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, since these paths are in the shared
                // current directory.
                File.Delete("a.avi");
                Directory.Delete("Renlaza.VideoUploader.log");
            }
        }

        [Fact]
        public void SecondInstanceReturnsAtOnceWithoutLog()
        {
            // This thread owns the named mutex, so the uploader called next is expected to return
            // within two seconds and write no log.
            using (Mutex mutex = new Mutex(true, "536f5ed7-d3ba-47a2-a05e-c6652a952fa8"))
            {
                Stopwatch sw = Stopwatch.StartNew();
                Main();

                Assert.True(sw.ElapsedMilliseconds < 2000);
                Assert.False(File.Exists("Renlaza.VideoUploader.log"));
            }
        }
    }
}
