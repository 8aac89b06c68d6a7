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
	const string Help = "commands: frames N | key K[+K...] | button NAME [1|0] | axis NAME VALUE | click PATH | slider PATH VALUE | state | quit";

	// Optional argument: the folder for the save data and preferences (default: beside the program).
	public static int Main(string[] args)
	{
		Host.Reset();
		if (args.Length > 0)
			Host.PersistentDataPath = args[0];
		GameDirector.GameStateChanged += (from, to) => Console.WriteLine("[game] " + from + " -> " + to);
		Boot();
		Console.WriteLine(Help);
		string line;
		while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
			if (!Run(line))
				break;
		return 0;
	}

	// The game as shipped (a release build), from its boot scene.
	public static void Boot()
	{
		Host.IsDebugBuild = false;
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
				string[] keys = w[1].Split('+');
				foreach (string k in keys)
					Host.SetKey(Enum.Parse<KeyCode>(k, true), true);
				Contacts.Step(1);
				foreach (string k in keys)
					Host.SetKey(Enum.Parse<KeyCode>(k, true), false);
				Contacts.Step(1);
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
				Host.SetAxis(w[1], Number(w[2]));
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
					+ (gm && gm.PlayerController ? ", player at " + gm.PlayerController.transform.position : ""));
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
