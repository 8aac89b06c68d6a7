using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// Controller rumble of the player, timed in real time so it also runs out in pause menus.
	/// Strength is scaled by the vibration setting; a weaker request does not cut a stronger one.
	/// </summary>
	public class JoystickUtility : MonoBehaviour
	{
		private static JoystickUtility _instance;
		public static JoystickUtility Instance { get { return _instance; } }

		private float _level;
		private float _endTime;

		void Awake()
		{
			_instance = this;
		}

		void OnDestroy()
		{
			if (_instance == this)
				_instance = null;
		}

		void Update()
		{
			if (_level > 0f && Time.unscaledTime >= _endTime)
				_SetVibration(0f);
		}

		public void TimedVibration(float strength, float duration)
		{
			float setting = GameDataManager.Instance != null ? GameDataManager.Instance.PlayerSettings.VibrationValue : 1f;
			float level = Mathf.Clamp01(strength) * Mathf.Clamp01(setting);

			if (level <= 0f || duration <= 0f || level < _level)
				return;

			_endTime = Time.unscaledTime + duration;
			_SetVibration(level);
		}

		/// <summary>
		/// A dead player feels no rumble: whatever runs stops.
		/// </summary>
		public void OnPlayerDeath()
		{
			_SetVibration(0f);
		}

		/// <summary>
		/// The level for both motors; no rumble device exists here, so it is only kept.
		/// </summary>
		void _SetVibration(float level)
		{
			_level = level;
		}
	}
}
