/*
 * Overrides an AISensor's range and spreads, and can restore them. The values in place at _Init
 * are saved, and _Reset puts them back. A negative setting means use the saved value instead of an
 * override.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Setup sensor", "AI", "0.7 0.8 1")]
	public class AISetupSensorNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Set", "OnSet")]
		CommandPort set = null;

		[InputDataPort("Range", "OnSetRange")]
		DataPort<float> rangeParam = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public AISensor sensor;
		public float range = -1.0f;
		public float horizontalSpread = -1.0f;
		public float verticalSpread = -1.0f;

		/// <summary>
		/// Snapshot taken in _Init; it stays 0 if no sensor was assigned at that time.
		/// </summary>
		protected float _origRange = 0.0f;
		protected float _origHorizontalSpread = 0.0f;
		protected float _origVerticalSpread = 0.0f;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			if (sensor)
			{
				_origRange = sensor.range;
				_origHorizontalSpread = sensor.horizontalSpread;
				_origVerticalSpread = sensor.verticalSpread;
			}
		}

		protected override void _Reset()
		{
			if (sensor)
			{
				sensor.Range = _origRange;
				sensor.horizontalSpread = _origHorizontalSpread;
				sensor.verticalSpread = _origVerticalSpread;
			}
		}

		/// <summary>
		/// Handler named by the Range data port; only range changes, so each new port value applies
		/// on arrival.
		/// </summary>
		void OnSetRange()
		{
			if (sensor == null)
				return;

			if (rangeParam.Value >= 0)
			{
				sensor.Range = rangeParam.Value;
			}
			else
			{
				sensor.Range = _origRange;
			}
		}

		void OnSet()
		{
			if (sensor == null)
				return;

			// Zero counts as an override: range 0 sets the range to 0, while -1 restores the saved
			// range.
			if (range >= 0)
			{
				sensor.Range = range;
			}
			else
			{
				sensor.Range = _origRange;
			}

			if (horizontalSpread >= 0)
			{
				sensor.horizontalSpread = horizontalSpread;
			}
			else
			{
				sensor.horizontalSpread = _origHorizontalSpread;
			}

			if (verticalSpread >= 0)
			{
				sensor.verticalSpread = verticalSpread;
			}
			else
			{
				sensor.verticalSpread = _origVerticalSpread;
			}
		}
	}
}
