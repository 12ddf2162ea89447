/*
 * Starts BlueAmp.exe under Mono as a separate process while only a process named winampa runs. The
 * test passes if BlueAmp's service file appears before BlueAmp exits or 150 waits of 100 ms pass.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BlueAmp.Tests
{
    /// <summary>Runs after the other tests, once their winamp is gone.</summary>
    [CollectionDefinition("Start", DisableParallelization = true)]
    public class StartCollection
    {
    }

    [Collection("Start")]
    public class StartTests
    {
        [Fact]
        public void TheWindowOpensWhileOnlyTheWinampAgentRuns()
        {
            var agent = Path.Combine(Path.GetTempPath(), "winampa");
            // A copy of sleep under the name winampa gives a process of that name that only waits
            // 60 seconds.
            File.Copy("/bin/sleep", agent, true);
            using (var winampAgent = Process.Start(agent, "60"))
            using (var blueAmp = Process.Start(new ProcessStartInfo("mono", '"' + Path.Combine(BlueAmpFixture.Here, "BlueAmp.exe") + '"') { UseShellExecute = false }))
            {
                for (var i = 0; i < 150 && !blueAmp.HasExited && !File.Exists(BlueAmpFixture.ServiceFile(blueAmp)); i++)
                    Thread.Sleep(100);
                var listening = File.Exists(BlueAmpFixture.ServiceFile(blueAmp));
                if (!blueAmp.HasExited)
                    blueAmp.Kill();
                winampAgent.Kill();
                Assert.True(listening, "BlueAmp did not start");
            }
        }
    }
}
