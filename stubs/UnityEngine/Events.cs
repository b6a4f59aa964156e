// Stand-in for Unity (UnityEngine.Events): UnityEvent and UnityAction, as Button.onClick and
// TMP_InputField.onValueChanged use them. It holds only what this project uses. Listeners added at run time are
// not serialized, so an instantiated copy starts without them, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] private List<Delegate> m_listeners = new List<Delegate>();

        private List<Delegate> Listeners => m_listeners ?? (m_listeners = new List<Delegate>());

        internal void AddDelegate(Delegate call)
        {
            if (call != null) Listeners.Add(call);
        }

        internal Delegate[] Snapshot() => Listeners.ToArray();

        public void RemoveAllListeners() => Listeners.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);

        public void Invoke()
        {
            foreach (Delegate call in Snapshot()) ((UnityAction)call)();
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in Snapshot()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
