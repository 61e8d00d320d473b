// Stand-in for the panel's ModuleShared library, which the panel hands to the plug-in and which is
// not part of this project: its logger, writing one line a message to standard error so that
// standard output stays free for a program's own output.
namespace ModuleShared.Utilities {
    using System;

    public static class DefaultLogger {
        public static void Debug(string message) {
            Write("Debug", message);
        }

        public static void Info(string message) {
            Write("Info", message);
        }

        public static void Warning(string message) {
            Write("Warning", message);
        }

        private static void Write(string level, string message) {
            Console.Error.WriteLine($"[{level}] {message}");
        }
    }
}
