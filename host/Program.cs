using System;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Starts the game: builds the scene, then runs the typed lines from standard input until it
    /// ends or the game quits. Arguments: --server URL (none or empty = offline).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string server = "";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--server")
                {
                    server = args[i + 1];
                }
            }
            var scene = GameScene.Build(server);
            var shell = new HostShell(scene);
            Console.WriteLine(shell.Execute("frames 2"));
            string line;
            while (!FrameLoop.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                Console.WriteLine(shell.Execute(line));
            }
            Application.Quit();
            return 0;
        }
    }
}
