// Stand-in for the engine's LayerMask (UnityEngine.LayerMask) and its table of layer names.
using System;

namespace UnityEngine
{
    // Bit mask of layers; layer names come from a fixed table standing in for the project's
    // tag manager.
    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        private static readonly string[] s_LayerNames = BuildLayerNames();

        private static string[] BuildLayerNames()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            // Layers the game looks up by name.
            string[] game =
            {
                "Player", "NPC", "Pet", "Floor", "Wall", "Props", "Debris", "BreakableObjects",
                "Triggers", "ZoneTrigger", "Sensors", "Markers", "Occluders", "Interactions",
                "CharPhysics", "CharNoCol", "CharColTrigger", "NPCSelect", "NPCSpline",
                "DesignatorArea", "DesignatorFocus", "DesignatorIgnore", "DesignatorTargets",
            };
            for (int i = 0; i < game.Length; i++)
            {
                names[8 + i] = game[i];
            }
            return names;
        }

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }

        // Layer index for a name, or -1 when no layer has that name.
        public static int NameToLayer(string layerName)
        {
            if (layerName == null)
            {
                return -1;
            }
            for (int i = 0; i < s_LayerNames.Length; i++)
            {
                if (s_LayerNames[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
