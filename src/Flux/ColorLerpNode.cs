/*
 * Color lerp node: when t changes, it blends between colours A and B, taking each from its port if
 * connected and from the inspector colour otherwise.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Lerp", "Operators/Color", "0.65 1 1")]
	public class ColorLerpNode : Node
	{
		[InputDataPort("t", "OnParam")]
		DataPort<float> t;

		[OutputDataPort("Color", "")]
		DataPort<UnityEngine.Color> output;
		[InputDataPort("Color A", "")]
		DataPort<UnityEngine.Color>	inParamA;
		[InputDataPort("Color B", "")]
		DataPort<UnityEngine.Color>	inParamB;

		public UnityEngine.Color fromColor;
		public UnityEngine.Color toColor;

		void OnParam()
		{
			// Only the t port names OnParam, so a new input colour takes effect at the next t
			// update.
			UnityEngine.Color a = inParamA.Connected ? inParamA.Value : fromColor;
			UnityEngine.Color b = inParamB.Connected ? inParamB.Value : toColor;

			// Color.Lerp clamps t to 0..1, so t = 1.5 yields colour B.
			output.Value = UnityEngine.Color.Lerp(a, b, t.Value);
		}
	}
}
