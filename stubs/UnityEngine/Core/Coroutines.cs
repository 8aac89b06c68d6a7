// Stand-in for the engine's coroutine scheduler and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _until;

        public WaitForSecondsRealtime(float time)
        {
            _until = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting { get { return Time.realtimeSinceStartup < _until; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;

        // what the coroutine waits for
        internal enum Wait { Frame, Seconds, EndOfFrame, Fixed, Other }
        internal Wait wait;
        internal float resumeAt;
        internal Func<bool> ready;
    }

    static class Coroutines
    {
        static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal static void Clear()
        {
            s_running.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            Coroutine c = new Coroutine { owner = owner, root = routine, methodName = methodName };
            c.stack.Push(routine);
            s_running.Add(c);
            Advance(c);
            return c;
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        static void Advance(Coroutine c)
        {
            while (!c.finished)
            {
                if (c.owner == null || c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)
                {
                    Finish(c);
                    return;
                }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Runtime.ReportException(ex);
                    Finish(c);
                    return;
                }
                if (c.finished)
                    return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                c.ready = null;
                if (y == null)
                    c.wait = Coroutine.Wait.Frame;
                else if (y is WaitForSeconds)
                {
                    c.wait = Coroutine.Wait.Seconds;
                    c.resumeAt = Time.time + ((WaitForSeconds)y).seconds;
                }
                else if (y is WaitForEndOfFrame)
                    c.wait = Coroutine.Wait.EndOfFrame;
                else if (y is WaitForFixedUpdate)
                    c.wait = Coroutine.Wait.Fixed;
                else if (y is Coroutine)
                {
                    Coroutine inner = (Coroutine)y;
                    if (inner.finished)
                        continue;
                    c.wait = Coroutine.Wait.Other;
                    c.ready = () => inner.finished;
                }
                else if (y is AsyncOperation)
                {
                    AsyncOperation op = (AsyncOperation)y;
                    if (op.isDone)
                        continue;
                    c.wait = Coroutine.Wait.Other;
                    c.ready = () => op.isDone;
                }
                else if (y is IEnumerator)
                {
                    c.stack.Push((IEnumerator)y);
                    continue;
                }
                else
                    c.wait = Coroutine.Wait.Frame;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.finished = true;
            s_running.Remove(c);
        }

        // Resumes the coroutines whose wait is over in this phase of the frame.
        internal static void Tick(Coroutine.Wait phase)
        {
            foreach (Coroutine c in s_running.ToArray())
            {
                if (c.finished)
                    continue;
                bool go;
                switch (c.wait)
                {
                    case Coroutine.Wait.Frame: go = phase == Coroutine.Wait.Frame; break;
                    case Coroutine.Wait.Seconds: go = phase == Coroutine.Wait.Frame && Time.time >= c.resumeAt; break;
                    case Coroutine.Wait.Other: go = phase == Coroutine.Wait.Frame && c.ready(); break;
                    default: go = c.wait == phase; break;
                }
                if (go)
                    Advance(c);
            }
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_running.ToArray())
                if (c.owner == owner && c.root == routine)
                    Finish(c);
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == owner)
                Finish(routine);
        }

        internal static void StopByName(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine c in s_running.ToArray())
                if (c.owner == owner && c.methodName == methodName)
                    Finish(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_running.ToArray())
                if (c.owner == owner)
                    Finish(c);
        }
    }
}
