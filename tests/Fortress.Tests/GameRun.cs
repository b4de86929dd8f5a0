using System;
using System.IO;
using Fortress.Core;
using Fortress.Player;
using UnityEngine;

namespace Fortress.Tests
{
    /// <summary>Starts the scene the program starts, with its data in a temporary folder, and drives its console.</summary>
    public sealed class GameRun : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly PlayerConsole console;
        readonly bool ownsFolder;
        public string DataFolder { get; }

        public GameRun(string dataFolder = null)
        {
            ownsFolder = dataFolder == null;
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "fortress-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(Application.DataFolderVariable, DataFolder);
            StandInRuntime.Boot(FortressScene.Build, typeof(GameManager).Assembly);
            console = new PlayerConsole(output);
        }

        /// <summary>Runs console commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            output.GetStringBuilder().Clear();
            foreach (string command in commands) console.Execute(command);
            return output.ToString();
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        public void Dispose()
        {
            StandInRuntime.Reset();
            if (ownsFolder && Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        }
    }
}
