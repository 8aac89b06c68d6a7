/*
 * Integer nodes. Counter and Stop Counter keep a private count and mirror it to their Value port
 * after each change; Stop Counter also fires Out when the count reaches stopValue. Digi counter
 * models one digit of a countdown: Turn fires on each step, Sign on wrapping from 0 to 9, and Lock
 * once when a locked digit reaches zero. Equal, Greater, Less and Subtract recompute a result from
 * two inputs.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Counter", "Operators/Integer", "0.65 1 1")]
	public class CounterNode : Node
	{
		[InputCommandPort("+", "OnIncrement")]
		CommandPort	increment;
		[InputCommandPort("-", "OnDecrement")]
		CommandPort	decrement;

		[OutputDataPort("Value", "")]
		DataPort<int> value;

		[InputCommandPort("Reset", "OnResetCounter")]
		CommandPort reset;

		public int init = 0;

		int _value = 0;

		protected override void _Reset()
		{
			// A graph reset reuses the Reset command's logic, so the Value port is republished at
			// init.
			OnResetCounter();
		}

		void OnResetCounter()
		{
			_value = init;
			value.Value = _value;
		}

		void OnIncrement()
		{
			_value ++;
			value.Value = _value;
		}

		void OnDecrement()
		{
			_value --;
			value.Value = _value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Digi counter", "Operators/Integer", "0.65 1 1")]
	public class DigitCounterNode : Node
	{
		[InputCommandPort("Decrement", "OnDecrement")]
		CommandPort	decrement;
		[InputCommandPort("Lock", "OnLockCounter")]
		CommandPort locked;

		[OutputCommandPort("Turn")]
		CommandPort	turn;
		[OutputCommandPort("Lock")]
		CommandPort lockOut;
		[OutputCommandPort("Sign")]
		CommandPort sign;

		public int init = 0;

		/// <summary>
		/// A highest digit starts locked, so it stops at zero instead of wrapping.
		/// </summary>
		public bool highestDigit = false;

		int _value = 0;
		bool _locked = false;
		/// <summary>
		/// This flag makes Lock fire at most once between resets.
		/// </summary>
		bool _triggerLock = false;

		protected override void _Reset()
		{
			OnResetCounter();
		}

		/// <summary>
		/// Locking affects only later decrements. It does not fire Lock even if the value is
		/// already 0.
		/// </summary>
		void OnLockCounter()
		{
			_locked = true;
		}

		void OnResetCounter()
		{
			_value = init;
			_locked = false;

			if (highestDigit)
			{
				_locked = true;
			}

			_triggerLock = false;
			if (_value == 0 && _locked)
			{
				lockOut.Activate();
				_triggerLock = true;
			}
		}

		void OnDecrement()
		{
			// A locked digit at zero ignores further decrements and fires nothing.
			if (_value == 0 && _locked)
			{
				return;
			}

			_value --;

			// An unlocked digit wraps below zero to 9 and fires Sign before Turn: 0 → -1 → 9.
			if (_value < 0)
			{
				if (_locked)
				{
					return;
				}

				sign.Activate();
				_value = 9;
			}
			else if (_value == 0 && _locked && !_triggerLock)
			{
				lockOut.Activate();
				_triggerLock = true;
			}

			// Turn fires on every decrement that passes the checks above, including the wrap to 9.
			turn.Activate();
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Equal", "Operators/Integer", "0.65 1 1")]
	public class IntEqualNode : Node
	{
		[OutputDataPort("Out", "OnParam")]
		DataPort<bool>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<int>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<int>	inB;

		void OnParam()
		{
			output.Value = inA.Value == inB.Value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Greater", "Operators/Integer", "0.65 1 1")]
	public class IntGreaterNode : Node
	{
		[OutputDataPort("Out", "OnParam")]
		DataPort<bool>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<int>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<int>	inB;

		public bool checkEqual = false;

		void OnParam()
		{
			output.Value = (inA.Value > inB.Value) || (checkEqual && (inA.Value == inB.Value));
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Less", "Operators/Integer", "0.65 1 1")]
	public class IntLessNode : Node
	{
		[OutputDataPort("Out", "OnParam")]
		DataPort<bool>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<int>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<int>	inB;

		public bool checkEqual = false;

		void OnParam()
		{
			output.Value = (inA.Value < inB.Value) || (checkEqual && (inA.Value == inB.Value));
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Subtract", "Operators/Integer", "0.65 1 1")]
	public class IntSubNode : Node
	{
		[OutputDataPort("Out", "OnParam")]
		DataPort<int>	output;

		[InputDataPort("A", "OnParam")]
		DataPort<int>	inA;
		[InputDataPort("B", "OnParam")]
		DataPort<int>	inB;

		void OnParam()
		{
			output.Value = inA.Value - inB.Value;
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Stop Counter", "Operators/Integer", "0.65 1 1")]
	public class StopCounterNode : Node
	{
		[InputCommandPort("+", "OnIncrement")]
		CommandPort	increment;
		[InputCommandPort("-", "OnDecrement")]
		CommandPort	decrement;

		[OutputCommandPort("Out")]
		CommandPort output;

		[OutputDataPort("Value", "")]
		DataPort<int> value;

		[InputCommandPort("Reset", "OnResetCounter")]
		CommandPort reset;

		public int initValue = 0;
		public int stopValue = 2;

		int _value = 0;

		protected override void _Reset()
		{
			OnResetCounter();
		}

		void OnResetCounter()
		{
			_value = initValue;
			value.Value = _value;
		}

		void OnIncrement()
		{
			// Counting up is allowed while below stopValue, or always when stopValue is under
			// initValue. With init 0 and stop 2, the count goes 0→1→2, Out fires, and further +
			// commands are ignored.
			if (_value < stopValue || stopValue < initValue)
			{
				_value ++;
				value.Value = _value;
				_CheckStopValue();
			}
		}

		void OnDecrement()
		{
			// This mirrors the rule for counting up. Counting down stops at stopValue when
			// stopValue is not above initValue, and has no limit when stopValue is above
			// initValue.
			if (_value > stopValue || stopValue > initValue)
			{
				_value --;
				value.Value = _value;
				_CheckStopValue();
			}
		}

		/// <summary>
		/// Out fires only on exact equality after a step, whichever direction produced it.
		/// </summary>
		protected void _CheckStopValue()
		{
			if (_value == stopValue)
			{
				output.Activate();
			}
		}
	}
}
