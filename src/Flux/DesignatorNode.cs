/*
 * Flux graph node that connects a Designator component to the graph. Focus, unfocus and select
 * events raise the matching output commands, with the event's target on the Target output. The
 * Intensity input is forwarded to SetSensorsIntensity. Events are hooked only for the Designator
 * assigned in item, during _Init.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Designator",
					 "Characters",
					 "0.7 0.7 1",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class DesignatorNode : Node
	{
		[InputDataPort("Designator", "")]
		GameObjectPort designatorObj;
		public Designator item;
		Designator _designator;
		[InputDataPort("Intensity", "OnSensorsIntensity")]
		DataPort<float> sensorsIntensity;
		[OutputCommandPort("Focus")]
		CommandPort focus;
		[OutputCommandPort("Unfocus")]
		CommandPort unfocus;
		[OutputCommandPort("Select")]
		CommandPort select;
		[OutputDataPort("Target", "")]
		GameObjectPort target;

		protected override void _Init()
		{
			// Each handler is removed before being added, so a repeated _Init leaves one
			// subscription per event.
			if(item)
			{
				item.OnFocusHandler -= OnFocusTarget;
				item.OnFocusHandler += OnFocusTarget;
				item.OnUnfocusHandler -= OnUnfocusTarget;
				item.OnUnfocusHandler += OnUnfocusTarget;
				item.OnSelectHandler -= OnSelectTarget;
				item.OnSelectHandler += OnSelectTarget;
				_designator = item;
			}
		}

		private void OnSensorsIntensity()
		{
			// Without item, the Designator comes from the Designator port on the first intensity
			// value and is kept. Its events are never hooked, so only intensity works in that
			// case.
			if(_designator == null && designatorObj.Value)
			{
				_designator = designatorObj.Value.GetComponent<Designator>();
			}
			if(_designator)
			{
				_designator.SetSensorsIntensity(sensorsIntensity.Value);
			}
		}

		private void OnFocusTarget(Designator item, DesignatorTarget validTarget)
		{
			// Target is written before the command fires, so nodes triggered by Focus read the new
			// target.
			target.Value = validTarget.gameObject;
			focus.Activate();
		}

		private void OnUnfocusTarget(Designator item, DesignatorTarget validTarget)
		{
			target.Value = validTarget.gameObject;
			unfocus.Activate();
		}

		private void OnSelectTarget(Designator item, DesignatorTarget validTarget)
		{
			target.Value = validTarget.gameObject;
			select.Activate();
		}
	}
}
