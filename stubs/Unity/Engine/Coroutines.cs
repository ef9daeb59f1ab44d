// Stand-in for Unity's engine: coroutines and the things they yield. A coroutine runs at once up to its first yield;
// UnityEngine.StandIn.Engine resumes it after Update (null, WaitForSeconds, AsyncOperation, another Coroutine). A
// yielded IEnumerator (CustomYieldInstruction included) runs nested.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int resumeFrame;
        internal float resumeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Stop() { done = true; owner.coroutines.Remove(this); }

        /// <summary>True when what the coroutine waits on lets it go on.</summary>
        internal bool Ready()
        {
            if (done || Engine.Frame < resumeFrame) return false;
            switch (waitingOn)
            {
                case WaitForSeconds _: return Time.time >= resumeTime;
                case AsyncOperation op: return op.isDone;
                case Coroutine other: return other.done;
                default: return true;
            }
        }

        /// <summary>Runs the routine up to its next yield (through nested routines), or to its end.</summary>
        internal void Advance()
        {
            while (!done && stack.Count > 0)
            {
                if (!owner) { Stop(); return; }
                var top = stack.Peek();
                bool more;
                Engine.EnterMessage(owner);
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                finally { Engine.LeaveMessage(owner); }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = y;
                resumeFrame = Engine.Frame + 1;
                if (y is WaitForSeconds w) resumeTime = Time.time + w.seconds;
                return;
            }
            if (!done) Stop();
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A yield that keeps the coroutine waiting while keepWaiting is true (checked once a frame).</summary>
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }
}
