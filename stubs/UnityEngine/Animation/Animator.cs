// Stand-in for the engine's Animator: keeps parameters (its controller's declared ones first), layers and
// weights and the state that Play, CrossFade and the controller's transitions set; state time advances once
// a frame at its speed; clip events are sent as their time passes; its StateMachineBehaviours hear state
// changes; the states' root motion (a move and a turn) and MatchTarget move the root through deltaPosition and
// deltaRotation; OnAnimatorMove is sent.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        [Serializable]
        internal class Param
        {
            public string name;
            public int hash;
            public AnimatorControllerParameterType type;
            public float value;
        }

        [Serializable]
        internal class State
        {
            public string name;
            public int hash;
            public int fullHash;
            public float time;
            public float was;
            public float length = 1f;
        }

        [Serializable]
        internal class Layer
        {
            public string name;
            public float weight;
            public State current;
            public State next;
            public float fade;
            public float faded;
        }

        class Change
        {
            public bool enter;
            public AnimatorStateInfo info;
            public int layer;
        }

        static readonly Action s_tick = Tick;
        static uint[] s_crc;

        public float speed = 1f;
        RuntimeAnimatorController m_Controller;
        List<Param> m_Params = new List<Param>();
        List<Layer> m_Layers = new List<Layer> { new Layer { name = "Base Layer", weight = 1f } };
        List<Change> m_Changes = new List<Change>();
        List<StateMachineBehaviour> m_Behaviours;
        int m_BehavioursFor;
        RuntimeAnimatorController m_BehavioursRoot;
        Vector3 m_DeltaPosition;
        Quaternion m_DeltaRotation = Quaternion.identity;
        bool m_Matching;
        int m_MatchState;
        Vector3 m_MatchPosition;
        Quaternion m_MatchRotation;
        MatchTargetWeightMask m_MatchMask;
        float m_MatchStart;
        float m_MatchEnd;

        public Animator()
        {
            if (!Runtime.frameHooks.Contains(s_tick))
                Runtime.frameHooks.Add(s_tick);
        }

        // the engine's name hash: CRC-32 of the UTF-8 name
        public static int StringToHash(string name)
        {
            if (s_crc == null)
            {
                uint[] t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                s_crc = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
                crc = s_crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)~crc;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_Controller; }
            set
            {
                m_Controller = value;
                if (!ReferenceEquals(value, null) && value.Root != null)
                    foreach (AnimatorControllerParameter d in value.Root.m_Parameters)
                        if (Find(d.m_Hash) == null)
                            m_Params.Add(new Param { name = d.name, hash = d.m_Hash, type = d.type, value = d.m_Default });
            }
        }

        // parameters
        Param Find(int hash)
        {
            foreach (Param p in m_Params)
                if (p.hash == hash)
                    return p;
            return null;
        }

        /// <summary>
        /// A parameter the controller does not declare is added here on its first Set. Unity warns
        /// that the parameter does not exist and keeps no value for it.
        /// </summary>
        void Set(int hash, string name, AnimatorControllerParameterType type, float value)
        {
            Param p = Find(hash);
            if (p == null)
                m_Params.Add(p = new Param { hash = hash, name = name, type = type });
            if (p.name == null)
                p.name = name;
            p.value = value;
        }

        float Get(int hash)
        {
            Param p = Find(hash);
            return p != null ? p.value : 0f;
        }

        public void SetFloat(string name, float value) { Set(StringToHash(name), name, AnimatorControllerParameterType.Float, value); }
        public void SetFloat(int id, float value) { Set(id, null, AnimatorControllerParameterType.Float, value); }
        public float GetFloat(string name) { return Get(StringToHash(name)); }
        public float GetFloat(int id) { return Get(id); }
        public void SetInteger(string name, int value) { Set(StringToHash(name), name, AnimatorControllerParameterType.Int, value); }
        public void SetInteger(int id, int value) { Set(id, null, AnimatorControllerParameterType.Int, value); }
        public int GetInteger(string name) { return (int)Get(StringToHash(name)); }
        public int GetInteger(int id) { return (int)Get(id); }
        public void SetBool(string name, bool value) { Set(StringToHash(name), name, AnimatorControllerParameterType.Bool, value ? 1f : 0f); }
        public void SetBool(int id, bool value) { Set(id, null, AnimatorControllerParameterType.Bool, value ? 1f : 0f); }
        public bool GetBool(string name) { return Get(StringToHash(name)) != 0f; }
        public bool GetBool(int id) { return Get(id) != 0f; }
        /// <summary>
        /// The trigger stays at 1 until something sets it again, because no transition here clears
        /// it. Unity resets a trigger once a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) { Set(StringToHash(name), name, AnimatorControllerParameterType.Trigger, 1f); }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                return m_Params.ConvertAll(p => new AnimatorControllerParameter
                {
                    name = p.name ?? "", m_Hash = p.hash, type = p.type
                }).ToArray();
            }
        }

        // layers: a name the code asks for is a layer of the controller
        Layer L(int index)
        {
            if (index < 0)
                index = 0;
            while (m_Layers.Count <= index)
                m_Layers.Add(new Layer { name = "Layer " + m_Layers.Count });
            return m_Layers[index];
        }

        public int layerCount { get { return m_Layers.Count; } }

        public int GetLayerIndex(string layerName)
        {
            int i = m_Layers.FindIndex(l => l.name == layerName);
            if (i >= 0)
                return i;
            // An unknown layer name adds a new layer here and returns its index. Unity returns -1
            // for a name the controller lacks.
            m_Layers.Add(new Layer { name = layerName });
            return m_Layers.Count - 1;
        }

        public float GetLayerWeight(int layerIndex) { return L(layerIndex).weight; }
        public void SetLayerWeight(int layerIndex, float weight) { L(layerIndex).weight = weight; }

        // states
        static AnimatorStateInfo Info(State s)
        {
            if (s == null)
                return new AnimatorStateInfo { m_Length = 1f };
            return new AnimatorStateInfo { m_Name = s.name, m_FullPath = s.fullHash, m_Name_Hash = s.hash, m_NormalizedTime = s.time, m_Length = s.length };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return Info(L(layerIndex).current); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return Info(L(layerIndex).next); }
        public bool IsInTransition(int layerIndex) { return L(layerIndex).next != null; }

        /// <summary>
        /// A layer of -1 goes to the base layer through L. Unity instead plays the first state with
        /// that name found in any layer.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { Go(layer, stateName, StringToHash(stateName), normalizedTime, 0f); }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { Go(layer, null, stateNameHash, normalizedTime, 0f); }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) { Go(layer, stateName, StringToHash(stateName), normalizedTimeOffset, normalizedTransitionDuration); }

        void Go(int layerIndex, string name, int hash, float time, float duration)
        {
            Layer l = L(layerIndex);
            int li = m_Layers.IndexOf(l);
            State cur = l.current;
            bool same = cur != null && (cur.hash == hash || cur.fullHash == hash);
            if (same && (duration > 0f || float.IsNegativeInfinity(time)))
                return;
            if (same)
            {
                cur.time = time;
                l.next = null;
                return;
            }
            // A name with no matching clip still becomes the layer's state here, one second long.
            // Unity warns that the state could not be found and leaves the current state playing.
            AnimationClip clip = m_Controller != null ? m_Controller.FindClip(name, hash) : null;
            State s = new State
            {
                name = name ?? (clip != null ? clip.name : null), hash = hash,
                fullHash = name != null ? StringToHash(l.name + "." + name) : hash,
                length = clip != null && clip.length > 0f ? clip.length : 1f
            };
            s.time = float.IsNegativeInfinity(time) ? 0f : time;
            if (duration > 0f && cur != null)
            {
                l.next = s;
                l.fade = duration * cur.length;
                l.faded = 0f;
            }
            else
            {
                if (cur != null)
                    m_Changes.Add(new Change { enter = false, info = Info(cur), layer = li });
                l.current = s;
                l.next = null;
            }
            m_Changes.Add(new Change { enter = true, info = Info(s), layer = li });
        }

        /// <summary>
        /// Empty in this stub. Unity leaves the animator's playback mode here and gives the avatar
        /// back to game logic.
        /// </summary>
        public void StopPlayback()
        {
        }

        // behaviours: instances made from the controller's types, kept while its base controller stays
        internal List<StateMachineBehaviour> Behaviours
        {
            get
            {
                RuntimeAnimatorController root = ReferenceEquals(m_Controller, null) ? null : m_Controller.Root;
                if (m_Behaviours == null || m_BehavioursFor != GetInstanceID() || !ReferenceEquals(root, m_BehavioursRoot))
                {
                    m_Behaviours = new List<StateMachineBehaviour>();
                    m_BehavioursFor = GetInstanceID();
                    m_BehavioursRoot = root;
                    if (root != null)
                        foreach (Type t in root.m_Behaviours)
                            m_Behaviours.Add((StateMachineBehaviour)ScriptableObject.CreateInstance(t));
                }
                return m_Behaviours;
            }
        }

        public T GetBehaviour<T>() where T : StateMachineBehaviour
        {
            foreach (StateMachineBehaviour b in Behaviours)
                if (b is T)
                    return (T)b;
            return null;
        }

        // root motion
        public Vector3 deltaPosition { get { return m_DeltaPosition; } }
        public Quaternion deltaRotation { get { return m_DeltaRotation; } }
        public Quaternion rootRotation { get { return transform.rotation * m_DeltaRotation; } }
        public bool isMatchingTarget { get { return m_Matching; } }

        /// <summary>
        /// This stub ignores targetBodyPart and moves the root itself toward the target. Unity
        /// matches the named body part to it.
        /// </summary>
        public void MatchTarget(Vector3 matchPosition, Quaternion matchRotation, AvatarTarget targetBodyPart, MatchTargetWeightMask weightMask, float startNormalizedTime, float targetNormalizedTime = 1f)
        {
            Layer l = L(0);
            if (l.next != null || l.current == null)
                return;
            m_Matching = true;
            m_MatchState = l.current.hash;
            m_MatchPosition = matchPosition;
            m_MatchRotation = matchRotation;
            m_MatchMask = weightMask;
            m_MatchStart = startNormalizedTime;
            m_MatchEnd = targetNormalizedTime;
        }

        public void InterruptMatchTarget(bool completeMatch = true)
        {
            if (m_Matching && completeMatch)
            {
                transform.position += Vector3.Scale(m_MatchPosition - transform.position, m_MatchMask.positionXYZWeight);
                transform.rotation = Quaternion.Slerp(transform.rotation, m_MatchRotation, m_MatchMask.rotationWeight);
            }
            m_Matching = false;
        }

        // Advances the states by deltaTime (at speed), ends finished cross-fades, tells the behaviours.
        public void Update(float deltaTime)
        {
            m_DeltaPosition = Vector3.zero;
            m_DeltaRotation = Quaternion.identity;
            float step = deltaTime * speed;
            float before = m_Layers[0].current != null ? m_Layers[0].current.time : 0f;
            foreach (Layer l in m_Layers)
                foreach (State st in new[] { l.current, l.next })
                    if (st != null)
                        st.was = st.time;
            for (int i = 0; i < m_Layers.Count; i++)
            {
                Layer l = m_Layers[i];
                if (l.current != null)
                    l.current.time += step / l.current.length;
                if (l.next == null)
                    continue;
                l.next.time += step / l.next.length;
                l.faded += step;
                if (l.faded >= l.fade)
                {
                    m_Changes.Add(new Change { enter = false, info = Info(l.current), layer = i });
                    l.current = l.next;
                    l.next = null;
                }
            }
            foreach (Layer l in m_Layers.ToArray())
                foreach (State st in new[] { l.current, l.next })
                    Events(l, st);
            Transitions();
            Motion(step);
            Match(before);
            Change[] changes = m_Changes.ToArray();
            m_Changes.Clear();
            // Every behaviour instance of the controller hears every enter and exit on every state
            // and layer here. In Unity, a behaviour is called only for the state or state machine
            // it is attached to.
            foreach (Change c in changes)
                foreach (StateMachineBehaviour b in Behaviours.ToArray())
                    Call(() =>
                    {
                        if (c.enter)
                            b.OnStateEnter(this, c.info, c.layer);
                        else
                            b.OnStateExit(this, c.info, c.layer);
                    });
            // As with enter and exit, each behaviour gets OnStateUpdate for each layer's current
            // state. Unity sends it only to behaviours on that state.
            for (int i = 0; i < m_Layers.Count; i++)
                if (m_Layers[i].current != null)
                    foreach (StateMachineBehaviour b in Behaviours.ToArray())
                        Call(() => b.OnStateUpdate(this, Info(m_Layers[i].current), i));
        }

        // the controller's transitions: a layer that is not fading takes the first one whose state and
        // condition hold, one a step
        void Transitions()
        {
            RuntimeAnimatorController root = ReferenceEquals(m_Controller, null) ? null : m_Controller.Root;
            if (root == null)
                return;
            uint done = 0;
            foreach (RuntimeAnimatorController.Link t in root.m_Transitions.ToArray())
            {
                Layer l = L(t.layer);
                State cur = l.current;
                int to = StringToHash(t.to);
                if ((done & (1u << t.layer)) != 0 || l.next != null || (cur == null && t.from != null))
                    continue;
                bool from = t.from == null ? cur == null || (cur.hash != to && cur.fullHash != to) : cur.hash == StringToHash(t.from) || cur.fullHash == StringToHash(l.name + "." + t.from);
                if (!from || (t.when != null ? !t.when(this) : cur == null || cur.time < 1f))
                    continue;
                Go(t.layer, t.to, to, float.NegativeInfinity, t.duration);
                done |= 1u << t.layer;
            }
        }

        // the events of the clip a layer's state plays whose time the state passed in this step (each loop again)
        void Events(Layer l, State s)
        {
            AnimationClip clip = s != null && l.weight > 0f && m_Controller != null ? m_Controller.FindClip(s.name, s.hash) : null;
            if (clip == null)
                return;
            foreach (AnimationEvent e in clip.m_Events.ToArray())
            {
                float at = e.time / s.length;
                if (Math.Floor(s.was - at) >= Math.Floor(s.time - at))
                    continue;
                foreach (Component c in gameObject.GetComponentsRaw().ToArray())
                {
                    System.Reflection.MethodInfo m = c is MonoBehaviour ? Messages.Find(c.GetType(), e.functionName) : null;
                    if (m == null)
                        continue;
                    Type p = m.GetParameters().Length > 0 ? m.GetParameters()[0].ParameterType : null;
                    Messages.SendWithArg(c, e.functionName, p == typeof(string) ? e.stringParameter : p == typeof(float) ? e.floatParameter : p == typeof(int) ? e.intParameter : p == typeof(AnimationEvent) ? (object)e : null);
                }
            }
        }

        // root motion of the base layer's states, blended through a cross-fade
        void Motion(float step)
        {
            RuntimeAnimatorController root = ReferenceEquals(m_Controller, null) ? null : m_Controller.Root;
            Layer l = m_Layers[0];
            if (root == null || l.current == null)
                return;
            Vector3 v = Velocity(root, l.current);
            float w = Turn(root, l.current);
            if (l.next != null)
            {
                float blend = l.fade > 0f ? l.faded / l.fade : 1f;
                v = Vector3.Lerp(v, Velocity(root, l.next), blend);
                w = Mathf.Lerp(w, Turn(root, l.next), blend);
            }
            m_DeltaPosition = transform.rotation * (v * step);
            m_DeltaRotation = Quaternion.Euler(0f, w * step, 0f);
        }

        Vector3 Velocity(RuntimeAnimatorController root, State s)
        {
            Func<Animator, Vector3> f;
            return root.m_RootMotion.TryGetValue(s.hash, out f) ? f(this) : Vector3.zero;
        }

        float Turn(RuntimeAnimatorController root, State s)
        {
            Func<Animator, float> f;
            return root.m_RootTurn.TryGetValue(s.hash, out f) ? f(this) : 0f;
        }

        static void Call(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Runtime.ReportException(ex);
            }
        }

        // the share of the way to the match target that this step of the state's time covers
        void Match(float before)
        {
            State s = m_Layers[0].current;
            if (!m_Matching)
                return;
            if (s == null || s.hash != m_MatchState)
            {
                m_Matching = false;
                return;
            }
            if (s.time < m_MatchStart)
                return;
            float from = Math.Max(before, m_MatchStart);
            float share = m_MatchEnd > from ? Mathf.Clamp01((s.time - from) / (m_MatchEnd - from)) : 1f;
            Vector3 p = transform.position;
            Quaternion r = transform.rotation;
            m_DeltaPosition = Vector3.Scale((m_MatchPosition - p) * share, m_MatchMask.positionXYZWeight);
            m_DeltaRotation = Quaternion.Inverse(r) * Quaternion.Slerp(r, m_MatchRotation, share * m_MatchMask.rotationWeight);
            if (s.time >= m_MatchEnd)
                m_Matching = false;
        }

        // once a frame: every active animator advances, then its object's scripts get OnAnimatorMove
        static void Tick()
        {
            foreach (Object o in Runtime.FindObjects(typeof(Animator), false))
            {
                Animator a = (Animator)o;
                if (!a.isActiveAndEnabled)
                    continue;
                a.Update(Time.deltaTime);
                foreach (Component c in a.gameObject.GetComponentsRaw().ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && mb.isActiveAndEnabled && Messages.Has(mb, "OnAnimatorMove"))
                        Messages.Send(mb, "OnAnimatorMove");
                }
            }
        }
    }
}
