/*
 * AnimState pairs an Animator parameter name with a cached value and remembers whether the
 * animator has that parameter. AnimStateManager writes a new value only when the parameter exists
 * and the new value differs from either the cache or the animator, and returns true when it wrote.
 * Its overloads cover int, float and bool parameters, uint and enum values converted to int, and a
 * generic form that dispatches by the state's type argument.
 */
using UnityEngine;

namespace Utils
{
    public class AnimState<T>
    {
        private string _stateName;
        private T _stateValue;
        /// <summary>
        /// -1 means not yet checked, 1 means found and 0 means missing. The first animator's answer
        /// is reused for any animator passed later.
        /// </summary>
        private int _used = -1;

        public AnimState(string _name, T _value)
        {
            _stateName = _name;
            _stateValue = _value;
            
        }

        /// <summary>
        /// Scans animator.parameters by name only on the first call.
        /// </summary>
        public bool Used(Animator animator) {

            if (_used == -1)
            {
                foreach (AnimatorControllerParameter animatorParam in animator.parameters)
                {
                    if (animatorParam.name == _stateName)
                    {
                        _used = 1;
                        return true;
                    }
                }

                _used = 0;
                return false;
            }
            else
            {
                if (_used == 1)
                    return true;
                else
                    return false;
            }
        }

        public T value
        {
            get
            {
                return _stateValue;
            }
            set
            {
                _stateValue = value;
            }
        }

        public string name
        {
            get
            {
                return _stateName;
            }
            set
            {
                _stateName = value;
            }
        }
    }



    public static class AnimStateManager
    {
        public static bool ChangeState(Animator animator, ref AnimState<int> condition, int newValue)
        {
            if (!condition.Used(animator))
                return false;
            // A write is skipped only when both the cache and the animator already hold the value.
            // For example, with cache 2, animator 3 and new value 2, it sets 2 and returns true.
            if (condition.value == newValue && animator.GetInteger(condition.name) == newValue)
                return false;

            condition.value = newValue;
            animator.SetInteger(condition.name, newValue);
            return true;
        }

        public static bool ChangeState(Animator animator, ref AnimState<float> condition, float newValue)
        {
            if (!condition.Used(animator))
                return false;
            // Uses exact float equality, so any difference, however small, triggers a write.
            if (condition.value == newValue && animator.GetFloat(condition.name) == newValue)
                return false;

            condition.value = newValue;
            animator.SetFloat(condition.name, newValue);
            return true;
        }

        public static bool ChangeState(Animator animator, ref AnimState<bool> condition, bool newValue)
        {
            if (!condition.Used(animator))
                return false;
            if (condition.value == newValue && animator.GetBool(condition.name) == newValue)
                return false;

            condition.value = newValue;
            animator.SetBool(condition.name, newValue);
            return true;
        }

        // Enum ids and unsigned values of an integer parameter.
        public static bool ChangeState(Animator animator, ref AnimState<int> condition, uint newValue)
        {
            // The cast is unchecked under C# defaults, so 4294967295 becomes -1.
            return ChangeState(animator, ref condition, (int)newValue);
        }

        public static bool ChangeState(Animator animator, ref AnimState<int> condition, System.Enum newValue)
        {
            // Uses the enum's underlying numeric value; Convert throws OverflowException when that
            // value does not fit in an int.
            return ChangeState(animator, ref condition, System.Convert.ToInt32(newValue));
        }

        /// <summary>
        /// Explicitly typed form: dispatches to the overload of the parameter's type.
        /// </summary>
        public static bool ChangeState<T>(Animator animator, ref AnimState<T> condition, T newValue)
        {
            // Boxing to object lets the generic instance be pattern-matched against the closed
            // AnimState types, and the value is unboxed with the matching cast.
            object state = condition, value = newValue;
            if (state is AnimState<int> i)
                return ChangeState(animator, ref i, (int)value);
            if (state is AnimState<float> f)
                return ChangeState(animator, ref f, (float)value);
            if (state is AnimState<bool> b)
                return ChangeState(animator, ref b, (bool)value);
            return false;    // an Animator has no parameter of another type
        }
    }

}
