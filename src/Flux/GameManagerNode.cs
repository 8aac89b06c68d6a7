/*
 * Flux node whose End game command calls GameDirector.MainMenu; it holds no state and its
 * initialization is empty.
 */
using UnityEngine;
using Flux;
using BlackTheFall;


namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Game Manager", "Actors", "1 0.62 0.226")]
	public class GameManagerNode : Node
	{
		[InputCommandPort("End game", "OnEndGame")]
		CommandPort endGame;
		
		protected override void _Init()
		{
		}
		
		private void OnEndGame()
		{
			BlackTheFall.GameDirector.MainMenu ();
		}
	}
}
