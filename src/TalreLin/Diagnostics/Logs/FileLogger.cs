/*
 * Appends each log message as a timestamped line to a file and rotates it into a single "-prev"
 * backup once it grows past a size limit. Its directory is created on first use, and every write
 * error is swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Zenject;

namespace TalreLin.Diagnostics.Logs
{
    public class FileLogger : IInitializable, ILogAppender
    {
        [Serializable]
        public class Settings
        {
            public string filePath;
            public int maxSize = 1024 * 1024;
        }

        private readonly Settings settings;

        private string FilePath => settings.filePath;

        private int MaxSize => settings.maxSize;

        private readonly string filePreviousPath;
        
        private bool initialized;

        public FileLogger(Settings settings)
        {
            this.settings = settings;
            // Throws when the path equals its own name without an extension, e.g. "app"; "app.log"
            // passes.
            if (FilePath == Path.GetFileNameWithoutExtension(FilePath))
                throw new ArgumentException("file path must contain an extension");
            // For example, "logs/game.log" gives "logs/game-prev.log".
            filePreviousPath = Path.Combine(Path.GetDirectoryName(FilePath), Path.GetFileNameWithoutExtension(FilePath) + "-prev" + Path.GetExtension(FilePath));
        }

        public void Initialize()
        {
            // Log calls this on every message, so the guard makes the directory work run once.
            if (initialized)
                return;
            initialized = true;
            
            var dirPath = Path.GetFullPath(Path.GetDirectoryName(FilePath));
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
        }

        public void Log(string message, string stacktrace, LogType type)
        {
            // Everything inside is caught, so a failed write never throws out of the log callback.
            try
            {
                // Lazily initialize, in case initialized before the application finished loading
                Initialize();
                
                // Stack traces are kept only for errors, asserts and exceptions.
                var stackTrace = stacktrace.Length > 0 && type is LogType.Error or LogType.Assert or LogType.Exception ? ("\nStackTrace: " + stacktrace) : string.Empty;
                var text = $"[{ToStringUTC(DateTime.Now)}] {type}: {message}{stackTrace}";
                // The size is checked before writing, so the file can pass MaxSize (1 MiB by
                // default) by one entry. Rotation keeps at most one older file.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxSize)
                {
                    // File.Move throws if the destination exists, so the old backup is deleted
                    // first.
                    if (File.Exists(filePreviousPath))
                        File.Delete(filePreviousPath);
                    File.Move(FilePath, filePreviousPath);
                    File.Create(FilePath).Dispose();
                }
                // Opened in append mode and closed after each message.
                using (var sw = new StreamWriter(FilePath, true))
                {
                    sw.WriteLine(text);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public static string ToStringUTC(DateTime dt)
        {
            // Converts local time to UTC and uses the invariant culture, so output does not depend
            // on the machine's locale. FFF drops trailing zero fraction digits.
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture);
        }
    }
}
