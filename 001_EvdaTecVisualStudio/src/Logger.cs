/*
 * Appends log lines to a randomly named "lx-*.log" file in the temp folder. Each write is chained
 * as a continuation of the previous one, so writes run in call order off the caller's thread. The
 * static constructor creates the file empty.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace EvdaTec.VisualStudio {
    public static class Logger {
        private static string _logFilePath;
        private static Task _appendTask;

        static Logger() {
            _appendTask = Task.Run(() => { });

            var logBaseDir = Path.GetTempPath();
            var logFilename = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            _logFilePath = Path.Combine(logBaseDir, "lx-" + logFilename + ".log");
            FileWrite("");
        }

        public static void WriteLine(string text) {
            FileWrite(text + Environment.NewLine);
        }

        private static void FileWrite(string text) {
            _appendTask = _appendTask.ContinueWith(_ =>
            File.AppendAllText(_logFilePath, text)
            );
        }
    }
}
