/*
 * Escalating alert meter: each event raises a level from 0 to 3, firing Annoyed, Very Annoyed and
 * then Alarm. At levels 1 and 2 a timed search coroutine runs. A further event during the search
 * raises the level again. A quiet search hands over to a cooldown coroutine that steps the level
 * back down to Idle. The coroutines and event handlers share the level and flag fields, and
 * StopAllCoroutines is how a new event or Stop cancels the running timer.
 */
using UnityEngine;
using System.Collections;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Annoyance", "AI", "0.7 0.8 1")]
	public class AIAnnoyanceNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Event", "OnEvent")]
		CommandPort inputEvent = null;

		[InputCommandPort("Stop", "OnStop")]
		CommandPort stop = null;

		[OutputCommandPort("Idle")]
		CommandPort idle = null;

		[OutputCommandPort("Annoyed")]
		CommandPort annoyed1 = null;

		[OutputCommandPort("Very Annoyed")]
		CommandPort annoyed2 = null;

		[OutputCommandPort("Alarm")]
		CommandPort alarm = null;

		[OutputCommandPort("Active")]
		CommandPort active = null;

		[OutputCommandPort("Cooldown")]
		CommandPort cooldown = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public float cycleDuration = 2f;
		public float cooldownDuration = 2f;
		public float sensorRange = 15f;
		public AISensor expandSensor = null;

		/// <summary>
		/// Ranges from 0 to 3; at 3, the alarm level, no search or cooldown is started.
		/// </summary>
		int _annoyedLevel = 0;
		bool _eventDuringSearch = false;
		bool _searchStarted = false;
		bool _cooldownStop = false;
		float _origRange = 0;

		protected override void _Init ()
		{
			_annoyedLevel = 0;
			_eventDuringSearch = false;
			_searchStarted = false;

			if (expandSensor)
			{
				_origRange = expandSensor.range;
			}
		}
		
		protected override void _Reset ()
		{
			StopAllCoroutines();
			_annoyedLevel = 0;
			_eventDuringSearch = false;
			_searchStarted = false;
			_cooldownStop = false;
		}

		void OnEvent()
		{
			if (!_searchStarted)
			{
				active.Activate();
			}

			if (_annoyedLevel == 0)
			{
				_IncreaseAnnoyance();
				return;
			}

			if (_searchStarted)
			{
				_eventDuringSearch = true;
				return;
			}

			// A level above 0 with no search running means a cooldown is underway, so it is
			// cancelled and the search restarts at the current level without raising it.
			_cooldownStop = false;
			StopAllCoroutines();
			StartCoroutine(RunAnnoyedCycles());
		}

		void OnStop()
		{
			if (_cooldownStop)
				return;

			StopAllCoroutines();
			// Idle fires only below the alarm level, so Stop after Alarm resets the fields without
			// reporting Idle.
			if (_annoyedLevel < 3)
			{
				idle.Activate();
			}
			_annoyedLevel = 0;
			_eventDuringSearch = false;
			_searchStarted = false;
		}

		IEnumerator RunAnnoyedCycles()
		{
			_searchStarted = true;
			// Waits 4 minus the level in cycles and checks the event flag after each wait: at
			// level 1 with cycleDuration 2 that is up to 3 waits (6 seconds), and at level 2 up to
			// 2 waits (4 seconds).
			for (int i = 0; i < 4 - _annoyedLevel && !_eventDuringSearch; i++)
			{
				yield return new WaitForSeconds(cycleDuration);
			}

			if (_eventDuringSearch)
			{
				_IncreaseAnnoyance();
			}
			else
			{
				StartCoroutine(Cooldown());
			}
		}

		IEnumerator Cooldown()
		{
			_searchStarted = false;
			_cooldownStop = true;
			cooldown.Activate();
			_cooldownStop = false;

			// Each step lowers the level by one and reports the new level: from level 2 with
			// cooldownDuration 2, Annoyed fires after 2 seconds and Idle after 4.
			while (_annoyedLevel > 0)
			{
				yield return new WaitForSeconds(cooldownDuration);
				_annoyedLevel--;
				switch (_annoyedLevel)
				{
					case 2:
						annoyed2.Activate();
						break;
					case 1:
						annoyed1.Activate();
						break;
					case 0:
						idle.Activate();
						break;
				}
			}
		}

		void _IncreaseAnnoyance()
		{
			if (_annoyedLevel == 3)
				return;

			_eventDuringSearch = false;
			_annoyedLevel++;
			switch(_annoyedLevel)
			{
				case 1:
					annoyed1.Activate();
					StartCoroutine(RunAnnoyedCycles());
					break;
				case 2:
					annoyed2.Activate();
					StartCoroutine(RunAnnoyedCycles());
					break;
				case 3:
					alarm.Activate();
					break;
			}
		}
	}
}
