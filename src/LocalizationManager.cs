/*
 * Loads translated strings from the LocalizedStrings XML resource into a shared static id-to-text
 * dictionary, for one game language at a time. The language is detected once, from Steam's game
 * language when Steam is initialized and otherwise from Unity's system language, falling back to
 * english. OverrideSystemLanguage replaces the language and clears the dictionary so the next
 * LocalizedStrings access reloads it. FormatText spreads letters apart, can prefix a bar, and
 * turns literal \n into newlines. Pressing F5 reloads every language with logging on.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml;

public class LocalizationManager : MonoBehaviour
{
    #region members

    /// <summary>
    /// Names must match the per-language child element names in the XML, and detection picks the
    /// first name, in this order, found inside the detected string.
    /// </summary>
    public enum Language
    {
        #region Single

        english,
        russian,
        chinese,
        spanish_la, // Latin America
        spanish,
        portuguese, // includes brazil
        german,
        french,
        italian,
        japanese,
        korean,
        romanian,

        #endregion
    }

    const string localizedStringsXmlPath = "LocalizedStrings";

    static Language _gameLanguage; // The user's custom chosen language for the game
    static bool _gameLanguageSet = false; // True if we've already set the game's language. Used for lazy-loading.
    /// <summary>
    /// Null means not loaded; the LocalizedStrings getter rebuilds it on the next access.
    /// </summary>
    static private Dictionary<int, string> _localizedStrings;

    static private bool _debugLog = false; // Override to enable debug log (this flag has to exit in a compiled version to be enabled)
    #endregion

    #region properties

    public static Language SystemLanguage
    {
        get
        {
            if (!_gameLanguageSet)
            {
                _gameLanguage = GetSystemLanguage();
                _gameLanguageSet = true;
            }

            return _gameLanguage;
        }
    }

    public static Dictionary<int, string> LocalizedStrings
    {
        get
        {
            if (_localizedStrings == null)
            {
                _localizedStrings = new Dictionary<int, string>();
                // If loading stops early, the partly filled dictionary stays non-null and is not
                // reloaded until OverrideSystemLanguage clears it.
                LoadLocalizedStrings(SystemLanguage);
            }

            return _localizedStrings;
        }
    }

    #endregion

    #region methods

    void Update()
    {
        // Debug check of all languages
        if (Input.GetKeyUp(KeyCode.F5))
            DebugCheck();
    }

    /// <summary>
    /// Walks backwards from the second-to-last character so insertions don't shift unvisited
    /// indices, adding letterSpacing spaces after each character except spaces, backslashes and the
    /// n of \n. Example: "AB" with spacing 2 and a bar of spacing 2 becomes "|  A  B". Empty text
    /// skips the loop.
    /// </summary>
    public static string FormatText(string text, int letterSpacing, bool verticalBar, int verticalBarSpacing = 2)
    {
        if (letterSpacing > 0)
        {
            int length = text.Length;

            for (int i = length - 2; i > -1; i--)
            {
                if (text[i] == ' ' || text[i].ToString() == "\\" || (text[i] == 'n' && i > 0 && text[i - 1].ToString() == "\\"))
                    continue;
                for (int t = 0; t < letterSpacing; t++)
                    text = text.Insert(i + 1, " ");
            }
        }

        if (verticalBar)
        {
            text = text.Insert(0, "|");
            for (int t = 0; t < verticalBarSpacing; t++)
                text = text.Insert(1, " ");
        }

        return text.Replace("\\n", "\n");
    }

    /// <summary>
    /// Manually setting the correct language, done from the title's option screen
    /// </summary>
    public static void OverrideSystemLanguage(Language lang)
    {
        // Already loaded LocalizedText components keep their text, since they localize only in
        // Awake.
        _gameLanguageSet = true;
        _gameLanguage = lang;
        _localizedStrings = null;
    }

    private static Language GetSystemLanguage()
    {
        // Used for cleaner shifts instead of long if/elseif conditionals
        string language;

		if (SteamManager.Initialized)
		{
			language = Steamworks.SteamApps.GetCurrentGameLanguage();
			// Renames Steam language codes to the matching enum names.
			switch (language)
			{
				case "brazilian": // In patch 0.370, Steamworks was setting brazil as Portuguese even if the game is English + Portuguese + Brazilian
					language = "portuguese";
					break;
				case "schinese":
					language = "chinese";
					break;
				case "koreana":
					language = "korean";
					break;
			}
			
		}
		else
		{
			// For example ChineseSimplified becomes "chinesesimplified", which contains "chinese".
			language = Application.systemLanguage.ToString().ToLower();
		}


        try
        {
            // Substring match, so a detected string containing no enum name falls back to english
            // below.
            for (int i = 0; i < Enum.GetNames(typeof(Language)).Length; i++)
            {
                string c = Enum.GetNames(typeof(Language))[i].ToLower();

                if (language.Contains(c))
                {
                    // Parsing the lowercased name works because every enum name is already
                    // lowercase.
                    Language gameLang = (Language)Enum.Parse(typeof(Language), c);
                    Print("Language Detected : " + language + " | Game Language : " + c);
                    return gameLang;
                }
            }
            Print("System Language " + language + " not matching any App Languages. Fallback to English");
            return Language.english;
        }
        catch (Exception e)
        {
            Print("System Language " + language + " ERROR. Fallback to English \n" + e);
            return Language.english;
        }
    }

    /// <summary>
    /// Needs _localizedStrings created by the caller. Each word element needs an integer id
    /// attribute and a child named after the language; a missing id or value stops the whole load,
    /// and a duplicate id makes Add throw.
    /// </summary>
    private static void LoadLocalizedStrings(Language lang)
    {
        string debugLog = string.Empty;

        TextAsset xml = Resources.Load<TextAsset>(localizedStringsXmlPath);

        if (xml == null)
        {
            Print("Couldn't load resources text file LocalizedStrings");
            return;
        }
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml.text);

        XmlNodeList wordDoc = doc.GetElementsByTagName("word");

        foreach (XmlElement word in wordDoc)
        {
            int id = -1;
            try { id = XmlConvert.ToInt32(word.GetAttribute("id")); }
            catch (Exception e) { Print("Couldn't find key in " + word.InnerText + " | " + e); return; }

            // -1 is the not-found marker, so an explicit id of -1 also stops loading.
            if (id == -1)
            {
                Print("Couldn't find key in " + word.InnerText);
                return;
            }

            string value = string.Empty;
            try
            {
                // If several children match, the last one wins.
                foreach (XmlNode node in word.ChildNodes)
                {
                    if (node.Name == lang.ToString())
                        value = node.InnerText;
                }
            }
            catch (Exception e)
            {
                Print("Couldn't find value in word id " + id + " | " + e); return;
            }

            if (value == string.Empty)
            {
                Print("Couldn't find value in word id " + id);
                return;
            }

            // Debug log
            if (_debugLog)
                debugLog += "<" + lang.ToString() + "> <" + id + "> " + value + " \n";

            _localizedStrings.Add(id, value);
        }

        if (_debugLog)
            Print("\n" + debugLog);
    }

    void DebugCheck()
    {

        // Stays on after the check, so later loads keep logging.
        _debugLog = true;

        for (int i = 0; i < Enum.GetNames(typeof(Language)).Length; i++)
        {
            Language lang = (Language)Enum.Parse(typeof(Language), Enum.GetNames(typeof(Language))[i]);

            // A fresh dictionary per language avoids duplicate-key failures across languages.
            _localizedStrings = new Dictionary<int, string>();
            LoadLocalizedStrings(lang);
        }

        // Clearing forces the current language to reload on next access.
        _localizedStrings = null;
    }

    static void Print(string error)
    {
        Debug.Log("[LOCALIZATION MANAGER] " + error);
    }
    #endregion
}
