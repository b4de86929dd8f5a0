/*
 * Runs the built player as a separate dotnet process to check the balance-audit mode end to end. A
 * known policy and seed must exit with code 0 and leave a result line, an economy table and the
 * listed review files in the output folder. An unknown policy must exit with code 1 and write only
 * InvalidPolicy as its result. Both runs use one temporary data folder, which is deleted
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Fortress.Tests
{
    /// <summary>The command-line modes run through the program's own start, as a separate process.</summary>
    public class ModeTests
    {
        static int Player(string folder, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FortressPlayer.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            start.Environment[UnityEngine.Application.DataFolderVariable] = folder;
            using var process = Process.Start(start);
            // Standard input is closed at once and both output streams are drained into empty
            // handlers, so the child never waits for input or blocks on a full pipe; it then gets
            // up to 300,000 ms, five minutes, to quit.
            process.StandardInput.Close();
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Assert.True(process.WaitForExit(300_000), "the player did not quit");
            return process.ExitCode;
        }

        [Fact]
        public void BalanceAuditPlaysToItsTargetWaveWritesItsFilesAndRejectsAnUnknownPolicy()
        {
            string folder = Path.Combine(Path.GetTempPath(), "fortress-audit-" + Guid.NewGuid().ToString("N"));
            try
            {
                string output = Path.Combine(folder, "out");
                Assert.Equal(0, Player(folder, "--voxel-balance", "--seed", "5", "--policy", "balanced", "--audit-waves", "2", "--review-output", output));
                Assert.StartsWith("CheckpointReached; policy=balanced; seed=5; profile_level=1; completed_wave=2", File.ReadAllText(Path.Combine(output, "result.txt")));
                string[] economy = File.ReadAllLines(Path.Combine(output, "economy.csv"));
                Assert.StartsWith("wave,seconds,core_hp", economy[0]);
                // Row 0 is the header, so index 2 is the second data row, and it must belong to
                // wave 2.
                Assert.StartsWith("2,", economy[2]);
                foreach (string file in new[] { "checkpoints.txt", "survivor-ranks.txt", "end.png" })
                    Assert.True(File.Exists(Path.Combine(output, file)), file);

                string rejected = Path.Combine(folder, "rejected");
                Assert.Equal(1, Player(folder, "--voxel-balance", "--policy", "sideways", "--review-output", rejected));
                Assert.Equal("InvalidPolicy", File.ReadAllText(Path.Combine(rejected, "result.txt")));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
