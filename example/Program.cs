// The start: boots the game on the engine stand-in, then reads typed commands from standard input as the
// player's input, stepping frames; the game's log goes to the console. Application.Quit ends it.
using System;
using System.Globalization;
using BlackTheFall;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
	const string Help = "commands: frames N | key K[+K...] [FRAMES] | button NAME [1|0] | axis NAME VALUE | click PATH | slider PATH VALUE | state"
		+ " | gui | guiclick TEXT | guitype LABEL = TEXT | quit";

	// Optional arguments: the folder for the save data and preferences (default: beside the program), and
	// --development for a development build.
	public static int Main(string[] args)
	{
		Host.Reset();
		bool development = false;
		foreach (string a in args)
			if (a == "--development")
				development = true;
			else
				Host.PersistentDataPath = a;
		GameDirector.GameStateChanged += (from, to) => Console.WriteLine("[game] " + from + " -> " + to);
		Boot(development);
		Console.WriteLine(Help);
		string line;
		while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
			if (!Run(line))
				break;
		return 0;
	}

	// The game as shipped (a release build) or a development build, from its boot scene.
	public static void Boot(bool development = false)
	{
		Host.IsDebugBuild = development;
		Scenes.Start();
		Contacts.Step(1);
	}

	// One typed command; false ends the program.
	public static bool Run(string line)
	{
		string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		try
		{
			return w.Length == 0 || Run(w);
		}
		catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
		{
			Console.WriteLine("? " + line + "  (" + Help + ")");
			return true;
		}
	}

	static bool Run(string[] w)
	{
		switch (w[0])
		{
			case "frames":
				Contacts.Step(int.Parse(w[1]));
				break;
			case "key":
				// as a user presses a combo: the modifiers go down first and stay held while the last key goes down,
				// stays down for a frame (or the frames given) and goes up
				KeyCode[] keys = Array.ConvertAll(w[1].Split('+'), k => Enum.Parse<KeyCode>(k, true));
				for (int i = 0; i < keys.Length; i++)
				{
					Host.SetKey(keys[i], true);
					Contacts.Step(i < keys.Length - 1 || w.Length < 3 ? 1 : int.Parse(w[2]));
				}
				Host.SetKey(keys[keys.Length - 1], false);
				Contacts.Step(1);
				if (keys.Length > 1)
				{
					for (int i = 0; i < keys.Length - 1; i++)
						Host.SetKey(keys[i], false);
					Contacts.Step(1);
				}
				break;
			case "button":
				// `button NAME 1` holds an action (Run, Crouch, Interact) until `button NAME 0`
				if (w.Length > 2)
				{
					Host.SetButton(w[1], Number(w[2]) != 0f);
					break;
				}
				Host.SetButton(w[1], true);
				Contacts.Step(1);
				Host.SetButton(w[1], false);
				Contacts.Step(1);
				break;
			case "axis":
				// the game's action names may hold spaces (`axis Cursor Horizontal 40`)
				Host.SetAxis(string.Join(" ", w, 1, w.Length - 2), Number(w[w.Length - 1]));
				break;
			case "click":
				Button button = Find<Button>(w[1]);
				if (button == null)
					break;
				// a pointer click selects the control, then clicks it
				EventSystem.current.SetSelectedGameObject(button.gameObject);
				Contacts.Step(1);
				if (!button.IsInteractable())
					Console.WriteLine(w[1] + " is not interactable");
				ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
				Contacts.Step(1);
				break;
			case "slider":
				Slider slider = Find<Slider>(w[1]);
				if (slider == null)
					break;
				slider.value = Number(w[2]);
				Contacts.Step(1);
				break;
			case "state":
				GameManager gm = GameManager.Instance;
				UIManager ui = UIManager.Instance;
				Console.WriteLine("[state] scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ", game " + GameDirector.State
					+ (gm ? ", stage " + gm.GameStage : "") + (ui && ui.currentPanel ? ", panel " + ui.currentPanel.name : "")
					+ (gm && gm.PlayerController ? ", player at " + gm.PlayerController.transform.position : "")
					+ (gm && gm.PlayerController && gm.PlayerController.ActiveItemSlot ? " holding " + gm.PlayerController.ActiveItemSlot.CurrentItem.name : "")
					+ (Camera.main ? ", camera at " + Camera.main.transform.position : ""));
				// the designator's aim, the pet and its master, the NPCs
				AimSlot aim = gm && gm.PlayerController ? gm.PlayerController.ActiveItemSlot as AimSlot : null;
				if (aim && aim.IsActive)
					Console.WriteLine("[state] aiming at " + aim.aimTarget.position);
				if (gm && gm.PetController)
					Console.WriteLine("[state] pet at " + gm.PetController.transform.position + (gm.PetController.SelectionMaster ? " following " + gm.PetController.SelectionMaster.name : ""));
				if (NPCManager.Instance)
					foreach (CommonCharController npc in NPCManager.Instance.NPCList)
						if (npc)
							Console.WriteLine("[state] NPC " + npc.transform.root.name + " at " + npc.transform.position);
				break;
			case "gui":
				// the texts the game's GUI drew in the last frame (debug menus, profiler, bug reporter)
				foreach (string t in Host.GUIText)
					Console.WriteLine("[gui] " + t);
				break;
			case "guiclick":
				Host.ClickGUI(string.Join(" ", w, 1, w.Length - 1));
				Contacts.Step(1);
				break;
			case "guitype":
				// the field drawn after the label takes the text
				string[] field = string.Join(" ", w, 1, w.Length - 1).Split(" = ", 2);
				string label = field[0];
				foreach (string t in Host.GUIText)
					if (t.Trim() == label)
						label = t;
				Host.TypeGUI(label, field[1]);
				Contacts.Step(1);
				break;
			case "quit":
				return false;
			default:
				throw new FormatException();
		}
		return true;
	}

	static float Number(string s)
	{
		return float.Parse(s, CultureInfo.InvariantCulture);
	}

	static T Find<T>(string path) where T : Component
	{
		GameObject go = GameObject.Find(path);
		T c = go != null ? go.GetComponent<T>() : null;
		if (c == null)
			Console.WriteLine("no active " + typeof(T).Name + " at " + path);
		return c;
	}
}
