using System.IO;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    // The engine stand-in is one world per process: every test starts it afresh.
    public static class TestWorld
    {
        public static string Reset()
        {
            Host.Reset();
            // the game scans its node types once per process (GameDirector.Start)
            Flux.Node.portMap.Clear();
            string dir = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
            Host.PersistentDataPath = dir;
            Host.DataPath = Path.Combine(dir, "Data");
            return dir;
        }
    }
}
