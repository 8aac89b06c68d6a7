/*
 * Boolean operator nodes for the graph. And, Or and Not recompute their output from their inputs
 * in OnParam, the method their input port attributes name. Check condition and Condition event
 * turn a bool into command activations. Condition event acts once per arming: after it fires it
 * stays silent until the Reset command or a graph reset arms it again.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("And", "Operators/Bool", "0.65 1 1")]
	public class BoolAndNode : Node
	{
		[OutputDataPort("Out", "")]
		DataPort<bool>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<bool>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<bool>	inB;

		/// <summary>
		/// Both inputs are read on every call, so a change on either one recomputes the whole
		/// result.
		/// </summary>
		void OnParam()
		{
			output.Value = inA.Value && inB.Value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Not", "Operators/Bool", "0.65 1 1")]
	public class BoolNotNode : Node
	{
		[OutputDataPort("Out", "")]
		DataPort<bool>	output;
		[InputDataPort("In", "OnParam")]
		DataPort<bool>	input;

		void OnParam()
		{
			output.Value = !input.Value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Or", "Operators/Bool", "0.65 1 1")]
	public class BoolOrNode : Node
	{
		[OutputDataPort("Out", "")]
		DataPort<bool>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<bool>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<bool>	inB;

		void OnParam()
		{
			output.Value = inA.Value || inB.Value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Check condition", "Operators/Bool", "0.65 1 1")]
	public class CheckConditionNode : Node
	{
		[InputCommandPort("Check", "OnCheckCondition")]
		CommandPort	check;

		[InputDataPort("Condition", "")]
		DataPort<bool> condition;

		[OutputCommandPort("True")]
		CommandPort	isTrue;

		[OutputCommandPort("False")]
		CommandPort	isFalse;

		/// <summary>
		/// The condition is read only when Check arrives, because the Condition port names no
		/// handler of its own.
		/// </summary>
		void OnCheckCondition()
		{
			if (condition.Value)
			{
				isTrue.Activate();
			}
			else
			{
				isFalse.Activate();
			}
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Condition event", "Operators/Bool", "0.65 1 1")]
	public class ConditionEventNode : Node
	{
		[InputCommandPort("Reset", "OnResetEvent")]
		CommandPort	reset;

		[InputDataPort("Condition", "OnParam")]
		DataPort<bool>	condition;

		[OutputCommandPort("True")]
		CommandPort	run;

		/// <summary>
		/// This is the armed flag. It starts false, so the node cannot fire until _Reset or the
		/// Reset command arms it.
		/// </summary>
		bool _runEvent = false;

		protected override void _Reset()
		{
			_runEvent = true;
		}

		void OnResetEvent()
		{
			_runEvent = true;
		}

		void OnParam()
		{
			// The node fires only when it is armed and the condition is true. Clearing the flag
			// before activating means a later true, e.g. after true→false→true, does not fire
			// again until the node is re-armed.
			if (_runEvent && condition.Value)
			{
				_runEvent = false;
				run.Activate();
			}
		}
	}
}
