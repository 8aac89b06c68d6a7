/*
 * On its Query input, asks SteamAchievements whether the chosen achievement is unlocked and fires
 * Unlocked or Locked.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Query Achievement Node","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class QueryAchievementNode : Node
    {
		public ConsoleEvents.Achievement achievement;

        [InputCommandPort("Query", "OnQuery")]
        private CommandPort		input;

		[OutputCommandPort("Unlocked")]
		private CommandPort		unlocked;

		[OutputCommandPort("Locked")]
		private CommandPort		locked;

		protected override void _Init()
		{
		}

		public void OnQuery()
		{
			// With None selected, logs an error and fires neither output, so nothing downstream
			// runs.
			if(achievement == ConsoleEvents.Achievement.None)
			{
				Debug.LogError("Is Achievement Unlocked Node : Achievement is set to NONE!");
				return;
			}
			
			if (SteamAchievements.IsAchievementUnlocked(achievement))
			{
				// Unlocked
				unlocked.Activate();
			}
			else
			{
				// Locked
				locked.Activate();
			}
		}
	}
}
