using Flux;

namespace Game.Tests
{
    // Test-side sink: counts the commands reaching In and keeps the last values pushed to its inputs;
    // Fire sends a command into a node of a graph the start's FluxGraphBuilder built.
    public class Probe : Node
    {
        [InputCommandPort("In", "OnIn")] CommandPort input;
        [InputDataPort("Float", "OnFloat")] DataPort<float> floatIn;
        [InputDataPort("Int", "OnInt")] DataPort<int> intIn;
        public int hits;
        public float f;
        public int i;
        void OnIn() { hits++; }
        void OnFloat() { f = floatIn.Value; }
        void OnInt() { i = intIn.Value; }

        public static void Fire(Node n, string port)
        {
            ((CommandPort)n.ports[port]).Activate();
        }
    }
}
