/*
 * Moves each .avi file in the working directory into a destination folder named on the command
 * line, logging each step to a size-capped log file. A named mutex makes any second concurrent
 * instance exit, and the first waits five seconds before scanning. Files already present at the
 * destination stay in place locally.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace Renlaza.VideoUploader {
    class Entry {
        [STAThread]
        static void Main(string[] args) {
            bool bCreated=false;
            // bCreated is false when another process already owns this mutex name.
            Mutex mutex = new Mutex(true, "536f5ed7-d3ba-47a2-a05e-c6652a952fa8", out bCreated);
            if (!bCreated) {
                Application.Exit();
                return;
            }

            Thread.Sleep(5000);
            string sCurrentDir= Directory.GetCurrentDirectory();
            string sLogPath = "Renlaza.VideoUploader.log";
            TextWriter twLog = null;
            try {
                if (File.Exists(sLogPath)) {
                    FileInfo f = new FileInfo(sLogPath);
                    // Logs over 100000 bytes are replaced by a fresh file; smaller ones are
                    // appended to.
                    if (f.Length > 100000) {
                        f.Delete();
                        twLog = File.CreateText(sLogPath);
                    } else {
                        twLog = new StreamWriter(sLogPath, true);
                    }
                } else {
                    twLog = File.CreateText(sLogPath);
                }

            } catch (Exception ex) {
                // On failure twLog stays null, so the ?. calls below silently skip logging.
                MessageBox.Show(ex.Message);
            }

            // Arguments are rejoined with spaces so a destination path containing spaces still
            // works when the shell splits it.
            StringBuilder path = new StringBuilder();
            for (int i = 0; i < args.Length; i++) {
                if (i > 0) {
                    path.Append(" ");
                }
                path.Append(args[i]);
            }

            string[] fileList = Directory.GetFiles(sCurrentDir, "*.avi");
            for (int i = 0; i < fileList.Length; i++) {
                try {
                    if (!File.Exists(path + "/" + Path.GetFileName(fileList[i]))) {
                        File.Copy(fileList[i], path + "/" + Path.GetFileName(fileList[i]));
                        twLog?.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ffff") + "\tCopied file " + fileList[i] + " to " + path);
                        // The bare file name resolves against the current directory, where
                        // fileList came from; a Copy exception skips this delete.
                        File.Delete(Path.GetFileName(fileList[i]));
                        twLog?.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ffff") + "\tDeleted file " + fileList[i] + " from local computer");
                    }
                } catch (Exception ex) {
                    twLog?.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ffff") + "\t" + ex.Message);
                }
            }
            try {
                if (twLog != null) {
                    twLog.Close();
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
            // Keeps the mutex reachable until here so it is not collected and released while files
            // are still being moved.
            GC.KeepAlive(mutex);
        }
    }
}
