/*
 * Xunit tests that drive the start, the main menu and the in-game menu through the Play, Host and
 * TestWorld helpers, either by typed commands or by direct calls on singletons such as
 * MainMenuController, GameDataManager and SceneMenuController. Each test begins with
 * TestWorld.Reset, and tests that need a save write it with WriteSave before reaching the menu.
 * The tests then check the game state, the active scene, the open panel and the saved data. Most
 * of them end by checking that the host caught no exceptions.
 */
using System;
using System.IO;
using BlackTheFall;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // The start, the main menu and the in-game menu, driven by the start's typed commands.
    public class MenuTests
    {
        /// <summary>
        /// Checks all three buttons in one tuple: with resume true it expects resume and chapters
        /// active and new game inactive, and with resume false it expects (false, false, true).
        /// </summary>
        static void AssertResumeOffered(bool resume)
        {
            MainMenuController menu = MainMenuController.Instance;
            Assert.Equal((resume, resume, !resume), (menu.resumeButtonController.isActive, menu.chaptersButtonController.isActive, menu.newGameButtonController.isActive));
        }

        static void WriteSave(int zone, int scene, int maxZone, int maxScene)
        {
            // The furthest place is set first and the current one second. For (1, 1, 1, 3) the
            // chapters test expects three chapters, so the first call's section still counts as
            // the furthest after the lower one is set.
            GameDataManager.Instance.SpawnData.SetLocationID(maxZone, maxScene);
            GameDataManager.Instance.SpawnData.SetLocationID(zone, scene);
            GameDataManager.SaveGameData();
        }

        [Fact]
        public void BootShowsTheMainMenuOnceTheLoadingScreenEnds()
        {
            TestWorld.Reset();
            Program.Boot();
            GameObject director = GameDirector.Instance.gameObject;
            // Each of these components must sit on the director's own object, not on a child.
            foreach (Type t in new[] { typeof(JoystickUtility), typeof(AssetManager), typeof(SteamManager), typeof(SteamAchievements) })
                Assert.NotNull(director.GetComponent(t));
            // After 60 frames the boot scene is still active and the state is already MENU. The
            // main menu only appears after 150 more frames, 210 in all.
            Play.Do("frames 60");
            Assert.Equal(GAME_STATES.MENU, GameDirector.State);
            Assert.Equal("boot", Play.Active);

            Play.Do("frames 150");
            Assert.Equal("mainmenu", Play.Active);
            Assert.True(MainMenuController.Instance.menuPanel.IsOpen);
            AssertResumeOffered(false);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void NewGameStartsTheFirstSectionWithThePlayerAtItsCheckpoint()
        {
            TestWorld.Reset();
            Play.ToMenu();
            Play.Do("click MainMenu/Menu/NewGame");
            // Play.Until steps frames until the condition holds, so the load is given as many
            // frames as it needs.
            Play.Until(() => Play.Running);

            Assert.Equal(GAME_STATES.RUNNING, GameDirector.State);
            Assert.Equal("loader", Play.Active);
            PlayerCheckpoint checkpoint = GameManager.Instance.CurrentCheckpoint;
            Assert.Equal("z1s1", checkpoint.gameObject.scene.name);
            // The player's x must match the checkpoint's to two decimal places.
            Assert.Equal(checkpoint.transform.position.x, Play.Player.transform.position.x, 2);
            Assert.Same(SceneMenuController.Instance.startMenu, UIManager.Instance.currentPanel);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ResumeWithSaveDataContinuesWhereItLeftOff()
        {
            TestWorld.Reset();
            WriteSave(1, 2, 1, 2);
            Play.ToMenu();
            Play.Zone(1, 2, zone => { });
            AssertResumeOffered(true);
            Play.Do("click MainMenu/Menu/Resume");
            Play.Until(() => Play.Running);
            Assert.Equal("z1s2", GameManager.Instance.CurrentCheckpoint.gameObject.scene.name);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ASaveDataChangeTogglesTheResumeButtonsUntilAGameStarts()
        {
            TestWorld.Reset();
            Play.ToMenu();
            GameDataManager.Instance.SpawnData.SetLocationID(1, 1);
            // The change is signalled by hand, because setting the location alone is not checked
            // to refresh the buttons.
            GameDataManager.Instance.GameDataAvailableChanged();
            AssertResumeOffered(true);
            // Besides being shown, resume also takes the UI selection.
            Assert.Same(MainMenuController.Instance.resumeButtonController.gameObject, EventSystem.current.currentSelectedGameObject);

            // Once Resume has started a game, clearing the save and signalling again still leaves
            // resume offered.
            MainMenuController.Instance.Resume();
            Play.Do("frames 1");
            GameDataManager.Instance.SpawnData.Reset();
            GameDataManager.Instance.GameDataAvailableChanged();
            AssertResumeOffered(true);
        }

        [Fact]
        public void ChaptersAreUnlockedUpToTheFurthestSectionAndStartTheChosenOne()
        {
            TestWorld.Reset();
            WriteSave(1, 1, 1, 3);
            Play.ToMenu();
            int loads = 0;
            // Counts loads of the loader scene and reports each one as loaded, so the count shows
            // whether a second selection started a second load.
            Host.RegisterScene("loader", () => { loads++; Scenes.Loaded(Scenes.Loader); });
            // the second section's thumbnail is missing: a blank one keeps its place
            string thumbs = Path.Combine(AppContext.BaseDirectory, "Resources", "Chapters");
            // The thumbnail is renamed away only for the click. The finally block renames it back
            // even if the click throws, so later tests find the file.
            File.Move(Path.Combine(thumbs, "chaper_2.png"), Path.Combine(thumbs, "away.png"));
            try
            {
                Play.Do("click MainMenu/Menu/Chapters");
            }
            finally
            {
                File.Move(Path.Combine(thumbs, "away.png"), Path.Combine(thumbs, "chaper_2.png"));
            }
            // With 3 as the furthest section there are three thumbnails. The one at index 1 has no
            // image, so it gets a null sprite.
            Assert.Equal(3, ChaptersScreenController.Instance.content.childCount);
            Assert.Null(ChaptersScreenController.Instance.content.GetChild(1).GetComponent<Image>().sprite);

            // two steps right to the third thumbnail, chosen, then chosen again (a second press) once the load has begun
            for (int i = 0; i < 2; i++)
                Play.Do("axis Horizontal 1", "frames 1", "axis Horizontal 0", "frames 1");
            Play.Do("button Select");
            // A second selection is made directly after the button press. The load count of 1
            // below shows that it started nothing new.
            ChaptersScreenController.Instance.OnChapterSelected();
            Play.Until(() => Play.Running);
            Assert.Equal(1, loads);
            Assert.Equal("z1s3", GameManager.Instance.CurrentCheckpoint.gameObject.scene.name);
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            string dir = TestWorld.Reset();
            TextReader stdin = Console.In;
            // The last command asks for 100000 frames. Because the frame count stays under 1000,
            // the quit must have ended the run before that command finished.
            Console.SetIn(new StringReader("frames 200\nclick MainMenu/Menu/Quit\nframes 100000\n"));
            try
            {
                // Main is given the reset directory and must return 0 after the quit.
                Assert.Equal(0, Program.Main(new[] { dir }));
            }
            finally
            {
                // Console input is restored even if Main throws, so other tests read the real
                // stdin.
                Console.SetIn(stdin);
            }
            Assert.True(Host.QuitRequested);
            Assert.True(Time.frameCount < 1000);
        }

        [Fact]
        public void SettingsSlidersChangeTheSettingsWhichTheNextStartReadsBack()
        {
            string dir = TestWorld.Reset();
            Play.ToMenu();
            // The vibration slider runs on a scale ten times the setting, so the slider value 4 is
            // stored as 0.4.
            Play.Do("click MainMenu/Menu/Settings", "slider MainMenu/Settings/Gamma 0.25", "slider MainMenu/Settings/Sound 0.75",
                "slider MainMenu/Settings/Vibration 4", "slider MainMenu/Settings/ResolutionSetting/Resolution 1", "click MainMenu/Settings/Back");
            PlayerSettings settings = GameDataManager.Instance.PlayerSettings;
            // Resolution slider value 1 selects index 1 of Screen.resolutions.
            Resolution chosen = Screen.resolutions[1];
            Assert.Equal((0.25f, 0.75f, 0.4f), (settings.GammaValue, settings.SoundVolume, settings.VibrationValue));
            Assert.Equal(0.75f, AudioListener.volume);
            Assert.Equal((chosen.width, chosen.height), (settings.ResolutionValue.width, settings.ResolutionValue.height));
            Assert.True(MainMenuController.Instance.menuPanel.IsOpen);

            // Resetting onto the same directory starts again with the files written before, so the
            // values below come from the saved settings.
            TestWorld.Reset(dir);
            Play.ToMenu();
            settings = GameDataManager.Instance.PlayerSettings;
            Assert.Equal((0.25f, 0.75f, 0.4f), (settings.GammaValue, settings.SoundVolume, settings.VibrationValue));
            Assert.Equal(chosen.width, settings.ResolutionValue.width);
            // After the restart the slider shows 4 again, read back from the stored 0.4.
            Assert.Equal(4f, GameObject.Find("MainMenu/Settings/Vibration").GetComponent<Slider>().value);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TheInGameMenuPausesTimeAndSoundAndResumes()
        {
            TestWorld.Reset();
            Play.ToGame();
            AudioSource sound = new GameObject("Sound").AddComponent<AudioSource>();
            // The clip lasts 60 seconds at 44100 samples per second, so it is still playing when
            // the menu opens.
            sound.clip = AudioClip.Create("voice", 44100 * 60, 1, 44100, false);
            sound.Play();

            Play.Do("button Cancel");
            Assert.Equal(GAME_STATES.PAUSED, GameDirector.State);
            Assert.Same(SceneMenuController.Instance.pauseMenu, UIManager.Instance.currentPanel);
            // Pausing sets the time scale to 0, stops the sound and disables the player.
            Assert.Equal(0f, Time.timeScale);
            Assert.False(sound.isPlaying);
            Assert.False(Play.Player.enabled);

            // The resumed state is checked one frame after the click.
            Play.Do("click SceneMenu/Pause/Resume", "frames 1");
            Assert.Equal(GAME_STATES.RUNNING, GameDirector.State);
            Assert.Same(SceneMenuController.Instance.defaultMenu, UIManager.Instance.currentPanel);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(sound.isPlaying);
            Assert.True(Play.Player.enabled);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void QuitFromThePauseMenuGoesBackToTheMainMenu()
        {
            TestWorld.Reset();
            Play.ToGame();
            Play.Do("button Cancel", "click SceneMenu/Pause/Quit");
            Play.Until(() => MainMenuController.Instance && MainMenuController.Instance.menuPanel.IsOpen);
            Assert.Equal(GAME_STATES.MENU, GameDirector.State);
            // The Unity equality check is used, so a destroyed GameManager also counts as null.
            Assert.True(GameManager.Instance == null);
            AssertResumeOffered(true);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TheAutosaveIconShowsForAWhileWhenTheGameSaves()
        {
            TestWorld.Reset();
            Play.ToMenu();
            Play.Do("click MainMenu/Menu/NewGame");
            // Only waits for the GameManager to exist, so the save it makes at start has not
            // happened yet.
            Play.Until(() => GameManager.Instance);
            GameObject icon = SceneMenuController.Instance.autoSaveIcon;
            Assert.False(icon.activeSelf);

            // a new game saves its starting place once the game manager starts
            Play.Do("frames 1");
            // One frame later the save file exists and the icon is showing.
            Assert.True(File.Exists(Play.SaveFile));
            Assert.True(icon.activeSelf);
            Play.Do("frames 200");
            Assert.True(icon.activeSelf);
            // After 200 frames the icon still shows, and after 260 it is hidden, so it stays
            // visible for between 200 and 260 frames.
            Play.Do("frames 60");
            Assert.False(icon.activeSelf);
        }

        [Fact]
        public void AnOpenHintShowsTheVersionForTheInputInUse()
        {
            TestWorld.Reset();
            Play.ToGame();
            var hint = new GameObject("Hint").AddComponent<HintMessage>();
            hint.keyboardMessage = new GameObject("Keys");
            hint.controllerMessage = new GameObject("Pad");
            hint.IsOpen = true;
            // While no controller has been used, the keyboard version is shown.
            Assert.Equal((true, false), (hint.keyboardMessage.activeSelf, hint.controllerMessage.activeSelf));

            // Moving the joystick axis for one frame switches the input mode to CONTROLLER and
            // swaps which message is shown.
            Play.Do("axis HorizontalJoystick 1", "frames 1");
            Assert.Equal(INPUT_TYPE.CONTROLLER, GameManager.Instance.InputMode);
            Assert.Equal((false, true), (hint.keyboardMessage.activeSelf, hint.controllerMessage.activeSelf));
        }
    }
}
