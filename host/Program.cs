using System;
using System.IO;
using TalreLin.Diagnostics.Logs;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;

namespace TellaRel.Host
{
    /// <summary>
    /// The start: sets up the device, installs the logs, holds the scene table, loads the first
    /// scene and runs the text player until "quit" or the end of input.
    /// Usage: [--scene NAME] [--data DIR] [--platform NAME] [--url LAUNCH_URL]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var scene = "TellaRelIntro";
            var data = Path.Combine(Directory.GetCurrentDirectory(), "data");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--scene":
                        scene = args[i + 1];
                        break;
                    case "--data":
                        data = Path.GetFullPath(args[i + 1]);
                        break;
                    case "--platform":
                        Application.platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), args[i + 1], true);
                        break;
                    case "--url":
                        Application.absoluteURL = args[i + 1];
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            Application.persistentDataPath = data;
            Directory.CreateDirectory(data);

            var container = new DiContainer();
            FileLoggerInstaller.Install(container, new FileLogger.Settings { filePath = Path.Combine(data, "Logs", "app.txt") });
            ApplicationLoggerInitializer.Install(container);
            var logs = new ContainerRunner(container);
            logs.Initialize();

            SceneTable.Register();
            SceneManager.LoadSceneAsync(scene);
            TextPlayer.Run(Console.In);
            logs.Dispose();
            return 0;
        }
    }
}
