/*
 * Vector3 nodes: Lerp blends From to To by t, and Scale multiplies a vector by a scalar. Each
 * recomputes its output in OnParam.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Lerp", "Operators/Vector3", "0.65 1 1")]
	public class Vec3LerpNode : Node
	{
		[InputDataPort("t", "OnParam")]
		DataPort<float> t;

		[InputDataPort("From", "")]
		DataPort<UnityEngine.Vector3> from;
		[InputDataPort("To", "")]
		DataPort<UnityEngine.Vector3> to;

		[OutputDataPort("Vec3", "")]
		DataPort<UnityEngine.Vector3> output;

		void OnParam()
		{
			// Only t names OnParam, so new From or To values show at the next t change.
			// Vector3.Lerp clamps t to 0..1.
			output.Value = UnityEngine.Vector3.Lerp(from.Value, to.Value, t.Value);
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Scale", "Operators/Vector3", "0.65 1 1")]
	public class Vec3ScaleNode : Node
	{
		[OutputDataPort("Value", "OnParam")]
		DataPort<UnityEngine.Vector3>	output;

		[InputDataPort("Vec3", "OnParam")]
		DataPort<UnityEngine.Vector3>	vector;

		[InputDataPort("Scalar", "OnParam")]
		DataPort<float>	scalar;

		void OnParam()
		{
			// For example, (1,2,3) with scalar 2 gives (2,4,6).
			output.Value = vector.Value * scalar.Value;
		}
	}
}
