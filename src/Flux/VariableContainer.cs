using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

using Flux;

namespace Flux
{
    /// <summary>
    /// Base variable record. The typed subclasses serialize their own value field, while this base
    /// stores the type name and the default value as strings.
    /// </summary>
    [System.Serializable]
    public class VariableData : ISerializationCallbackReceiver
    {
        #region Variable Value Change Events

        public delegate void ValueChanged();
        public event ValueChanged OnValueChanged;

        public delegate void ValueSet();
        public event ValueSet OnValueSet;

        #endregion

        #region Constructors

        public VariableData()
        {
            _value = null;
            _t = null;
        }

        public VariableData(string name)
        {
            this.name = name;
        }

        public VariableData(string name, System.Type t)
        {
            this.name = name;
            type = t.AssemblyQualifiedName;

            // Every type except GameObject needs a parameterless constructor. For example, float
            // gives value 0 and defaultValue "0".
            _t = t;

            // GameObject objects references cannot be default instantiated
            if (_t != typeof(GameObject))
            {
                _value = System.Activator.CreateInstance(t);
                defaultValue = _value.ToString();
            }
            else
            {
                _value = null;
            }
        }
        #endregion
        
        #region Serialization methods

        // Private setter for the default 'value' member
        void _DeserializeFromString()
        {
            if (_t == typeof(Vector3))
            {
                // Parses the "(x, y, z)" ToString form by dropping the first and last characters.
                // For example, "(1.0, 2.0, 3.0)" gives three floats. float.Parse uses the
                // invariant culture.
                string[] cmps = defaultValue.Substring(1, defaultValue.Length - 2).Split(',');
                _value = new Vector3(float.Parse(cmps[0], CultureInfo.InvariantCulture), float.Parse(cmps[1], CultureInfo.InvariantCulture), float.Parse(cmps[2], CultureInfo.InvariantCulture));
            }
            else if (_t == typeof(Quaternion))
            {
                string[] cmps = defaultValue.Substring(1, defaultValue.Length - 2).Split(',');
                _value = new Quaternion(float.Parse(cmps[0], CultureInfo.InvariantCulture), float.Parse(cmps[1], CultureInfo.InvariantCulture), float.Parse(cmps[2], CultureInfo.InvariantCulture), float.Parse(cmps[3], CultureInfo.InvariantCulture));
            }
            else if (_t == typeof(Color))
            {
                // Parses the "RGBA(r, g, b, a)" ToString form.
                int start = defaultValue.IndexOf('(') + 1;
                string[] cmps = defaultValue.Substring(start, defaultValue.Length - start - 1).Split(',');
                _value = new Color(float.Parse(cmps[0], CultureInfo.InvariantCulture), float.Parse(cmps[1], CultureInfo.InvariantCulture), float.Parse(cmps[2], CultureInfo.InvariantCulture), float.Parse(cmps[3], CultureInfo.InvariantCulture));
            }
            else if(_t == typeof(GameObject))
            {
                _value = null;
            }
            else
            {
                // Other types round-trip through Convert.ChangeType. A defaultValue that cannot be
                // converted throws here.
                _value = System.Convert.ChangeType(defaultValue, _t);
            }
        }

        public void OnAfterDeserialize()
        {
			_t = System.Type.GetType(type);
			// A null _t means the stored type name no longer resolves.
			if(_t == null)
			{
				// cached type is stale, either source refactored or platform changed
				// this is fine for GameObject types but for basic types we want to 
				// use the defaults that its container assigned instead of nulls.
				_value = StartValue;
				return;
			}

            _DeserializeFromString();
        }

        public void OnBeforeSerialize()
        {
        }
        #endregion


        #region Variable Methods

        /// <summary>
        /// Base reset re-parses defaultValue. The typed subclasses override this to restore their
        /// serialized field instead.
        /// </summary>
        public virtual void Reset()
        {
			// cannot reset objects with no type info
            if (_t == null)
                return;

			_DeserializeFromString();
        }
        #endregion



        #region Variable Accessors

        // helper function which sets the underlying value memory and
        // calls the associated value change events, starting with variable value
        // specific events and then the entire container.
        protected void ChangeValueNotify()
        {
            // call value specific events if applicable
            if (OnValueChanged != null)
            {
                OnValueChanged();
            }
        }

        protected void SetValueNotify()
        {
            // call value specific events if applicable
            if (OnValueSet != null)
            {
                OnValueSet();
            }
        }

        public virtual object Value
        {
            get { return _value; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                // also copy our value to our cached variable
                if (!object.Equals(_value, value))
                {
                    _value = value;
                    ChangeValueNotify();
                }
                SetValueNotify();
            }
        }

        public virtual object StartValue
        {
            get { return _value; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                // do nothing
            }
        }

        /// <summary>Gets the type of the value contained in this variable.</summary>
        public virtual System.Type ValueType()
        {
            return _t;
        }
        #endregion



        public string name;           // Property name.
        public string type;           // Type of the variable
        public string defaultValue;   // Default value of the variable in string form
        private System.Type _t;       // Internal type information
        protected object _value;      // Internal value held, not serialized
    }



    // Per-type variable data containers
    #region Variable Data Subclasses

    [System.Serializable]
    public class BoolVariableData : VariableData
    {
        [SerializeField]
        protected bool _boolValue;      // Serialized value

        public BoolVariableData() : base()
        {
            _value = _boolValue;
        }

        public BoolVariableData(string name) : base(name)
        {
            _boolValue = false;
        }
        public override void Reset()
        {
            _value = _boolValue;
        }
        /// <summary>
        /// Setting StartValue also sets the live Value, so it raises the change and set events. The
        /// same holds for the other typed variables.
        /// </summary>
        public override object StartValue
        {
            get { return _boolValue; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                _boolValue = (bool)value;
                Value = _boolValue;
            }
        }

        public override System.Type ValueType()
        {
            return typeof(bool);
        }
    }

    [System.Serializable]
    public class IntVariableData : VariableData
    {
        [SerializeField]
        protected int _intValue;        // Serialized value

        public IntVariableData() : base()
        {
            _value = _intValue;
        }

        public IntVariableData(string name) : base(name)
        {
            _intValue = 0;
        }
        public override void Reset()
        {
            _value = _intValue;
        }
        public override object StartValue
        {
            get { return _intValue; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                _intValue = (int)value;
                Value = _intValue;
            }
        }

        public override System.Type ValueType()
        {
            return typeof(int);
        }
    }

    [System.Serializable]
    public class FloatVariableData : VariableData
    {
        [SerializeField]
        protected float _floatValue;        // Serialized value

        public FloatVariableData() : base()
        {
            _value = _floatValue;
        }

        public FloatVariableData(string name) : base(name)
        {
            _floatValue = 0;
        }
        public override void Reset()
        {
            _value = _floatValue;
        }
        public override object StartValue
        {
            get { return _floatValue; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                _floatValue = (float)value;
                Value = _floatValue;
            }
        }

        public override System.Type ValueType()
        {
            return typeof(float);
        }
    }

    [System.Serializable]
    public class Vector3VariableData : VariableData
    {
        [SerializeField]
        protected Vector3 _vec3Value;        // Serialized value

        public Vector3VariableData() : base()
        {
            _value = _vec3Value;
        }

        public Vector3VariableData(string name) : base(name)
        {
            _vec3Value = Vector3.zero;
        }
        public override void Reset()
        {
            _value = _vec3Value;
        }
        public override object StartValue
        {
            get { return _vec3Value; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                _vec3Value = (Vector3)value;
                Value = _vec3Value;
            }
        }

        public override System.Type ValueType()
        {
            return typeof(Vector3);
        }
    }

    [System.Serializable]
    public class QuaternionVariableData : VariableData
    {
        [SerializeField]
        protected Quaternion _quatValue;        // Serialized value

        public QuaternionVariableData() : base()
        {
            _value = _quatValue;
        }

        public QuaternionVariableData(string name) : base(name)
        {
            _quatValue = Quaternion.identity;
        }
        public override void Reset()
        {
            _value = _quatValue;
        }
        public override object StartValue
        {
            get { return _quatValue; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                _quatValue = (Quaternion)value;
                Value = _quatValue;
            }
        }

        public override System.Type ValueType()
        {
            return typeof(Quaternion);
        }
    }

    [System.Serializable]
    public class ColorVariableData : VariableData
    {
        [SerializeField]
        protected Color _colorValue;        // Serialized value

        public ColorVariableData() : base()
        {
            _value = _colorValue;
        }

        public ColorVariableData(string name) : base(name)
        {
            _colorValue = Color.black;
        }
        public override void Reset()
        {
            _value = _colorValue;
        }
        public override object StartValue
        {
            get { return _colorValue; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                _colorValue = (Color)value;
                Value = _colorValue;
            }
        }

        public override System.Type ValueType()
        {
            return typeof(Color);
        }
    }

    [System.Serializable]
    public class GameObjectVariableData : VariableData
    {
        [SerializeField]
        protected GameObject _goValue;        // Serialized value

        public GameObjectVariableData() : base()
        {
            _value = _goValue;
        }

        public GameObjectVariableData(string name) : base(name)
        {
            _goValue = null;
        }
        public override void Reset()
        {
            _value = _goValue;
        }
        public override object StartValue
        {
            get { return _goValue; }

            // WARNING: no type or safety checks are done here, callers must ensure they don't call this with incorrect data
            set
            {
                _goValue = (GameObject)value;
                Value = _goValue;
            }
        }

        public override System.Type ValueType()
        {
            return typeof(GameObject);
        }
    }
    #endregion



    /// <summary>
    /// Holds variables by name at runtime. On save it splits them into one serialized list per
    /// concrete type and rebuilds the dictionary on load.
    /// </summary>
    [System.Serializable]
    public class VariableContainer : ISerializationCallbackReceiver
    {
        // Runtime lookup of the variables by name, not serialized itself.
        private Dictionary<string, VariableData> _variables;  // List variable data for run time
        [HideInInspector]
        [SerializeField]
        private List<VariableData> _serializedVars;                 // List variables in serialized form

        // the above list of VariableData container is depricated in favor of the following lists
        // this data will be automatically migrated to the new format
        [HideInInspector]
        [SerializeField]
        private List<BoolVariableData> _serializedBoolVars;
        [HideInInspector]
        [SerializeField]
        private List<IntVariableData> _serializedIntVars;
        [HideInInspector]
        [SerializeField]
        private List<FloatVariableData> _serializedFloatVars;
        [HideInInspector]
        [SerializeField]
        private List<Vector3VariableData> _serializedVector3Vars;
        [HideInInspector]
        [SerializeField]
        private List<QuaternionVariableData> _serializedQuaternionVars;
        [HideInInspector]
        [SerializeField]
        private List<ColorVariableData> _serializedColorVars;
        [HideInInspector]
        [SerializeField]
        private List<GameObjectVariableData> _serializedObjectVars;



        #region Serialization methods

        public void OnAfterDeserialize()
        {
            if (_variables == null)
            {
                _variables = new Dictionary<string, VariableData>();
            }

            // Cleared on every deserialize, so the dictionary always mirrors the serialized lists
            // exactly.
            _variables.Clear();

            // handle old serialization format, migrate each legacy
            // VariableData into its per-type container
            if (_serializedVars != null)
            {
                for (int i = 0, iEnd = _serializedVars.Count; i < iEnd; i++)
                {
                    VariableData var_data = _serializedVars[i];

                    // The legacy entries are migrated into typed variables. AddVariable returns
                    // null for a name already present, so that entry is dropped.
                    VariableData v = AddVariable(var_data.name, var_data.ValueType());
                    if (v != null)
                    {
                        v.StartValue = var_data.Value;
                    }
                }
            }
            // Clearing the legacy list means the next save writes only the typed lists.
            _serializedVars = null;

            // Add serialized variable data
            if(_serializedBoolVars != null)
            {
                for (int i = 0, iEnd = _serializedBoolVars.Count; i < iEnd; i++)
                {
                    BoolVariableData var_data = _serializedBoolVars[i];
                    // Dictionary.Add throws on a duplicate name across or within the lists, so
                    // names must be unique in the whole container.
                    _variables.Add(var_data.name, var_data);
                }
                // The typed lists are nulled after loading. OnBeforeSerialize recreates them from
                // the dictionary on the next save.
                _serializedBoolVars = null;
            }

            if (_serializedIntVars != null)
            {
                for (int i = 0, iEnd = _serializedIntVars.Count; i < iEnd; i++)
                {
                    IntVariableData var_data = _serializedIntVars[i];
                    _variables.Add(var_data.name, var_data);
                }
                _serializedIntVars = null;
            }

            if (_serializedFloatVars != null)
            {
                for (int i = 0, iEnd = _serializedFloatVars.Count; i < iEnd; i++)
                {
                    FloatVariableData var_data = _serializedFloatVars[i];
                    _variables.Add(var_data.name, var_data);
                }
                _serializedFloatVars = null;
            }

            if (_serializedVector3Vars != null)
            {
                for (int i = 0, iEnd = _serializedVector3Vars.Count; i < iEnd; i++)
                {
                    Vector3VariableData var_data = _serializedVector3Vars[i];
                    _variables.Add(var_data.name, var_data);
                }
                _serializedVector3Vars = null;
            }

            if (_serializedQuaternionVars != null)
            {
                for (int i = 0, iEnd = _serializedQuaternionVars.Count; i < iEnd; i++)
                {
                    QuaternionVariableData var_data = _serializedQuaternionVars[i];
                    _variables.Add(var_data.name, var_data);
                }
                _serializedQuaternionVars = null;
            }

            if (_serializedColorVars != null)
            {
                for (int i = 0, iEnd = _serializedColorVars.Count; i < iEnd; i++)
                {
                    ColorVariableData var_data = _serializedColorVars[i];
                    _variables.Add(var_data.name, var_data);
                }
                _serializedColorVars = null;
            }

            if (_serializedObjectVars != null)
            {
                for (int i = 0, iEnd = _serializedObjectVars.Count; i < iEnd; i++)
                {
                    GameObjectVariableData var_data = _serializedObjectVars[i];
                    _variables.Add(var_data.name, var_data);
                }
                _serializedObjectVars = null;
            }
        }

        // parse the variable container and pack each type a variable into its own
        // optimized type -.-
        public void OnBeforeSerialize()
        {
            if (_variables != null)
            {
                if (_serializedBoolVars != null)
                {
                    _serializedBoolVars.Clear();
                }
                if (_serializedIntVars != null)
                {
                    _serializedIntVars.Clear();
                }
                if (_serializedFloatVars != null)
                {
                    _serializedFloatVars.Clear();
                }
                if (_serializedVector3Vars != null)
                {
                    _serializedVector3Vars.Clear();
                }
                if (_serializedQuaternionVars != null)
                {
                    _serializedQuaternionVars.Clear();
                }
                if (_serializedColorVars != null)
                {
                    _serializedColorVars.Clear();
                }
                if (_serializedObjectVars != null)
                {
                    _serializedObjectVars.Clear();
                }


                // Exact type checks are used, so a subclass of any typed variable is not saved.
                foreach (VariableData v in _variables.Values)
                {
                    if (v.GetType() == typeof(BoolVariableData))
                    {
                        // if we found something we need to serialize but haven't initialized the list now is the time
                        if (_serializedBoolVars == null)
                        {
                            _serializedBoolVars = new List<BoolVariableData>();
                        }

                        // add the variable to the serialized list
                        // note the original instance is just being copied to the serialized list the original
                        // instance is left in the lookup table.
                        // don't forget the names, the onAfterSerialize callback expects the names are set :)
                        _serializedBoolVars.Add((BoolVariableData)v);
                    }
                    else if (v.GetType() == typeof(IntVariableData))
                    {
                        if (_serializedIntVars == null)
                        {
                            _serializedIntVars = new List<IntVariableData>();
                        }
                        _serializedIntVars.Add((IntVariableData)v);
                    }
                    else if (v.GetType() == typeof(FloatVariableData))
                    {
                        if (_serializedFloatVars == null)
                        {
                            _serializedFloatVars = new List<FloatVariableData>();
                        }
                        _serializedFloatVars.Add((FloatVariableData)v);
                    }
                    else if (v.GetType() == typeof(Vector3VariableData))
                    {
                        if (_serializedVector3Vars == null)
                        {
                            _serializedVector3Vars = new List<Vector3VariableData>();
                        }
                        _serializedVector3Vars.Add((Vector3VariableData)v);
                    }
                    else if (v.GetType() == typeof(QuaternionVariableData))
                    {
                        if (_serializedQuaternionVars == null)
                        {
                            _serializedQuaternionVars = new List<QuaternionVariableData>();
                        }
                        _serializedQuaternionVars.Add((QuaternionVariableData)v);
                    }
                    else if (v.GetType() == typeof(ColorVariableData))
                    {
                        if (_serializedColorVars == null)
                        {
                            _serializedColorVars = new List<ColorVariableData>();
                        }
                        _serializedColorVars.Add((ColorVariableData)v);
                    }
                    else if (v.GetType() == typeof(GameObjectVariableData))
                    {
                        if (_serializedObjectVars == null)
                        {
                            _serializedObjectVars = new List<GameObjectVariableData>();
                        }
                        _serializedObjectVars.Add((GameObjectVariableData)v);
                    }
                }
            }
        }
        #endregion



        #region Container Access Methods

        /// <summary>
        /// Returns null when the name already exists. For a type with no matching branch, nothing
        /// is stored and null is returned.
        /// </summary>
        public VariableData AddVariable(string name, System.Type t)
        {
            if (_variables == null)
            {
                _variables = new Dictionary<string, VariableData>();
            }
            else if (_variables.ContainsKey(name))
            {
                return null;
            }
            
            VariableData data = null;
            if (t == typeof(bool))
            {
                data = new BoolVariableData(name);
            }
            else if (t == typeof(int))
            {
                data = new IntVariableData(name);
            }
            else if (t == typeof(float))
            {
                data = new FloatVariableData(name);
            }
            else if (t == typeof(Vector3))
            {
                data = new Vector3VariableData(name);
            }
            else if (t == typeof(GameObject))
            {
                data = new GameObjectVariableData(name);
            }
            else if (t == typeof(Color))
            {
                data = new ColorVariableData(name);
            }
            else if (t == typeof(Quaternion))
            {
                data = new QuaternionVariableData(name);
            }

			if (data != null)
				_variables.Add(name, data);

            return data;
        }

        public void DeleteVariable(VariableData varData)
        {
            // Lookup is by name, so a different instance with the same name is removed too.
            if (!_variables.ContainsKey(varData.name))
            {
                // Cannot delete variable not in graph
                return;
            }

            _variables.Remove(varData.name);
        }

        public void ResetVariables()
        {
            if (_variables != null)
            {
                foreach (VariableData var_data in _variables.Values)
                {
                    var_data.Reset();
                }
            }
        }

        /// <summary>
        /// Returns a new list, so callers can modify it without touching the container.
        /// </summary>
        public List<VariableData> GetVariables()
        {
            List<VariableData> varList = new List<VariableData>();
            if (_variables != null)
            {
                varList.AddRange(_variables.Values);
            }

            return varList;
        }

        public VariableData GetVariable(string name)
        {
			if (_variables == null)
				return null;

            VariableData data = null;
            if (_variables.TryGetValue(name, out data))
            {
                return data;
            }

            return null;
        }
        #endregion
    }



    /// <summary>Variable host for non state machine based graphs such as shader graphs/ability graphs.</summary>
    public class VariableContainerComponent : MonoBehaviour
    {
        [HideInInspector]
        public VariableContainer varContainer;
    }
}
