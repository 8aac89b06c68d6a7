/*
 * Provides a singleton debug menu that lists game zones and their scenes, and starts a new game at
 * the chosen scene. Awake keeps one instance alive across scene loads and destroys duplicates;
 * Start builds a main menu and a zone menu on a MenuStack. OnGUI asks the current menu's owner to
 * Process the stack, which draws either the zone list or the selected zone's scenes. Picking a
 * scene stores its numbers in ZoneID and SceneID and calls NewGame on a MainMenuController if one
 * is found. Update passes input to the open menu and shows or hides it on a controller or keyboard
 * chord.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace BlackTheFall
{
    public class SceneLoadOverride : MonoBehaviour, IScreen
    {
        static SceneLoadOverride _instance;

        public bool showMenu;
        public int ZoneID;
        public int SceneID;

        /// <summary>
        /// A zone spans an inclusive range of indices into maps and mapIds.
        /// </summary>
        private class GameZone
        {
            public string label;
            public int start;
            public int end;
            public GameZone(string l, int s, int e)
            {
                label = l;
                start = s;
                end = e;
            }
        }

        /// <summary>
        /// When Awake has not yet stored an instance, the getter falls back to searching the scene.
        /// </summary>
        public static SceneLoadOverride Instance
        {
            get
            {
                if (_instance == null)
                    _instance = GameObject.FindObjectOfType(typeof(SceneLoadOverride)) as SceneLoadOverride;
                return _instance;
            }
        }

        public bool useAssetBundles = true;

        MenuStack menuStack;
        MenuLayout menuMain;
        MenuLayout menuZone;
        /// <summary>
        /// These ranges must match the maps table: Factory covers indices 0 to 7, the first eight
        /// names. Each later range starts one past the previous end, up to 35, the last index.
        /// </summary>
        GameZone[] gamezones = {
                                  new GameZone("Factory", 0, 7),
                                  new GameZone("Dark", 8, 16),
                                  new GameZone("Mire", 17, 25),
                                  new GameZone("City", 26, 31),
                                  new GameZone("Revolution", 32, 35)
                               };
        GameZone _currentGameZone = null;

        public static string[] maps = {
                                        "Factory Room 1", "Factory Room 2", "Factory Room 2 Courtyard", "Factory Room 3 Entrance", "Factory Room 3 Cinema",
                                        "Factory Room 3 Traversal", "Factory Room 4", "Factory Room 4 Traversal",
                                        "Dark Room 1", "Dark Room 2", "Dark Room 2 Traversal", "Dark Room 3", "Dark Room 3 Traversal", "Dark Room 4",
                                        "Dark Room 5", "Dark Room 6", "Dark Room 7",
                                        "Mire Room 1", "Mire Room 2_1", "Mire Room 2_2", "Mire Room 2_4", "Mire Room 3", "Mire Room 4", "Mire Room 5", "Mire Room 6", "Mire Room 8",
                                        "City Room 1", "City Room 2","City Room 3", "City Room 4","City Room 5","City Room 6",
                                        "Revolution Room 0", "Revolution Room 1", "Revolution Room 2", "Revolution Room 3" };

        /// <summary>
        /// This table runs parallel to maps: each entry is (zone number, scene number) for the name
        /// at the same index. For example, index 8, "Dark Room 1", maps to (2,1).
        /// </summary>
        public static Vector2[] mapIds = { new Vector2(1,1), new Vector2(1,2), new Vector2(1,3), new Vector2(1,4), new Vector2(1,5), new Vector2(1,6), new Vector2(1,7), new Vector2(1,8),
                                           new Vector2(2,1), new Vector2(2,2), new Vector2(2,3), new Vector2(2,4), new Vector2(2,5), new Vector2(2,6), new Vector2(2,7), new Vector2(2,8), new Vector2(2,9),
                                           new Vector2(3,1), new Vector2(3,2), new Vector2(3,3), new Vector2(3,4), new Vector2(3,5), new Vector2(3,6), new Vector2(3,7), new Vector2(3,8), new Vector2(3,9),
                                           new Vector2(4,1), new Vector2(4,2), new Vector2(4,3), new Vector2(4,4), new Vector2(4,5), new Vector2(4,6),
                                           new Vector2(5,1), new Vector2(5,2),new Vector2(5,3),new Vector2(5,4)};

        /// <summary>
        /// Scenes whose (zone, scene) pair appears here are offered as enabled items. The list is
        /// filled from outside this class and must be set before the zone menu is drawn.
        /// </summary>
        public List<Vector2> validMaps;
        private List<int> _validBuildMaps;
        private int _currentMapIndex = -1;

        //Awake is always called before any Start functions
        void Awake()
        {
            // The lines after this branch also run in a duplicate, so loading a scene that
            // contains another copy sets the kept instance's ZoneID and SceneID back to zero.
            if (_instance == null)
            {
                _instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (_instance != this)
                Destroy(gameObject);

            //for debug purposes
            _instance.ZoneID = 0;
            _instance.SceneID = 0;
        }


        void Start()
        {
            menuMain = new MenuLayout(this, 450, 14);
            menuZone = new MenuLayout(this, 450, 14);
            menuStack = new MenuStack();

            menuStack.SetMenu(menuMain);

            // showMenu is set true only so that ToggleMenu flips it to false, leaving the menu
            // hidden at start with UI navigation events turned on.
            showMenu = true;
            ToggleMenu();
        }

        public void Process(MenuStack stack)
        {
            // Drawing depends on which layout is on top of the stack; a layout that is neither of
            // these two draws nothing.
            if (stack.GetMenu() == menuMain)
            {
                MainMenu();
            }
            else if (stack.GetMenu() == menuZone)
            {
                MenuZone();
            }
        }

        void MainMenu()
        {
            menuMain.DoLayout();

            // AddItem both draws an entry and reports whether it was chosen, so selection is
            // handled while drawing. The chosen zone is remembered before the zone menu is pushed.
            for (int i = 0; i < gamezones.Length; ++i)
            {
                if (menuMain.AddItem(gamezones[i].label, true))
                {
                    _currentGameZone = gamezones[i];
                    menuStack.PushMenu(menuZone);
                }
            }
        }

        void MenuZone()
        {
            menuZone.DoLayout();

            // The loop covers the zone's range inclusively. Entries whose pair is missing from
            // validMaps are passed false, and validMaps must not be null at this point.
            for (int i = _currentGameZone.start; i <= _currentGameZone.end; ++i)
            {
                if (menuZone.AddItem(maps[i], validMaps.Contains(mapIds[i])))
                {
                    Cursor.visible = false;
                    _currentMapIndex = i;

                    ZoneID = (int)mapIds[i].x;
                    SceneID = (int)mapIds[i].y;

                    // If the scene has no MainMenuController, the IDs are still set but no game
                    // starts.
                    MainMenuController mmc = GameObject.FindObjectOfType<MainMenuController>();

                    if (mmc != null)
                    {
                        mmc.NewGame();
                    }
                }
            }

            if (menuZone.AddItem("Back", true))
            {
                menuStack.PopMenu();
            }
        }

        /// <summary>
        /// While the menu shows, UI navigation events are off and the cursor is visible, so
        /// controller input is left to the menu; hiding the menu reverses both.
        /// </summary>
        private void ToggleMenu()
        {
            showMenu = !showMenu;
            if (showMenu)
            {
                EventSystem eventSys = EventSystem.FindObjectOfType<EventSystem>();
                if (eventSys != null)
                {
                    eventSys.sendNavigationEvents = false;
                }
                Cursor.visible = true;
            }
            else
            {
                EventSystem eventSys = EventSystem.FindObjectOfType<EventSystem>();
                if (eventSys != null)
                {
                    eventSys.sendNavigationEvents = true;
                }
                Cursor.visible = false;
            }
        }

        void Update()
        {
            if (showMenu)
            {
                menuStack.GetMenu().HandleInput();
            }

            // Uses the first Rewired player: the controller chord is holding Run and Crouch, then
            // pressing Cancel.
            var rePlayer = Rewired.ReInput.players.Players[0];
            if (rePlayer != null)
            {
                // Toggles the scene select menu on controllers.
                if (rePlayer.GetButton("Run") && rePlayer.GetButton("Crouch"))
                {
                    if (rePlayer.GetButtonDown("Cancel"))
                    {
                        ToggleMenu();
                    }
                }
            }

            // Toggles the scene select menu on desktop. LeftAlt + LeftControl + F10
            if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyUp(KeyCode.F10))
            {
                ToggleMenu();
            }
        }

        /// <summary>
        /// IMGUI calls this possibly several times a frame, and it is where menu items are drawn
        /// and selections are made.
        /// </summary>
        void OnGUI()
        {
            if (showMenu)
            {
                MenuLayout currentMenu = menuStack.GetMenu();
                currentMenu.GetOwner().Process(menuStack);
            }
        }
    }
}
