using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Fortress.Core;
using Fortress.Waves;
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
            // Only a folder this run created is deleted on dispose; a caller's folder is left
            // alone.
            ownsFolder = dataFolder == null;
            DataFolder = dataFolder ?? NewFolder();
            // This is set before Boot so the booted scene reads and writes its data in this
            // folder.
            Environment.SetEnvironmentVariable(Application.DataFolderVariable, DataFolder);
            StandInRuntime.Boot(FortressScene.Build, typeof(GameManager).Assembly);
            UnityEngine.Random.InitState(20261210); // offers, rolls and spawns repeat from run to run
            console = new PlayerConsole(output);
        }

        /// <summary>Runs console commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            // Cleared first so the result holds only what these commands printed.
            output.GetStringBuilder().Clear();
            foreach (string command in commands) console.Execute(command);
            return output.ToString();
        }

        /// <summary>Runs one of the game's acceptance coroutines on the frame loop, as the review mode does.</summary>
        public static void Routine(IEnumerator routine)
        {
            // Nested enumerators run to the end before their parent resumes. A realtime wait
            // advances the runtime by its seconds, and any other yield is one frame step.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                // A finished enumerator is popped, and its parent's MoveNext runs on the next
                // pass.
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
                else if (stack.Peek().Current is WaitForSecondsRealtime wait) StandInRuntime.Run(wait.seconds);
                else StandInRuntime.Step();
            }
        }

        /// <summary>A new start with the menu's "Начать оборону" clicked and the tutorial skipped.</summary>
        public static GameRun Started(string dataFolder = null)
        {
            var game = new GameRun(dataFolder);
            game.Do("wait 0.5", "click Начать оборону", "click tutorial-skip", "wait 0.2");
            return game;
        }

        /// <summary>Builds a wall with a cannon on it and a cannon on the ground, then fights wave 1 until the next break.</summary>
        public void DefendFirstWave()
        {
            Find<RunEconomy>().Add(70);
            Do("click offer-action-0", "tapworld 0 0 2", "wait 0.2", "click offer-action-1", "tapworld 0 0 2", "wait 0.2",
                "click offer-action-1", "tapworld 0 0 -2", "wait 0.2", "click skip-break", "wait 1");
            var waves = Find<WaveManager>();
            // Capped at 120 one-second waits, so a wave that never ends fails the test instead of
            // hanging it.
            for (int i = 0; i < 120 && waves.Phase != WavePhase.Preparing; i++) Do("wait 1");
        }

        /// <summary>
        /// Each run gets its own folder, named from a hyphen-free GUID.
        /// </summary>
        public static string NewFolder() => Path.Combine(Path.GetTempPath(), "fortress-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>The check that the game's acceptance code reports to.</summary>
        public static void Check(bool ok, string label) => Xunit.Assert.True(ok, label);

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        public void Dispose()
        {
            // Resets the runtime so the next run boots a fresh scene.
            StandInRuntime.Reset();
            if (ownsFolder && Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        }
    }
}
