// Stand-in for the engine's animation assets and value types: clips (with their events), controllers
// (with their override; the host gives them parameters, transitions and root motion), state machine
// behaviours, state info, parameters and match-target masks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AvatarTarget
    {
        Root, LeftFoot, LeftHand, RightHand
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1, Int = 3, Bool = 4, Trigger = 9
    }

    public class AnimationClip : Object
    {
        float m_Length = 1f;

        public AnimationClip()
        {
        }

        // what the host gives a clip: its name and length in seconds
        public AnimationClip(string name, float length)
        {
            this.name = name;
            m_Length = length;
        }

        public float length { get { return m_Length; } }

        // the clip's events: the Animator sends each one's message to its object's scripts as the state passes its time
        internal readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();

        public void AddEvent(AnimationEvent evt) { m_Events.Add(evt); }
    }

    public class AnimationEvent
    {
        public string functionName;
        public float time;
        public string stringParameter;
        public float floatParameter;
        public int intParameter;
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_Clips = new AnimationClip[0];
        internal Type[] m_Behaviours = new Type[0];

        public RuntimeAnimatorController()
        {
        }

        // what the host gives a controller: its clips (a state plays the clip of its name) and the
        // StateMachineBehaviour types its states carry
        public RuntimeAnimatorController(string name, AnimationClip[] clips, params Type[] behaviours)
        {
            this.name = name;
            m_Clips = clips ?? new AnimationClip[0];
            m_Behaviours = behaviours ?? new Type[0];
        }

        internal virtual AnimationClip[] Clips { get { return m_Clips; } }

        // what the host gives a controller besides: the parameters it declares, the transitions between its
        // states (from null: any state; when null: at the end of the state) and the root motion of states
        // (a velocity in the object's space and a turn in degrees a second about its up axis)
        internal readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        internal readonly List<Link> m_Transitions = new List<Link>();
        internal readonly Dictionary<int, Func<Animator, Vector3>> m_RootMotion = new Dictionary<int, Func<Animator, Vector3>>();
        internal readonly Dictionary<int, Func<Animator, float>> m_RootTurn = new Dictionary<int, Func<Animator, float>>();

        internal class Link
        {
            public int layer;
            public string from, to;
            public Func<Animator, bool> when;
            public float duration;
        }

        public RuntimeAnimatorController Parameter(string name, AnimatorControllerParameterType type, float value = 0f)
        {
            m_Parameters.Add(new AnimatorControllerParameter { name = name, type = type, m_Hash = Animator.StringToHash(name), m_Default = value });
            return this;
        }

        public RuntimeAnimatorController Transition(string from, string to, Func<Animator, bool> when, float duration = 0f, int layer = 0)
        {
            m_Transitions.Add(new Link { layer = layer, from = from, to = to, when = when, duration = duration });
            return this;
        }

        public RuntimeAnimatorController RootMotion(string state, Func<Animator, Vector3> velocity, Func<Animator, float> turn = null)
        {
            if (velocity != null)
                m_RootMotion[Animator.StringToHash(state)] = velocity;
            if (turn != null)
                m_RootTurn[Animator.StringToHash(state)] = turn;
            return this;
        }

        // the controller that owns the states and behaviours (an override's base)
        internal virtual RuntimeAnimatorController Root { get { return this; } }

        internal AnimationClip FindClip(string stateName, int hash)
        {
            foreach (AnimationClip c in Clips)
                if (c != null && (c.name == stateName || Animator.StringToHash(c.name) == hash))
                    return c;
            return null;
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        RuntimeAnimatorController m_Controller;
        readonly Dictionary<string, AnimationClip> m_Overrides = new Dictionary<string, AnimationClip>();

        public AnimatorOverrideController()
        {
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_Controller; }
            set { m_Controller = value; }
        }

        // the clip put in place of the base controller's clip of that name (null: the original)
        public AnimationClip this[string name]
        {
            get
            {
                AnimationClip c;
                return m_Overrides.TryGetValue(name, out c) ? c : null;
            }
            set { m_Overrides[name] = value; }
        }

        internal override AnimationClip[] Clips
        {
            get
            {
                var list = new List<AnimationClip>();
                if (m_Controller != null)
                    foreach (AnimationClip c in m_Controller.Clips)
                    {
                        AnimationClip o = c != null ? this[c.name] : null;
                        list.Add(o != null ? o : c);
                    }
                return list.ToArray();
            }
        }

        internal override RuntimeAnimatorController Root { get { return m_Controller != null ? m_Controller.Root : this; } }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        internal int m_FullPath;
        internal int m_Name_Hash;
        internal float m_NormalizedTime;
        internal float m_Length;

        public int fullPathHash { get { return m_FullPath; } }
        public int shortNameHash { get { return m_Name_Hash; } }
        public float normalizedTime { get { return m_NormalizedTime; } }
        public float length { get { return m_Length; } }

        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return name == m_Name || h == m_Name_Hash || h == m_FullPath;
        }
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        internal int m_Hash;
        internal float m_Default;

        public int nameHash { get { return m_Hash; } }
    }

    public struct MatchTargetWeightMask
    {
        public MatchTargetWeightMask(Vector3 positionXYZWeight, float rotationWeight)
        {
            this.positionXYZWeight = positionXYZWeight;
            this.rotationWeight = rotationWeight;
        }

        public Vector3 positionXYZWeight { get; set; }
        public float rotationWeight { get; set; }
    }
}
