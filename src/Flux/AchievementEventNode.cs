/*
 * When the Send command arrives, reports the configured achievement with its percentage through
 * SteamAchievements.TriggerAchievement, or logs an error if no achievement is chosen.
 */
using UnityEngine;
using ConsoleEvents;
using BlackTheFall;

namespace Flux 
{
	[AddComponentMenu("")]
	[NodeDescription("Achievement event", "Events", "1 0.84 0.62")]
	public class AchievementEventNode : Node
	{
		[InputCommandPort("Send", "OnSendEvent")]
		private CommandPort input;
		
		public Achievement achievement = Achievement.None;
		
		[Range(1, 100)]
		public uint percentage = 100;
		
		public AchievementEventNode() : base() {}
		

		protected override void _Init()
		{
		}
		
		public void OnSendEvent()
		{
			// None is the default value, so a node left unconfigured logs an error instead of
			// triggering anything.
			if (achievement==Achievement.None)
			{
				Debug.LogError("Achievement Node is set to NONE!!");
			}
			else
			{
				Debug.Log("[ACHIEVEMENT] "+achievement.ToString());
				SteamAchievements.TriggerAchievement(achievement, percentage);
			}
		}
	}
}
