// Stand-in for the engine's GUI input and drawing (host side, not engine API): the texts this frame's GUI pass
// drew, and the player's clicks and typing, taken by the next control drawn with that text (or after that label).
using System.Collections.Generic;

namespace UnityEngine
{
    static class GUIInput
    {
        internal static readonly List<string> clicks = new List<string>();
        internal static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        internal static string label;
        static readonly List<string> s_drawn = new List<string>();
        static int s_frame = -1;

        static GUIInput()
        {
            StandIn.Host.resetHooks.Add(() => { clicks.Clear(); typed.Clear(); s_drawn.Clear(); label = null; s_frame = -1; });
        }

        internal static IReadOnlyList<string> Drawn { get { return s_frame == Time.frameCount ? s_drawn : new List<string>(); } }

        internal static void Draw(string text)
        {
            if (s_frame != Time.frameCount)
            {
                s_frame = Time.frameCount;
                s_drawn.Clear();
            }
            s_drawn.Add(text);
            label = text;
        }

        internal static bool Click(string text)
        {
            Draw(text);
            return clicks.Remove(text);
        }

        internal static int Pick(int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
                if (clicks.Remove(texts[i]))
                    return i;
            return selected;
        }

        internal static string Type(string text)
        {
            string typedText;
            if (label == null || !typed.TryGetValue(label, out typedText))
                return text;
            typed.Remove(label);
            return typedText;
        }
    }
}
