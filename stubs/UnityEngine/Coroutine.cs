// Stand-in for Unity's coroutines (Coroutine, WaitForSeconds, WaitForFixedUpdate, nested enumerators),
// written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForFixedUpdate { }

    public sealed partial class Coroutine
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        bool done;
        // what it waits for
        int wait_phase;          // phase in which it resumes
        int wait_frame;          // not before this frame
        float wait_time = float.NegativeInfinity;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
            running.Add(this);
        }

        internal void Stop()
        {
            done = true;
            running.Remove(this);
        }

        /// <summary>Runs until the next yield that waits.</summary>
        internal void Step()
        {
            while (!done) {
                if (!owner || !owner.gameObject.activeInHierarchy) { Finish(); return; }
                var top = stack.Peek();
                bool more;
                try {
                    more = top.MoveNext();
                } catch (Exception e) {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (!more) {
                    stack.Pop();
                    if (stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) {
                    stack.Push(nested);
                    continue;
                }
                SetWait(y);
                return;
            }
        }

        void Finish()
        {
            done = true;
            running.Remove(this);
            owner?.coroutines.Remove(this);
        }

        /// <summary>WaitForFixedUpdate resumes in the next frame's physics step; WaitForSeconds, null and
        /// anything else after the next frame's Updates (WaitForSeconds once its time has come).</summary>
        void SetWait(object y)
        {
            wait_phase = y is WaitForFixedUpdate ? StubEngine.PHASE_FIXED : StubEngine.PHASE_UPDATE;
            wait_frame = Time.frameCount + 1;
            wait_time = y is WaitForSeconds w ? Time.time + w.seconds : float.NegativeInfinity;
        }

        bool Ready(int phase)
        {
            return !done && wait_phase == phase && Time.frameCount >= wait_frame && Time.time >= wait_time;
        }

        internal static void ResumeAll(int phase)
        {
            foreach (var co in running.ToArray())
                if (co.Ready(phase))
                    co.Step();
        }
    }
}
