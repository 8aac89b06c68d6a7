/*
 * Checks LocalizationManager: a LocalizedText label showing word 1 in the system language, every
 * language loading every word of Resources/LocalizedStrings.xml, the F5 check leaving the chosen
 * language, the choice between the Steam client's language and the system's, and a bad word
 * stopping the load. The manager keeps its language and strings in static fields. Forget clears
 * them by reflection so that the next access loads afresh.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class LocalizationTests
    {
        // The manager's language and strings are static and outlive Host.Reset: forget them, as a new run would.
        static void Forget()
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            // The private fields are found by name. If one is renamed, GetField returns null and
            // SetValue throws.
            typeof(LocalizationManager).GetField("_gameLanguageSet", flags).SetValue(null, false);
            typeof(LocalizationManager).GetField("_localizedStrings", flags).SetValue(null, null);
        }

        [Fact]
        public void LabelShowsItsWordInTheSystemLanguageAndEveryLanguageHasEveryWord()
        {
            TestWorld.Reset();
            Forget();
            Host.SystemLanguage = SystemLanguage.German;
            var label = new GameObject("NewGameLabel");
            // Inactive until the id is set, so LocalizedText wakes with id 1 already in place.
            label.SetActive(false);
            var text = label.AddComponent<Text>();
            label.AddComponent<LocalizedText>().localizedStringID = 1;
            label.SetActive(true);

            Assert.Equal("|  N  e  u  e  s   S  p  i  e  l", text.text);
            Assert.Empty(Host.Exceptions);
            // The number of word entries in the shipped file. Each language must then load exactly
            // that many strings.
            int words = Regex.Matches(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "LocalizedStrings.xml")), "<word ").Count;
            foreach (LocalizationManager.Language language in Enum.GetValues(typeof(LocalizationManager.Language)))
            {
                LocalizationManager.OverrideSystemLanguage(language);
                Assert.Equal(words, LocalizationManager.LocalizedStrings.Count);
            }
            Forget();
        }

        [Fact]
        public void TheF5CheckOfEveryLanguageLeavesTheChosenOne()
        {
            TestWorld.Reset();
            LocalizationManager.OverrideSystemLanguage(LocalizationManager.Language.german);
            string word = LocalizationManager.LocalizedStrings[1];
            new GameObject("Localization").AddComponent<LocalizationManager>();

            // F5 is expected to run through the languages and end on german again, so word 1 is
            // unchanged.
            Play.Do("key F5");
            Assert.Equal(word, LocalizationManager.LocalizedStrings[1]);
            Forget();
        }

        [Theory]
        [InlineData(SystemLanguage.ChineseSimplified, null, LocalizationManager.Language.chinese)]
        [InlineData(SystemLanguage.Dutch, null, LocalizationManager.Language.english)]
        [InlineData(SystemLanguage.English, "brazilian", LocalizationManager.Language.portuguese)]
        [InlineData(SystemLanguage.German, "tchinese", LocalizationManager.Language.chinese)]
        public void LanguageComesFromTheSteamClientOrTheSystem(SystemLanguage system, string steamLanguage, LocalizationManager.Language expected)
        {
            TestWorld.Reset();
            Forget();
            Host.SystemLanguage = system;
            // A null Steam language means no Steam client. Initialized is then false and the
            // system decides, with Dutch falling back to english. With Steam, its language wins:
            // brazilian gives portuguese, and tchinese gives chinese even on a German system.
            Host.SteamRunning = steamLanguage != null;
            Host.SteamLanguage = steamLanguage;
            new GameObject("Steam").AddComponent<SteamManager>();

            Assert.Equal(steamLanguage != null, SteamManager.Initialized);
            Assert.Equal(expected, LocalizationManager.SystemLanguage);
        }

        [Theory]
        [InlineData("<word id=\"2\"><english>Two</english></word>")]
        [InlineData("<word><german>Zwei</german></word>")]
        public void AWordWithoutAValueOrANumericIdStopsTheLoad(string badWord)
        {
            TestWorld.Reset();
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", "LocalizedStrings.xml");
            // The shipped file is kept in memory and written back in finally, so later tests load
            // the real strings.
            string shipped = File.ReadAllText(file);
            try
            {
                // Word 1 is valid and the bad word comes second. The load stops there, so word 3
                // is never read and only word 1 is kept. One bad word has an id but no german
                // value; the other has no id.
                File.WriteAllText(file, "<words><word id=\"1\"><german>Eins</german></word>" + badWord
                    + "<word id=\"3\"><german>Drei</german></word></words>");
                LocalizationManager.OverrideSystemLanguage(LocalizationManager.Language.german);

                Assert.Single(LocalizationManager.LocalizedStrings);
                Assert.Equal("Eins", LocalizationManager.LocalizedStrings[1]);
            }
            finally
            {
                File.WriteAllText(file, shipped);
                Forget();
            }
        }
    }
}
