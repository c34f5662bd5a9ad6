/*
 * Tests for the file logger that FileLoggerInstaller installs into a Zenject container. Install
 * points the logger at a file in a per-test temporary folder. The tests expect messages logged
 * before ApplicationLoggerInitializer.Install to be held, then written in order after one engine
 * frame. Each message line starts with a bracketed UTC timestamp, and only errors and exceptions
 * carry a stack trace. The assembly attribute turns off parallel test runs, because these tests
 * and the other test classes share globals such as the engine loop and Application state.
 */
using System;
using System.IO;
using System.Linq;
using TalreLin.Diagnostics.Logs;
using UnityEngine;
using Xunit;
using Zenject;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellaRel.Tests
{
    public class LogsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
        private DiContainer container;
        private ContainerRunner runner;

        /// <summary>
        /// The default maxSize is 1024 × 1024 = 1,048,576, large enough that the ordering test
        /// never rotates the file.
        /// </summary>
        private string Install(int maxSize = 1024 * 1024)
        {
            var path = Path.Combine(folder, "Logs", "app.txt");
            container = new DiContainer();
            FileLoggerInstaller.Install(container, new FileLogger.Settings { filePath = path, maxSize = maxSize });
            runner = new ContainerRunner(container);
            return path;
        }

        public void Dispose()
        {
            // runner stays null when a test never calls Install, as in the extension test.
            runner?.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void EarlyMessagesReachTheFileInOrderAfterTheFlush()
        {
            var path = Install();
            Debug.Log("first");
            Debug.LogWarning("second");
            Debug.LogError("third");
            try
            {
                throw new InvalidOperationException("fourth");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            // Nothing is written while the application logger is not yet installed.
            Assert.False(File.Exists(path));

            ApplicationLoggerInitializer.Install(container);
            // A single frame is enough to write the held messages.
            EngineLoop.RunFrame();

            var text = File.ReadAllText(path);
            // Only message lines begin with "["; stack-trace lines are filtered out.
            var lines = text.Split('\n').Where(l => l.StartsWith("[")).ToList();
            // IndexOf(']') + 2 skips the closing bracket and the space after it, so "[...Z] Log:
            // first" becomes "Log: first".
            Assert.Equal(new[] { "Log: first", "Warning: second", "Error: third", "Exception: InvalidOperationException: fourth" },
                lines.Select(l => l.Substring(l.IndexOf(']') + 2).TrimEnd('\r')));
            // The timestamp is checked as ISO 8601 in UTC, with an optional fraction of one to
            // three digits.
            Assert.All(lines, l => Assert.Matches(@"^\[\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d{1,3})?Z\]", l));
            // Stack traces are kept for errors and exceptions only.
            Assert.Contains("third\nStackTrace: ", text);
            Assert.Contains("fourth\nStackTrace: ", text);
            Assert.DoesNotContain("first\nStackTrace", text);
            Assert.DoesNotContain("second\nStackTrace", text);
        }

        [Fact]
        public void TheFileRotatesToItsPrevSiblingPastMaxSize()
        {
            // A 200-byte limit forces rotation within a few padded messages.
            var path = Install(maxSize: 200);
            ApplicationLoggerInitializer.Install(container);
            EngineLoop.RunFrame();
            for (var i = 0; i < 10; i++)
                Debug.LogWarning("message number " + i + " with some padding to grow the file");

            // The rotated copy takes the base name with "-prev" before the extension.
            var previous = Path.Combine(folder, "Logs", "app-prev.txt");
            Assert.True(File.Exists(previous));
            Assert.Contains("message number 9", File.ReadAllText(path));
            Assert.DoesNotContain("message number 9", File.ReadAllText(previous));
            // The current file stays under twice the limit, so it was cut over rather than left to
            // keep growing.
            Assert.True(new FileInfo(path).Length < 400);
        }

        [Fact]
        public void APathWithoutExtensionIsRefused()
        {
            // ThrowsAny accepts a wrapped exception, and the message is read from the inner
            // exception when one exists.
            var error = Assert.ThrowsAny<Exception>(() => FileLoggerInstaller.Install(new DiContainer(), new FileLogger.Settings { filePath = "app" }));
            Assert.Contains("extension", (error.InnerException ?? error).Message);
        }
    }
}
