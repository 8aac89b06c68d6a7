/*
 * Bool data nodes: Const pushes its inspector-set value onto its output, and Var copies its input
 * value to its output whenever its handler runs.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Const", "Data/Bool", "0.8 0.84 0.8")]
	public class BoolConstNode : Node
	{
		public bool	value;

		[OutputDataPort("", "OnParam")]
		DataPort<bool>	output;

		/// <summary>
		/// OnParam is named on the output port here, not on an input.
		/// </summary>
		void OnParam()
		{
			output.Value = value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Var", "Data/Bool", "0.8 0.84 0.8")]
	public class BoolVarNode : Node
	{
		[InputDataPort("", "OnParam")]
		DataPort<bool>	input;

		[OutputDataPort("", "")]
		DataPort<bool>	output;

		void OnParam()
		{
			output.Value = input.Value;
		}
	}
}
