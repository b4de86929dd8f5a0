using System;
using Fortress.Core;
using UnityEngine;

namespace Fortress.Player
{
    public static class Program
    {
        /// <summary>Starts the game: the scene, then the console on standard input, then the frame loop runs on.</summary>
        public static int Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            StandInRuntime.Boot(FortressScene.Build, typeof(GameManager).Assembly);
            var console = new PlayerConsole(Console.Out);
            string line;
            while (!StandInRuntime.QuitRequested && (line = Console.ReadLine()) != null)
            {
                Console.Out.WriteLine("> " + line.Trim());
                if (!console.Execute(line)) break;
            }
            if (!console.QuitRead) while (StandInRuntime.Step()) { }
            Console.Out.Flush();
            return StandInRuntime.ExitCode;
        }
    }
}
