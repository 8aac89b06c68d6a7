/*
 * Float operator nodes plus a shared wave helper. Add, Multiply, Greater, Less, Lerp and Evaluate
 * curve recompute their output in OnParam when a port naming it changes; Greater and Less can also
 * count equality through checkEqual. Utils.EvaluateWave maps game time to one of six shapes. Wave
 * func calls it every frame between its Start and Stop commands and writes the result to its
 * output.
 */
using UnityEngine; 

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Evaluate curve", "Operators/Float", "0.65 1 1")]
	public class EvaluateCurveNode : Node
	{
		[InputDataPort("t", "OnParam")]
		DataPort<float>	input;

		[OutputDataPort("Value", "")]
		DataPort<float>	output;

		public AnimationCurve	curve;

		void OnParam()
		{
			// The curve's own wrap modes decide the result for t outside its keys.
			output.Value = curve.Evaluate(input.Value);
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Add", "Operators/Float", "0.65 1 1")]
	public class FloatAddNode : Node
	{
		[OutputDataPort("Value", "OnParam")]
		DataPort<float>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<float>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<float>	inB;

		void OnParam()
		{
			output.Value = inA.Value + inB.Value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Greater", "Operators/Float", "0.65 1 1")]
	public class FloatGreaterNode : Node
	{
		[OutputDataPort("Out", "OnParam")]
		DataPort<bool>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<float>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<float>	inB;

		public bool checkEqual = false;

		void OnParam()
		{
			// With checkEqual set, A == B also yields true: A=2, B=2 gives true, and false without
			// the flag. Equality here is exact float equality.
			output.Value = (inA.Value > inB.Value) || (checkEqual && (inA.Value == inB.Value));
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Lerp", "Operators/Float", "0.65 1 1")]
	public class FloatLerpNode : Node
	{
		[InputDataPort("t", "OnParam")]
		DataPort<float> t;

		[OutputDataPort("Value", "")]
		DataPort<float> output;

		public float from = 0.0f;
		public float to;

		void OnParam()
		{
			// Mathf.Lerp clamps t to 0..1. With from=0, to=10 and t=0.25 the output is 2.5.
			output.Value = Mathf.Lerp(from, to, t.Value);
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Less", "Operators/Float", "0.65 1 1")]
	public class FloatLessNode : Node
	{
		[OutputDataPort("Out", "OnParam")]
		DataPort<bool>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<float>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<float>	inB;

		public bool checkEqual = false;

		void OnParam()
		{
			output.Value = (inA.Value < inB.Value) || (checkEqual && (inA.Value == inB.Value));
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Multiply", "Operators/Float", "0.65 1 1")]
	public class FloatMulNode : Node
	{
		[OutputDataPort("Value", "OnParam")]
		DataPort<float>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<float>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<float>	inB;

		void OnParam()
		{
			output.Value = inA.Value * inB.Value;
		}
	}

	public class Utils
	{
		public enum E_WAVE_TYPES
		{
			SIN,
			TRI,
			SQR,
			SAW,
			INV,
			NOISE
		}

		/// <summary>
		/// Returns basevalue + amplitude * shape. The shape is sampled at the fractional part of
		/// (Time.time - startTime + phase) * frequency, so one cycle lasts 1/frequency seconds and
		/// phase is counted in seconds before scaling.
		/// </summary>
		public static float EvaluateWave(Utils.E_WAVE_TYPES type, float basevalue, float amplitude, float phase, float frequency, float startTime = 0.0f)
		{
			float timestamp = (Time.time - startTime + phase) * frequency;
			float a = 0.0f;

			// Only the fraction in [0,1) is kept, and this also holds for negative times: -0.25
			// becomes 0.75.
			timestamp -= Mathf.Floor(timestamp);

			switch (type)
			{
				case Utils.E_WAVE_TYPES.SIN:
					a = Mathf.Sin(timestamp * 2.0f * Mathf.PI);
					break;

				// The triangle rises from -1 at 0 to 1 at 0.5 and falls back to -1 at 1. For
				// example, 0.25 gives 0 and 0.75 gives 0.
				case Utils.E_WAVE_TYPES.TRI:
					if (timestamp < 0.5f)
					{
						a = 4.0f * timestamp - 1.0f;
					}
					else
					{
						a = -4.0f * timestamp + 3.0f;
					}
					break;

				case Utils.E_WAVE_TYPES.SQR:
					if (timestamp < 0.5f)
					{
						a = 1.0f;
					}
					else
					{
						a = -1.0f;
					}
					break;

				// SAW and INV span 0..1 instead of -1..1, so with a positive amplitude they never
				// go below basevalue.
				case Utils.E_WAVE_TYPES.SAW:
					a = timestamp;
					break;

				case Utils.E_WAVE_TYPES.INV:
					a = 1.0f - timestamp;
					break;

				case Utils.E_WAVE_TYPES.NOISE:
					// NOISE ignores time and phase and gives a fresh value in -1..1 on every call.
					a = 1.0f - Random.value * 2.0f;
					break;
			}

			return a * amplitude + basevalue;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Wave func", "Operators/Float", "0.65 1 1")]
	public class WaveFuncNode : Node
	{
		[InputCommandPort("Start", "OnStartWave")]
		CommandPort start;
		[InputCommandPort("Stop", "OnStopWave")]
		CommandPort	stop;

		[OutputDataPort("Value", "")]
		DataPort<float> output;

		public Utils.E_WAVE_TYPES	type;
		public float	baseValue;
		public float	amplitude;
		public float	phase;
		public float	frequency;

		/// <summary>
		/// This flag is cleared by _Reset and by Stop, and set by Start.
		/// </summary>
		bool _evaluate = false;

		protected override void _Reset()
		{
			_evaluate = false;
		}

		void OnStartWave()
		{
			_evaluate = true;
		}

		void OnStopWave()
		{
			_evaluate = false;
		}

		/// <summary>
		/// Unity calls Update once per frame on an active component. While the wave is stopped, the
		/// output keeps its last value.
		/// </summary>
		void Update()
		{
			if (_evaluate)
			{
				// startTime stays at 0, so the wave follows absolute game time and Start does not
				// restart its cycle.
				output.Value = Utils.EvaluateWave(type, baseValue, amplitude, phase, frequency);
			}
		}
	}
}
