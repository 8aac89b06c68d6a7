using System;
using BlackTheFall;
using UnityEngine;

namespace Game.Tests
{
    // The world the AI, pet and designator tests build by hand around the start's rigs (NpcRig): the game
    // manager, floors, workers, sensors and markers.
    public static class TestRig
    {
        // The game manager the characters register with; its own update needs a player, so it rests.
        public static GameManager Manager()
        {
            GameManager gm = new GameObject("GameManager").AddComponent<GameManager>();
            gm.enabled = false;
            return gm;
        }

        // An empty world with the game manager and a flat floor 40 wide around the origin, its top at y = 0.
        public static GameObject World()
        {
            TestWorld.Reset();
            Manager();
            return Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(40, 1, 40));
        }

        // A box the characters stand on.
        public static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.layer = LayerMask.NameToLayer("Floor");
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // A worker whose brain idles in a plain base state and walks to the waypoints it is given;
        // more states and actions go in through setup before it wakes.
        public static AIBrain Worker(Vector3 pos, Action<AIBrain> setup = null, RuntimeAnimatorController graph = null)
        {
            WorkerController npc = NpcRig.Character<WorkerController>("Worker", pos, "NPC", graph);
            AIBrain brain = NpcRig.Brain(npc);
            AIState idle = NpcRig.Add<AIState>(brain);
            AIActionMove walk = NpcRig.Add<AIActionMove>(brain);
            AIStateMove move = NpcRig.Add<AIStateMove>(brain);
            move.moveAction = walk;
            move.priority = STATE_PRIORITY.NORMAL;
            brain.defaultState = brain.baseState = idle;
            NpcRig.Wake(brain, setup);
            StandIn.Host.Step(10);
            return brain;
        }

        // A sensor at head height looking down +z that checks the line of sight to 10 units.
        public static AISensor Eyes(AIBrain brain, float spread)
        {
            GameObject go = NpcRig.Child(brain.controller.gameObject, "Eyes");
            go.transform.localPosition = new Vector3(0, 1.5f, 0);
            AISensor sensor = go.AddComponent<AISensor>();
            sensor.brain = brain;
            sensor.type = SENSOR_TYPES.VISUAL;
            sensor.horizontalSpread = spread;
            sensor.range = 10;
            sensor.los = true;
            return sensor;
        }

        // A marker standing at pos; inactive when its timing must be set before it wakes.
        public static AIMarker Marker(string name, Vector3 pos, bool active = true)
        {
            GameObject go = new GameObject(name);
            go.SetActive(active);
            go.transform.position = pos;
            AIMarker m = go.AddComponent<AIMarker>();
            Scenes.Deserialized(go);
            return m;
        }
    }
}
