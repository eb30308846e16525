// Stand-in for Unity's UnityEvent, UnityEvent<T> and UnityAction, written from the game's calls.
// Persistent listeners (what the editor wires; AddPersistentListener is the stand-in's own addition) are
// copied by Instantiate, pointed at the copy when their target is inside the copied hierarchy, and are not
// removed by RemoveAllListeners; runtime listeners (AddListener) are neither, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> persistent = new List<Delegate>();
        [NonSerialized] internal List<Delegate> runtime = new List<Delegate>();

        public void RemoveAllListeners() { runtime.Clear(); }

        protected void Add(Delegate d) { if (d != null) runtime.Add(d); }
        protected void AddPersistent(Delegate d) { if (d != null) persistent.Add(d); }
        protected Delegate[] Listeners()
        {
            var all = new List<Delegate>(persistent);
            all.AddRange(runtime);
            return all.ToArray();
        }

        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.runtime = new List<Delegate>();
            copy.persistent = new List<Delegate>();
            foreach (var d in persistent) {
                if (d.Target is Object o && map.TryGetValue(o, out var mapped))
                    copy.persistent.Add(Delegate.CreateDelegate(d.GetType(), mapped, d.Method));
                else
                    copy.persistent.Add(d);
            }
            return copy;
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }
        /// <summary>Stand-in extra: a listener wired as in the editor (kept by Instantiate).</summary>
        public void AddPersistentListener(UnityAction call) { AddPersistent(call); }
        public void Invoke()
        {
            foreach (UnityAction d in Listeners()) d();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }
        /// <summary>Stand-in extra: a listener wired as in the editor (kept by Instantiate).</summary>
        public void AddPersistentListener(UnityAction<T0> call) { AddPersistent(call); }
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> d in Listeners()) d(arg0);
        }
    }
}
