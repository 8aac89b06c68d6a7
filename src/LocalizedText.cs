using UnityEngine;
using UnityEngine.UI;

// The reason I like doing this instead of just using a LocalisedStrings class is
// because it's very easy for a non coder to visually set prefabs to a wordID and can eliminate the need for making an extra UI

[RequireComponent(typeof(FallbackFont))]
public class LocalizedText : MonoBehaviour
{
	public int localizedStringID;

	[Space]
	public bool verticalBar = true; // Test only, shouldn't be used.

	[Range(0, 3)]
	public int verticalBarSpacing = 2; // Test only, shouldn't be used.

	[Range(0, 3)]
	public int letterSpacing = 2;

	/// <summary>
	/// Runs only once, on Awake; later language overrides don't update this label.
	/// </summary>
	void Awake()
	{
		Localize();
	}

	void Localize()
	{
		Text text = GetComponent<Text>();
		if (text == null)
		{
			Print("no Text component attached!");
			return;
		}

		// The first access here loads the strings for the current language.
		if (LocalizationManager.LocalizedStrings.ContainsKey(localizedStringID))
		{
			string myText = LocalizationManager.LocalizedStrings[localizedStringID];
			text.text = LocalizationManager.FormatText(myText, letterSpacing, verticalBar, verticalBarSpacing);
		}
		else
			Print("Invalid key / word ID : " + localizedStringID);
	}

	void Print(string error)
	{
		Debug.LogError("[LOCALIZED TEXT] [" + name + "] " + error);
	}
}
