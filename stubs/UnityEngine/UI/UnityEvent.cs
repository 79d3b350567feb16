// Stand-in for Unity's UnityEvent and UnityEvent<T0>: runtime listeners (not serialized, so a clone starts with none), called in the order added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] List<Delegate> listeners;

        private protected void Add(Delegate call)
        {
            if (call != null) (listeners ??= new List<Delegate>()).Add(call);
        }

        private protected void Remove(Delegate call) => listeners?.RemoveAll(d => d.Equals(call));

        // A listener added or removed while the event runs takes effect from the next Invoke, as in Unity.
        private protected Delegate[] Calls() => listeners == null ? Array.Empty<Delegate>() : listeners.ToArray();

        public void RemoveAllListeners() => listeners?.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in Calls()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Calls()) call(arg0);
        }
    }
}
