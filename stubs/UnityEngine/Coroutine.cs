// Stand-in for Unity's coroutines (Coroutine, YieldInstruction, WaitForSeconds, WaitForEndOfFrame,
// WaitForFixedUpdate, nested enumerators), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        bool done;
        // what it waits for
        int wait_phase;          // phase in which it resumes
        int wait_frame;          // not before this frame
        float wait_time = float.NegativeInfinity;
        Coroutine wait_co;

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

        void SetWait(object y)
        {
            wait_co = null;
            wait_time = float.NegativeInfinity;
            int phase = StubEngine.phase;
            int frame = Time.frameCount;
            switch (y) {
                case WaitForEndOfFrame _:
                    wait_phase = StubEngine.PHASE_END;
                    wait_frame = phase == StubEngine.PHASE_END || phase == 0 ? frame + 1 : frame;
                    break;
                case WaitForFixedUpdate _:
                    wait_phase = StubEngine.PHASE_FIXED;
                    wait_frame = frame + 1;
                    break;
                case WaitForSeconds w:
                    wait_phase = StubEngine.PHASE_UPDATE;
                    wait_frame = frame + 1;
                    wait_time = Time.time + w.seconds;
                    break;
                case Coroutine co:
                    wait_phase = StubEngine.PHASE_UPDATE;
                    wait_frame = frame + 1;
                    wait_co = co;
                    break;
                default:   // null and anything else: next frame
                    wait_phase = StubEngine.PHASE_UPDATE;
                    wait_frame = frame + 1;
                    break;
            }
        }

        bool Ready(int phase)
        {
            if (done || wait_phase != phase || Time.frameCount < wait_frame) return false;
            if (wait_co != null && !wait_co.done) return false;
            return Time.time >= wait_time;
        }

        internal static void ResumeAll(int phase)
        {
            foreach (var co in running.ToArray())
                if (co.Ready(phase))
                    co.Step();
        }
    }
}
