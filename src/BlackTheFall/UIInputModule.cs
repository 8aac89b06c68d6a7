using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BlackTheFall
{
	/// <summary>
	/// The EventSystem's input module for menus, read from the first player's actions: the move
	/// axes step the selection (repeating while held), the submit action presses the selected
	/// control. Idle while the EventSystem's navigation events are off (the debug level menu).
	/// </summary>
	public class UIInputModule : BaseInputModule
	{
		public string horizontalAction = "Horizontal";
		public string verticalAction = "Vertical";
		public string submitAction = "Select";
		public float moveDeadZone = 0.6f;
		public float repeatDelay = 0.35f;

		private float _nextMoveTime;

		public override void Process()
		{
			EventSystem events = eventSystem;
			if (!events.sendNavigationEvents || events.currentSelectedGameObject == null)
				return;

			Player player = ReInput.players.GetPlayer(0);

			AxisEventData move = GetAxisEventData(player.GetAxis(horizontalAction), player.GetAxis(verticalAction), moveDeadZone);
			if (move.moveDir == MoveDirection.None)
			{
				_nextMoveTime = 0f;
			}
			else if (Time.unscaledTime >= _nextMoveTime)
			{
				_nextMoveTime = Time.unscaledTime + repeatDelay;
				ExecuteEvents.Execute(events.currentSelectedGameObject, move, ExecuteEvents.moveHandler);
			}

			if (events.currentSelectedGameObject != null && player.GetButtonDown(submitAction))
				ExecuteEvents.Execute(events.currentSelectedGameObject, GetBaseEventData(), ExecuteEvents.submitHandler);
		}
	}
}
