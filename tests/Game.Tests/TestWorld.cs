using System.IO;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    // The engine stand-in is one world per process: every test starts it afresh.
    public static class TestWorld
    {
        // A restart passes the folder of the run before, which keeps its saves and preferences.
        public static string Reset(string dir = null)
        {
            Host.Reset();
            // the game scans its node types once per process (GameDirector.Start)
            Flux.Node.portMap.Clear();
            dir = dir ?? Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
            Host.PersistentDataPath = dir;
            Host.DataPath = Path.Combine(dir, "Data");
            return dir;
        }
    }
}
