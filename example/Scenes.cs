// What the game's scenes hold, registered with the engine stand-in as the host's part: only the objects
// and inspector values the game's scripts look up. Everything else (managers, loaders, panel switching,
// save files) is the game's own code at work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BlackTheFall;
using StandIn;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ZoneManager = BlackTheFall.SceneManager;

public static class Scenes
{
	// Registers the scenes and loads the boot scene, as the engine does at start.
	public static void Start()
	{
		Register();
		Host.LoadScene("boot");
	}

	public static void Register()
	{
		Host.RegisterScene("boot", () => Loaded(Boot));
		Host.RegisterScene("mainmenu", () => Loaded(MainMenu));
		Host.RegisterScene("loader", () => Loaded(Loader));
		// every room of the game's level select, each with the same plain layout
		foreach (Vector2 id in SceneLoadOverride.mapIds)
		{
			int zone = (int)id.x, scene = (int)id.y;
			Host.RegisterScene("z" + zone + "s" + scene, () => Loaded(() => Zone(zone, scene)));
		}
	}

	// The boot scene: the director (its own code adds the joystick, Steam and asset managers), the
	// boot loading screen it waits for in a release build, and the bug reporter (F7, kept across loads).
	public static void Boot()
	{
		GameDirector director = new GameObject("GameDirector").AddComponent<GameDirector>();
		director.loadingScreen = new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
		new GameObject("BugReporter").AddComponent<BugReporter>().categories = new[] { "Art", "Code", "Design", "Sound" };
	}

	public static void MainMenu()
	{
		UIInputModule input;
		UIManager ui = UIScaffold(out input);
		// the camera applies the saved screen resolution as it wakes; the gamma slider acts on its GammaCorrection
		GameObject cam = Obj("Main Camera", null);
		cam.tag = "MainCamera";
		cam.AddComponent<Camera>();
		cam.AddComponent<BTFCamera>();
		cam.AddComponent<GammaCorrection>();
		// the level select (LeftAlt+LeftControl+F10), kept across loads
		Obj("SceneLoadOverride", null).AddComponent<SceneLoadOverride>().validMaps = new List<Vector2>(SceneLoadOverride.mapIds);
		GameObject root = Obj("MainMenu", null);
		MainMenuController menu = root.AddComponent<MainMenuController>();
		menu.inputModule = input;
		menu.targetScreen = Obj("TargetScreen", root.transform).AddComponent<RawImage>();
		root.AddComponent<SceneBundleUnloader>().bundleName = "mainmenu";

		menu.menuPanel = Panel("Menu", root.transform);
		menu.menuPanel.isDefaultScreen = true;
		Transform m = menu.menuPanel.transform;
		menu.resumeButtonController = MenuButton("Resume", m, menu.Resume);
		menu.chaptersButtonController = MenuButton("Chapters", m, menu.OnChaptersSelected);
		menu.newGameButtonController = MenuButton("NewGame", m, menu.NewGame);
		menu.quitButtonController = MenuButton("Quit", m, menu.QuitGame);
		menu.loadingPanel = Panel("Loading", root.transform);
		menu.waitPanel = Panel("Wait", root.transform);

		UIPanel settings = Panel("Settings", root.transform);
		MenuButton("Settings", m, () => UIManager.Instance.ShowPanel(settings));
		menu.gammaValueSlider = SettingSlider("Gamma", settings.transform, UISlider.Keys.Gamma, 0f, 1f, menu.ChangeGamma);
		menu.soundVolumeSlider = SettingSlider("Sound", settings.transform, UISlider.Keys.Sound, 0f, 1f, menu.ChangeSound);
		menu.vibrationValueSlider = SettingSlider("Vibration", settings.transform, UISlider.Keys.Vibration, 0f, 10f, menu.ChangeVibration);
		menu.resolutionSlider = ResolutionSlider(settings.transform);
		ButtonObj("Back", settings.transform, menu.SaveSettings, menu.ShowMainMenu);

		menu.chaptersPanel = Panel("ChaptersPanel", root.transform);
		ChaptersScreenController chapters = menu.chaptersPanel.gameObject.AddComponent<ChaptersScreenController>();
		menu.chaptersPanelController = chapters;
		chapters.mainMenu = menu;
		chapters.loadingScreen = menu.loadingPanel;
		chapters.validMaps = new List<Vector2>(SceneLoadOverride.mapIds);
		chapters.waitIcon = Obj("WaitIcon", chapters.transform);
		chapters.imagesParent = Obj("Images", chapters.transform);
		chapters.content = Obj("Content", chapters.imagesParent.transform).AddComponent<RectTransform>();
		// the first thumbnail is the template the others are copied from
		Button first = ButtonObj("chapter", chapters.content, chapters.OnChapterSelected);
		first.gameObject.AddComponent<Image>();
		chapters.contentImg = first.GetComponent<RectTransform>();

		ui.currentPanel = menu.menuPanel;
	}

	// The loader: the game manager (with the environment, sound and global graph variables), the NPC
	// manager, the input controller, the player camera, the player (here, not in a zone section: sections
	// are loaded and dropped around it, and the in-game menu hooks its death as it starts), and the in-game menu.
	public static void Loader()
	{
		GameObject gm = Obj("GameManager", null);
		gm.AddComponent<GameManager>().streaming = true;
		gm.AddComponent<EnvManager>();
		gm.AddComponent<Flux.VariableContainerComponent>();
		gm.AddComponent<SoundManager>().audioMixer = new AudioMixer();
		Obj("NPCManager", null).AddComponent<NPCManager>();
		Obj("InputController", null).AddComponent<InputController>();
		// the player camera (its body moved by the follow code, its fader for fade cubes) with the image effects
		// the game looks up on it, its debug tools (free camera on F7, feature toggles on F4) and the light it
		// keeps beside the player
		GameObject cam = Obj("Main Camera", null);
		cam.tag = "MainCamera";
		cam.AddComponent<Camera>();
		cam.AddComponent<BTFCamera>();
		cam.AddComponent<Rigidbody>().isKinematic = true;
		cam.AddComponent<ScreenFader>().enabled = false;
		cam.AddComponent<PlayerCameraController>().cullDistances = new float[32];
		foreach (Type effect in new[] { typeof(GammaCorrection), typeof(UnityStandardAssets.ImageEffects.GlobalFog), typeof(AmplifyColorEffect),
			typeof(AtmosphericScatteringDeferred), typeof(DepthOfFieldScatter), typeof(VolumetricLightRenderer), typeof(BTFBloomAndDirtyLens),
			typeof(SSAOPro), typeof(ContrastEnhance), typeof(TemporalReprojection), typeof(FrustumJitter), typeof(VelocityBuffer) })
			cam.AddComponent(effect);
		cam.AddComponent<FreeCameraController>();
		cam.AddComponent<PlayerCameraDebug>();
		cam.AddComponent<CameraLight>().light = Obj("CameraLight", cam.transform).AddComponent<Light>();
		PlayerRig.Build(Vector3.zero);

		UIInputModule input;
		UIManager ui = UIScaffold(out input);
		GameObject root = Obj("SceneMenu", null);
		SceneMenuController menu = root.AddComponent<SceneMenuController>();
		root.AddComponent<SceneBundleUnloader>().bundleName = "loader";
		menu.targetScreen = Obj("TargetScreen", root.transform).AddComponent<RawImage>();
		Transform r = root.transform;
		menu.bootPanel = Panel("Boot", r);
		menu.defaultMenu = Panel("Default", r);
		menu.bootPanel.nextPanel = menu.defaultMenu;
		menu.defaultMenu.commands.Add(new PanelKeyCommand { buttonName = "Cancel", messageObject = root, messageName = "PauseMenu" });
		menu.startMenu = Panel("Start", r);
		menu.startMenu.nextPanel = menu.defaultMenu;
		ButtonObj("Play", menu.startMenu.transform, () => UIManager.Instance.HideCurrentPanel(true));
		menu.pauseMenu = Panel("Pause", r);
		menu.pauseMenu.pauseGame = true;
		ButtonObj("Resume", menu.pauseMenu.transform, menu.ResumeGame);
		ButtonObj("Quit", menu.pauseMenu.transform, menu.QuitMenu);
		menu.respawnMenu = Panel("Respawn", r);
		ButtonObj("Respawn", menu.respawnMenu.transform, menu.RespawnPlayer, () => UIManager.Instance.HideCurrentPanel(true));
		menu.settingsMenu = Panel("Settings", r);
		ButtonObj("Settings", menu.pauseMenu.transform, () => UIManager.Instance.ShowPanel(menu.settingsMenu));
		SettingSlider("Gamma", menu.settingsMenu.transform, UISlider.Keys.Gamma, 0f, 1f, menu.ChangeGamma);
		SettingSlider("Sound", menu.settingsMenu.transform, UISlider.Keys.Sound, 0f, 1f, menu.ChangeSound);
		SettingSlider("Vibration", menu.settingsMenu.transform, UISlider.Keys.Vibration, 0f, 10f, menu.ChangeVibration);
		ButtonObj("Back", menu.settingsMenu.transform, menu.SaveSettings, () => UIManager.Instance.HideCurrentPanel(true));
		menu.fadeToMainMenu = Panel("FadeToMainMenu", r);
		menu.autoSaveIcon = Obj("AutoSaveIcon", r);
		menu.autoSaveIcon.SetActive(false);

		ui.currentPanel = menu.bootPanel;
	}

	// A zone section "z{zone}s{scene}": its scene manager (first, so the section's members find it; its room
	// name is the section's), the player's spline along x from x -10 with a floor and a wall at x -1, two
	// checkpoints (the first with the player spawn, the second handing a torch), a death trigger further on,
	// a lever, and the camera trigger cubes.
	public static ZoneManager Zone(int zone, int scene)
	{
		ZoneManager manager = Obj("SceneManager", null).AddComponent<ZoneManager>();
		manager.zoneID = zone;
		manager.sceneID = scene;
		manager.nextZoneID = -1;
		manager.sceneName = "z" + zone + "s" + scene;

		Spline spline = Obj("PlayerSpline", null).AddComponent<Spline>();
		for (int i = 0; i < 2; i++)
			Obj("Node" + i, spline.transform).AddComponent<SplineNode>().transform.position = new Vector3(i * 30f - 10f, 0f, 0f);
		spline.gameObject.AddComponent<PreprocessSpline>().sceneManager = manager;

		GameObject floor = Obj("Floor", null);
		floor.layer = LayerMask.NameToLayer("Floor");
		floor.transform.position = new Vector3(10f, -0.5f, 0f);
		floor.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 4f);
		GameObject wall = Obj("Wall", null);
		wall.layer = LayerMask.NameToLayer("Floor");
		wall.transform.position = new Vector3(-1f, 2f, 0f);
		wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 4f);

		PlayerCheckpoint first = Checkpoint(manager, spline, "Checkpoint", 0, new Vector3(2f, 0f, 0f));
		// the second shares the first one's graph resets and hands the player a torch (its prefab: the
		// template the inventory copies)
		GameObject torch = Obj("Torch", null);
		torch.AddComponent<Flashlight>().light = Obj("Light", torch.transform).AddComponent<Light>();
		PlayerCheckpoint second = Checkpoint(manager, spline, "Checkpoint2", 1, new Vector3(8f, 0f, 0f));
		second.mainCheckpoint = first;
		second.playerItems = new List<GameObject> { torch };
		GameObject hazard = Obj("DeathTrigger", null);
		hazard.transform.position = new Vector3(14f, 0f, 0f);
		BoxCollider kill = hazard.AddComponent<BoxCollider>();
		kill.isTrigger = true;
		kill.size = new Vector3(1f, 4f, 4f);
		hazard.AddComponent<PlayerDeathTrigger>();
		PlayerSpawn spawn = Obj("PlayerSpawn", null).AddComponent<PlayerSpawn>();
		spawn.transform.position = new Vector3(2f, 0f, 0f);
		spawn.spline = spline;
		spawn.gameObject.AddComponent<MeshRenderer>();
		Lever(new Vector3(5f, 0f, 0f));
		// the camera trigger cubes, 2 m high over x -4..-0.5 and 4..6 and 4 m high over x 9..13 and 16..18 (the
		// camera blends between them; the wall keeps the player out of the first, where the camera code has no
		// cube behind him), and the faces that the editor bakes on the spline (its Awake not yet run)
		foreach (var c in new[] { (-4f, -0.5f, 2f), (4f, 6f, 2f), (9f, 13f, 4f), (16f, 18f, 4f) })
			CameraCube("CameraCube" + c.Item1, spline, c.Item1, c.Item2, c.Item3);
		PreprocessSpline preprocess = spline.GetComponent<PreprocessSpline>();
		typeof(PreprocessSpline).GetField("currentSpline", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(preprocess, spline);
		preprocess.DetectCameraTriggerCubes();
		if (zone == 1 && scene == 2)
			AIRoom(first, second);
		return manager;
	}

	// The room z1s2 also holds the game's AI at work: its first checkpoint spawns the player's pet at x 0.5 (the pet
	// follows its master) and both hand him a designator to send it with; passing x 3 spawns a guard at x 4 on its own
	// spline along a walkway behind (z 6), whose brain walks it to its post at x 12; and a turret at x 12.5 shoots the
	// player who walks into its sight at x 10.5. The prefabs wait under an inactive holder.
	static void AIRoom(PlayerCheckpoint first, PlayerCheckpoint second)
	{
		Transform prefabs = Obj("Prefabs", null).transform;
		prefabs.gameObject.SetActive(false);
		GameObject designator = PlayerRig.Designator();
		first.playerItems = new List<GameObject> { designator };
		second.playerItems.Add(designator);
		// both checkpoints give the pet its master on a spawn (the first spawns it)
		first.petPrefab = second.petPrefab = NpcRig.Pet(Vector3.zero, null, prefabs).transform.parent.gameObject;
		first.petSpawn = Obj("PetSpawn", null).transform;
		first.petSpawn.position = new Vector3(0.5f, 0f, 0f);
		Guard(prefabs);
		Turret(prefabs);
	}

	// The guard's spline and walkway, its spawner, which the player's passing x 3 sets off once, and its prefab, whose
	// own graph waits for the brain's "Patrol", then gives the brain its post and walks it there.
	static void Guard(Transform prefabs)
	{
		Spline path = Obj("GuardSpline", null).AddComponent<Spline>();
		for (int i = 0; i < 2; i++)
			Obj("Node" + i, path.transform).AddComponent<SplineNode>().transform.position = new Vector3(i * 30f - 10f, 0f, 6f);
		GameObject walkway = Obj("Walkway", null);
		walkway.layer = LayerMask.NameToLayer("Floor");
		walkway.transform.position = new Vector3(10f, -0.5f, 6f);
		walkway.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 2f);

		RuntimeAnimatorController walking = NpcRig.Graph("GuardGraph").RootMotion("Walk", a => Vector3.forward * (1.5f * a.GetFloat("AbsMovementSpeed")));
		SplineNPCController guard = NpcRig.Character<SplineNPCController>("Guard", Vector3.zero, "NPC", walking, prefabs);
		guard.gameObject.AddComponent<NPCBrain>();
		ResetCharacter reset = guard.gameObject.AddComponent<ResetCharacter>();
		reset.controller = guard;
		reset.hierarchyRoot = guard.transform.parent.gameObject;
		guard.disableOnDeath = false;
		NPCGotoMarker post = NpcRig.Child(reset.hierarchyRoot, "Post").AddComponent<NPCGotoMarker>();
		post.transform.position = new Vector3(12f, 0f, 6f);
		Flux.Graph brain = FluxGraphBuilder.NewGraph(false, "GuardBrain");
		brain.transform.SetParent(reset.hierarchyRoot.transform, false);
		Flux.GraphStartNode start = FluxGraphBuilder.Add<Flux.GraphStartNode>(brain);
		Flux.SetObjectNode self = FluxGraphBuilder.Add<Flux.SetObjectNode>(brain, n => n.obj = guard.gameObject);
		Flux.SetObjectNode postObj = FluxGraphBuilder.Add<Flux.SetObjectNode>(brain, n => n.obj = post.gameObject);
		Flux.CheckBrainStateNode patrol = FluxGraphBuilder.Add<Flux.CheckBrainStateNode>(brain, n => n.state = "Patrol");
		Flux.SetMarkerNode give = FluxGraphBuilder.Add<Flux.SetMarkerNode>(brain);
		Flux.GotoMarkerNode go = FluxGraphBuilder.Add<Flux.GotoMarkerNode>(brain);
		FluxGraphBuilder.Link(start, "output", self, "set");
		FluxGraphBuilder.Link(start, "output", postObj, "set");
		foreach (Flux.Node n in new Flux.Node[] { patrol, give, go })
			FluxGraphBuilder.Link(self, "output", n, "npcObject");
		FluxGraphBuilder.Link(postObj, "output", give, "markerObject");
		FluxGraphBuilder.Link(patrol, "active", give, "set");
		FluxGraphBuilder.Link(give, "end", go, "go");
		NpcRig.Wake(guard);
		FluxGraphBuilder.Activate(brain);

		NPCSpawn spawner = Obj("NPCSpawn", null).AddComponent<NPCSpawn>();
		spawner.gameObject.AddComponent<MeshRenderer>();
		spawner.transform.position = new Vector3(4f, 0f, 6f);
		spawner.spline = path;
		spawner.npcPrefab = reset.hierarchyRoot;
		Flux.Graph g = FluxGraphBuilder.NewGraph(false, "GuardGate");
		Flux.PlayerTriggerNode passed = FluxGraphBuilder.Add<Flux.PlayerTriggerNode>(g, n => n.trigger = Sight("GuardTrigger", 3f));
		Flux.SwitchNode once = FluxGraphBuilder.Add<Flux.SwitchNode>(g, n => n.init = true);
		Flux.NPCSpawnerNode spawn = FluxGraphBuilder.Add<Flux.NPCSpawnerNode>(g, n => { n.spawner = spawner; n.state = "Patrol"; });
		FluxGraphBuilder.Link(passed, "enter", once, "input");
		FluxGraphBuilder.Link(once, "output", spawn, "spawn");
		FluxGraphBuilder.Link(once, "output", once, "off");
		FluxGraphBuilder.Activate(g);
	}

	// A player trigger across the way at x, on the Triggers layer as the game's triggers are (out of bullets' rays).
	static PlayerSwitchTrigger Sight(string name, float x)
	{
		GameObject go = Obj(name, null);
		go.layer = LayerMask.NameToLayer("Triggers");
		go.transform.position = new Vector3(x, 0f, 0f);
		BoxCollider box = go.AddComponent<BoxCollider>();
		box.isTrigger = true;
		box.size = new Vector3(1f, 4f, 4f);
		return go.AddComponent<PlayerSwitchTrigger>();
	}

	// The turret graph: the player walking into its sight sets it shooting at him, leaving it stops it. Its bullets
	// and casings come from the pool; a bullet flies into the player and the start's contacts deliver the hit.
	static void Turret(Transform prefabs)
	{
		GameObject bullet = Prefab(prefabs, "Bullet", typeof(Rigidbody), typeof(Projectile));
		bullet.layer = LayerMask.NameToLayer("Ignore Raycast");
		// the bullet's collider runs along its flight
		bullet.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.05f, 0.8f);
		GameObject casing = Prefab(prefabs, "Casing");
		NpcRig.Child(casing, "Shell").AddComponent<Rigidbody>().gameObject.AddComponent<BulletCasing>();
		Flux.Graph g = FluxGraphBuilder.NewGraph(false, "TurretGraph");
		Flux.PlayerTriggerNode seen = FluxGraphBuilder.Add<Flux.PlayerTriggerNode>(g, n => n.trigger = Sight("TurretSight", 10.5f));
		Flux.GetPlayerNode player = FluxGraphBuilder.Add<Flux.GetPlayerNode>(g);
		Flux.TurretNode turret = FluxGraphBuilder.Add<Flux.TurretNode>(g, t =>
		{
			t.animate = false;
			t.turretGun = NpcRig.Child(t.gameObject, "Gun");
			t.turretGun.transform.position = new Vector3(12.5f, 1f, 0f);
			t.turretMuzzle = NpcRig.Child(t.turretGun, "Muzzle");
			t.gunBarrel = NpcRig.Child(t.turretGun, "Barrel");
			t.gunBarrel.AddComponent<MeshRenderer>();
			t.recoilDistance = 0.1f;
			t.bulletEject = NpcRig.Child(t.turretGun, "Eject");
			t.muzzleFlash = t.gameObject.AddComponent<Light>();
			t.projectile = bullet;
			t.bulletCasing = casing;
			t.impactFx = Prefab(prefabs, "Impact", typeof(ParticleSystem));
			t.turretMuzzleFx = Prefab(prefabs, "MuzzleFx", typeof(ParticleSystem));
			t.heatUpFx = Prefab(prefabs, "Heat", typeof(ParticleSystem));
		});
		FluxGraphBuilder.Link(seen, "enter", turret, "shoot");
		FluxGraphBuilder.Link(seen, "exit", turret, "stop");
		FluxGraphBuilder.Link(player, "playerObject", turret, "target");
		FluxGraphBuilder.Activate(g);
	}

	// a prefab: an object active in itself kept under the inactive holder, so only its copies run
	public static GameObject Prefab(Transform prefabs, string name, params Type[] components)
	{
		GameObject go = NpcRig.Child(prefabs.gameObject, name);
		foreach (Type t in components)
			go.AddComponent(t);
		return go;
	}

	// A camera trigger cube over x0..x1 (its box is its mesh's bounds), with a face at each end.
	static void CameraCube(string name, Spline spline, float x0, float x1, float height)
	{
		GameObject go = Obj(name, null);
		go.tag = "CameraTrigger";
		go.transform.position = new Vector3((x0 + x1) / 2f, 0f, 0f);
		go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(x1 - x0, 4f, 4f)) };
		go.AddComponent<MeshRenderer>();
		foreach (float x in new[] { x0, x1 })
		{
			GameObject face = Obj(name + "Face" + x, go.transform);
			face.transform.position = new Vector3(x, 0f, 0f);
			face.AddComponent<MeshRenderer>();
			face.AddComponent<CameraTriggerFace>();
		}
		CameraTriggerCube cube = go.AddComponent<CameraTriggerCube>();
		cube.Spline = spline;
		cube.followingCam_height = new[] { height, height };
	}

	public static PlayerCheckpoint Checkpoint(ZoneManager manager, Spline spline, string name, int sequence, Vector3 position)
	{
		GameObject go = Obj(name, null);
		go.transform.position = position;
		BoxCollider box = go.AddComponent<BoxCollider>();
		box.isTrigger = true;
		box.size = new Vector3(1f, 4f, 4f);
		PlayerCheckpoint checkpoint = go.AddComponent<PlayerCheckpoint>();
		checkpoint.sceneManager = manager;
		checkpoint.spline = spline;
		checkpoint.checkpointSequence = sequence;
		checkpoint.checkpointName = name;
		return checkpoint;
	}

	// A lever worked while Interact is held: its site, the spot the player works it from, and its graph's
	// interaction node.
	static void Lever(Vector3 position)
	{
		GameObject lever = Obj("Lever", null);
		lever.transform.position = position;
		GameObject site = Obj("Site", lever.transform);
		site.layer = LayerMask.NameToLayer("Triggers");
		BoxCollider box = site.AddComponent<BoxCollider>();
		box.isTrigger = true;
		box.size = new Vector3(1.5f, 2f, 2f);
		InteractionTrigger trigger = site.AddComponent<InteractionTrigger>();
		trigger.target = Obj("Target", lever.transform);
		trigger.target.transform.rotation = Quaternion.LookRotation(Vector3.right);
		Flux.Graph graph = Obj("LeverGraph", null).AddComponent<Flux.Graph>();
		Flux.InteractionNode node = Obj("Interaction", graph.transform).AddComponent<Flux.InteractionNode>();
		node.parentGraph = graph;
		node.trigger = trigger;
		node.holdKey = true;
	}

	// The event system with the game's menu input module, and the scene's UI manager.
	static UIManager UIScaffold(out UIInputModule input)
	{
		GameObject events = Obj("EventSystem", null);
		events.AddComponent<EventSystem>();
		input = events.AddComponent<UIInputModule>();
		return Obj("UIManager", null).AddComponent<UIManager>();
	}

	static readonly List<GameObject> s_built = new List<GameObject>();

	static GameObject Obj(string name, Transform parent)
	{
		GameObject go = new GameObject(name);
		if (parent != null)
			go.transform.SetParent(parent, false);
		s_built.Add(go);
		return go;
	}

	// Builds a scene's content, then fills what the engine's loading of it would.
	public static void Loaded(Action build)
	{
		s_built.Clear();
		build();
		foreach (GameObject go in s_built.ToArray())
			if (go != null)
				Deserialized(go);
		s_built.Clear();
	}

	// As the engine's loading does: serialized arrays, lists, strings and plain serializable classes (not
	// generic ones: dictionaries are not serialized) that the scene leaves unset are empty rather than null.
	public static void Deserialized(GameObject root)
	{
		foreach (Component c in root.GetComponentsInChildren<Component>(true))
			Fill(c);
	}

	static object Fill(object o)
	{
		for (Type t = o.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
			foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				Type ft = f.FieldType;
				if (f.GetValue(o) != null || f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0 || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null))
					continue;
				if (ft.IsArray)
					f.SetValue(o, Array.CreateInstance(ft.GetElementType(), 0));
				else if (ft == typeof(string))
					f.SetValue(o, "");
				else if (typeof(IList).IsAssignableFrom(ft) && !ft.IsAbstract && !ft.IsInterface)
					f.SetValue(o, Activator.CreateInstance(ft));
				else if (ft.IsClass && !ft.IsGenericType && !typeof(Object).IsAssignableFrom(ft) && !typeof(Delegate).IsAssignableFrom(ft) && (ft.Attributes & TypeAttributes.Serializable) != 0 && ft.GetConstructor(Type.EmptyTypes) != null)
					f.SetValue(o, Fill(Activator.CreateInstance(ft)));
			}
		return o;
	}

	// A menu panel: its animator and canvas group drive it, as UIPanel expects.
	static UIPanel Panel(string name, Transform parent)
	{
		GameObject go = Obj(name, parent);
		go.AddComponent<RectTransform>();
		go.AddComponent<Animator>();
		go.AddComponent<CanvasGroup>();
		UIPanel panel = go.AddComponent<UIPanel>();
		panel.commands = new List<PanelKeyCommand>();
		return panel;
	}

	static Button ButtonObj(string name, Transform parent, params UnityAction[] onClick)
	{
		GameObject go = Obj(name, parent);
		go.AddComponent<RectTransform>();
		Button button = go.AddComponent<Button>();
		foreach (UnityAction a in onClick)
			button.onClick.AddListener(a);
		return button;
	}

	static MainMenuButtonController MenuButton(string name, Transform parent, UnityAction onClick)
	{
		Button button = ButtonObj(name, parent, onClick);
		button.gameObject.AddComponent<HorizontalLayoutGroup>();
		Obj("Label", button.transform).AddComponent<Text>().text = name;
		return button.gameObject.AddComponent<MainMenuButtonController>();
	}

	static UISlider SettingSlider(string name, Transform parent, UISlider.Keys key, float min, float max, UnityAction<Slider> onChanged)
	{
		GameObject go = Obj(name, parent);
		go.AddComponent<RectTransform>();
		Slider slider = go.AddComponent<Slider>();
		slider.minValue = min;
		slider.maxValue = max;
		slider.wholeNumbers = max > 1f;
		slider.onValueChanged.AddListener(v => onChanged(slider));
		UISlider setting = go.AddComponent<UISlider>();
		setting.key = key;
		return setting;
	}

	static UISlider ResolutionSlider(Transform parent)
	{
		UIResolutionSetting resolution = Obj("ResolutionSetting", parent).AddComponent<UIResolutionSetting>();
		UISlider setting = SettingSlider("Resolution", resolution.transform, UISlider.Keys.Resolution, 0f, 0f, resolution.OnValueChanged);
		resolution.slider = setting.GetComponent<Slider>();
		resolution.slider.wholeNumbers = true;
		resolution.leftArrow = Obj("Left", resolution.transform).AddComponent<Image>();
		resolution.rightArrow = Obj("Right", resolution.transform).AddComponent<Image>();
		resolution.widthText = Obj("Width", resolution.transform).AddComponent<Text>();
		resolution.heightText = Obj("Height", resolution.transform).AddComponent<Text>();
		return setting;
	}
}
