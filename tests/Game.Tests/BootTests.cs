using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootLoadsTheMainMenu()
        {
            TestWorld.Reset();
            Host.RegisterScene("mainmenu", () => new GameObject("MenuRoot"));

            new GameObject("GameDirector").AddComponent<GameDirector>();
            Host.Step(10);

            Assert.Equal("mainmenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal(GAME_STATES.MENU, GameDirector.State);
            Assert.Empty(Host.Exceptions);
        }
    }
}
