// The host API of the engine stand-in (not engine API): what the engine does on its own and the start
// and the tests need: reset the world, step frames, register what a named scene holds, set input and
// data folders, send trigger and collision messages.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class Host
    {
        internal static readonly List<Action> resetHooks = new List<Action>();

        // Empties the world: every object destroyed, time, input, scenes and preferences back to the start.
        public static void Reset()
        {
            Runtime.Reset();
            Time.Reset();
            Input.Reset();
            SceneManager.Reset();
            PlayerPrefs.Forget();
            Application.quitRequested = false;
            SteamRunning = false;
            SteamLanguage = null;
            Debug.debugBuild = true;
            foreach (Action a in resetHooks)
                a();
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
                Runtime.Step();
        }

        // What the named scene holds: build runs when the scene loads, its objects wake once it returns.
        public static void RegisterScene(string name, Action build)
        {
            SceneManager.Register(name, build);
        }

        // Loads a registered scene at once (the boot scene, or a test's scene).
        public static Scene LoadScene(string name, bool additive = false)
        {
            return SceneManager.Build(name, additive ? LoadSceneMode.Additive : LoadSceneMode.Single);
        }

        public static void SetKey(KeyCode key, bool pressed) { Input.Set(Input.KeyId(key), pressed); }
        public static void SetButton(string name, bool pressed) { Input.Set(Input.ButtonId(name), pressed); }
        public static void SetAxis(string name, float value) { Input.SetAxis(name, value); }
        public static void SetMouse(Vector3 position) { Input.mousePosition = position; }
        public static void SetMouseButton(int button, bool pressed) { SetKey(KeyCode.Mouse0 + button, pressed); }

        // OnGUI controls: a click on the next control drawn with this text, text typed into the next text
        // control drawn after this label (or control name), and the texts this frame's GUI pass drew.
        public static void ClickGUI(string text) { GUIInput.clicks.Add(text); }
        public static void TypeGUI(string label, string text) { GUIInput.typed[label] = text; }
        public static IReadOnlyList<string> GUIText { get { return GUIInput.Drawn; } }

        public static string PersistentDataPath
        {
            get { return Application.persistentDataPath; }
            set { Application.persistentDataPath = value; PlayerPrefs.Forget(); }
        }

        public static string DataPath
        {
            get { return Application.dataPath; }
            set { Application.dataPath = value; }
        }

        public static SystemLanguage SystemLanguage
        {
            get { return Application.language; }
            set { Application.language = value; }
        }

        public static bool IsDebugBuild
        {
            get { return Debug.debugBuild; }
            set { Debug.debugBuild = value; }
        }

        // Whether a Steam client runs beside the game (read by the Steamworks stand-in); not by default.
        public static bool SteamRunning { get; set; }

        // The game language chosen in the Steam client, in Steam's names ("english", "koreana"...); null: the
        // system language.
        public static string SteamLanguage { get; set; }

        public static bool QuitRequested { get { return Application.quitRequested; } }

        // Exceptions the game's code threw inside messages and coroutines (the engine logs and goes on).
        public static IReadOnlyList<Exception> Exceptions { get { return Runtime.exceptions; } }

        public static event Action<string, LogType> Log
        {
            add { Debug.logged += value; }
            remove { Debug.logged -= value; }
        }

        // Sends a physics message (OnTriggerEnter, OnCollisionEnter...) to the scripts of an object, as the
        // engine does when its colliders meet, disabled scripts included.
        public static void Send(GameObject target, string message, object arg)
        {
            foreach (Component c in target.GetComponentsRaw().ToArray())
                if (c is MonoBehaviour && !c.destroyed)
                    Messages.SendWithArg(c, message, arg);
        }
    }
}
